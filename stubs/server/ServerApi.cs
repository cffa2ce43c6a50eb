// Stand-in for the web server's api.php that NorleLin talks to (the real one can't be had here).
// Written from the client's calls: a small HttpListener server for http://ADDRESS:PORT/ that answers
// every path, keeps its data in memory and creates one account at start, the way the site's
// sign-up page must. Run: mono ServerApi.exe --utente U --password P [--iterazioni N]
// [--porta 8080] [--indirizzo 127.0.0.1]
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Parameters;

namespace ServerFinto;

public class VoceServer
{
    public string Id = "";
    public long Creato;
    public string Cifrato = "";
    public bool Extra;
}

public class Dispositivo
{
    public string Id = "";
    public string Etichetta = "";
    public long UltimoUso;
    public string Token = "";
}

public class Account
{
    public string Utente = "";
    public byte[] Sale = new byte[0];
    public int Iterazioni;
    public string Auth = "";
    public string ChiaveCifrata = "";
    public int MaxValori = 20;
    public int SalvaSensibili;
    public string SegretoTotp = "";
    public string SegretoInAttesa = "";
    public List<string> Recupero = new();
    public List<VoceServer> Voci = new();
    public List<Dispositivo> Dispositivi = new();
}

// Un errore da rispondere al client: stato http e testo italiano.
internal class ErroreApi : Exception
{
    public int Stato;
    public JsonObject Extra;
    public ErroreApi(int stato, string testo, JsonObject? extra = null) : base(testo) { Stato = stato; Extra = extra ?? new JsonObject(); }
}

public class ServerApi
{
    public const int glolimiteextra = 10;
    public readonly Dictionary<string, Account> Account = new(StringComparer.Ordinal);
    public readonly Dictionary<string, string> Sessioni = new(StringComparer.Ordinal);
    private readonly HttpListener glolistener = new();
    public readonly string Indirizzo;

    public ServerApi(int porta, string indirizzo = "127.0.0.1")
    {
        Indirizzo = "http://" + indirizzo + ":" + porta + "/";
        glolistener.Prefixes.Add(Indirizzo);
    }

    public static void Main(string[] argomenti)
    {
        string valore(string nome, string predefinito)
        {
            int i = Array.IndexOf(argomenti, nome);
            return i >= 0 && i + 1 < argomenti.Length ? argomenti[i + 1] : predefinito;
        }
        var server = new ServerApi(int.Parse(valore("--porta", "8080")), valore("--indirizzo", "127.0.0.1"));
        server.creaaccountfnz(valore("--utente", "demo"), valore("--password", ""), int.Parse(valore("--iterazioni", "100000")));
        server.avviafnz();
        Console.WriteLine("Server in ascolto su " + server.Indirizzo + "appunti/api.php");
        Thread.Sleep(Timeout.Infinite);
    }

    // Come la pagina di registrazione: sale casuale, derivazione, chiave dei dati avvolta.
    // Restituisce la chiave dei dati.
    public byte[] creaaccountfnz(string utente, string password, int iterazioni)
    {
        byte[] sale = casualifnz(16);
        byte[] derivato = derivafnz(password, sale, iterazioni);
        byte[] chiavedati = casualifnz(32);
        lock (this)
        {
            Account[utente] = new Account
            {
                Utente = utente,
                Sale = sale,
                Iterazioni = iterazioni,
                Auth = Convert.ToBase64String(derivato, 32, 32),
                ChiaveCifrata = cifrafnz(derivato.Take(32).ToArray(), chiavedati)
            };
        }
        return chiavedati;
    }

    public static byte[] derivafnz(string password, byte[] sale, int iterazioni)
    {
        using var sha = SHA256.Create();
        string esadecimale = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(password))).Replace("-", "").ToLowerInvariant();
        using var pbkdf2 = new Rfc2898DeriveBytes(Encoding.ASCII.GetBytes(esadecimale), sale, iterazioni, HashAlgorithmName.SHA256);
        return pbkdf2.GetBytes(64);
    }

    // base64 di nonce(12) | AES-256-GCM | tag(16)
    public static string cifrafnz(byte[] chiave, byte[] chiaro)
    {
        byte[] nonce = casualifnz(12);
        var gcm = new GcmBlockCipher(new AesEngine());
        gcm.Init(true, new AeadParameters(new KeyParameter(chiave), 128, nonce));
        byte[] uscita = new byte[gcm.GetOutputSize(chiaro.Length)];
        gcm.DoFinal(uscita, gcm.ProcessBytes(chiaro, 0, chiaro.Length, uscita, 0));
        return Convert.ToBase64String(nonce.Concat(uscita).ToArray());
    }

    public static byte[] casualifnz(int quanti)
    {
        byte[] b = new byte[quanti];
        using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(b);
        return b;
    }

    private static string tokenfnz() => BitConverter.ToString(casualifnz(24)).Replace("-", "").ToLowerInvariant();

    public void avviafnz()
    {
        glolistener.Start();
        _ = Task.Run(async () =>
        {
            while (glolistener.IsListening)
            {
                HttpListenerContext richiesta;
                try { richiesta = await glolistener.GetContextAsync(); }
                catch (Exception) { return; }
                _ = Task.Run(() => rispondifnz(richiesta));
            }
        });
    }

    public void fermafnz()
    {
        try { glolistener.Stop(); glolistener.Close(); } catch (Exception) { }
    }

    private void rispondifnz(HttpListenerContext contesto)
    {
        int stato = 200;
        JsonObject risposta;
        try
        {
            string testo;
            using (var lettore = new StreamReader(contesto.Request.InputStream, Encoding.UTF8)) testo = lettore.ReadToEnd();
            JsonObject dati = JsonNode.Parse(testo) as JsonObject ?? throw new ErroreApi(400, "Richiesta non valida.");
            lock (this)
            {
                risposta = eseguifnz((string?)dati["azione"] ?? "", dati, contesto.Request.Headers["X-Appunti-Token"] ?? "");
            }
            risposta["ok"] = true;
        }
        catch (ErroreApi ecc)
        {
            stato = ecc.Stato;
            risposta = ecc.Extra;
            risposta["ok"] = false;
            risposta["errore"] = ecc.Message;
        }
        catch (Exception)
        {
            stato = 400;
            risposta = new JsonObject { ["ok"] = false, ["errore"] = "Richiesta non valida." };
        }
        byte[] corpo = Encoding.UTF8.GetBytes(risposta.ToJsonString());
        contesto.Response.StatusCode = stato;
        contesto.Response.ContentType = "application/json; charset=utf-8";
        contesto.Response.ContentLength64 = corpo.Length;
        contesto.Response.OutputStream.Write(corpo, 0, corpo.Length);
        contesto.Response.Close();
    }

    private static readonly string[] gloazioni =
    {
        "sale", "accedi", "indice", "leggi", "aggiungi", "elimina", "extra", "salvaimpostazioni", "cambiapassword",
        "eliminaaccount", "duefattoriprepara", "duefattoriattiva", "duefattoridisattiva", "fidatielenco", "fidatielimina"
    };

    private JsonObject eseguifnz(string azione, JsonObject d, string token)
    {
        if (!gloazioni.Contains(azione)) throw new ErroreApi(400, "Azione sconosciuta.");
        if (azione == "sale")
        {
            Account a = Account.TryGetValue((string?)d["utente"] ?? "", out var t) ? t : throw new ErroreApi(404, "Utente sconosciuto.");
            return new JsonObject { ["sale"] = Convert.ToBase64String(a.Sale), ["iterazioni"] = a.Iterazioni };
        }
        if (azione == "accedi") return accedifnz(d);

        Account acc = Sessioni.TryGetValue(token, out var u) && Account.TryGetValue(u, out var x)
            ? x : throw new ErroreApi(401, "Sessione scaduta.");
        switch (azione)
        {
            case "indice":
                return new JsonObject { ["elementi"] = new JsonArray(acc.Voci.OrderByDescending(v => v.Creato)
                    .Select(v => (JsonNode)new JsonObject { ["id"] = v.Id, ["extra"] = v.Extra ? 1 : 0 }).ToArray()) };
            case "leggi":
                var ids = d["ids"]!.AsArray().Select(i => (string)i!).ToList();
                return new JsonObject { ["elementi"] = new JsonArray(acc.Voci.Where(v => ids.Contains(v.Id))
                    .Select(v => (JsonNode)new JsonObject { ["id"] = v.Id, ["creato"] = v.Creato, ["cifrato"] = v.Cifrato, ["extra"] = v.Extra ? 1 : 0 }).ToArray()) };
            case "aggiungi":
                string id = (string)d["id"]!;
                if (!acc.Voci.Any(v => v.Id == id))
                {
                    acc.Voci.Add(new VoceServer { Id = id, Cifrato = (string)d["cifrato"]!, Extra = (int?)d["extra"] == 1, Creato = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() });
                    potafnz(acc);
                }
                return new JsonObject();
            case "elimina":
                acc.Voci.RemoveAll(v => v.Id == (string?)d["id"]);
                return new JsonObject();
            case "extra":
                return extrafnz(acc, d);
            case "salvaimpostazioni":
                int max = (int)d["maxvalori"]!, sensibili = (int)d["salvasensibili"]!;
                if (max < 1 || max > 20 || (sensibili != 0 && sensibili != 1)) throw new ErroreApi(400, "Valori non validi.");
                acc.MaxValori = max;
                acc.SalvaSensibili = sensibili;
                potafnz(acc);
                return new JsonObject { ["maxvalori"] = max, ["salvasensibili"] = sensibili };
            case "cambiapassword":
                if ((string?)d["auth"] != acc.Auth) throw new ErroreApi(403, "Password attuale errata.");
                acc.Sale = Convert.FromBase64String((string)d["nuovosale"]!);
                acc.Iterazioni = (int)d["iterazioni"]!;
                acc.Auth = (string)d["nuovaauth"]!;
                acc.ChiaveCifrata = (string)d["chiavecifrata"]!;
                return new JsonObject();
            case "eliminaaccount":
                if ((string?)d["auth"] != acc.Auth) throw new ErroreApi(403, "Password errata.");
                Account.Remove(acc.Utente);
                foreach (var s in Sessioni.Where(s => s.Value == acc.Utente).ToList()) Sessioni.Remove(s.Key);
                return new JsonObject();
            case "duefattoriprepara":
                acc.SegretoInAttesa = base32fnz(casualifnz(20));
                return new JsonObject
                {
                    ["segreto"] = acc.SegretoInAttesa,
                    ["uri"] = "otpauth://totp/NorleLin:" + Uri.EscapeDataString(acc.Utente) + "?secret=" + acc.SegretoInAttesa + "&issuer=NorleLin"
                };
            case "duefattoriattiva":
                if (acc.SegretoInAttesa == "" || !totpvalidofnz(acc.SegretoInAttesa, (string?)d["codice"] ?? ""))
                    throw new ErroreApi(400, "Codice non valido.");
                acc.SegretoTotp = acc.SegretoInAttesa;
                acc.SegretoInAttesa = "";
                acc.Recupero = Enumerable.Range(0, 8).Select(_ => BitConverter.ToString(casualifnz(4)).Replace("-", "").ToLowerInvariant()).ToList();
                return new JsonObject { ["recupero"] = new JsonArray(acc.Recupero.Select(c => (JsonNode)c).ToArray()) };
            case "duefattoridisattiva":
                if (acc.SegretoTotp == "" || !codiceaccettatofnz(acc, (string?)d["codice"] ?? ""))
                    throw new ErroreApi(400, "Codice non valido.");
                acc.SegretoTotp = "";
                acc.Recupero.Clear();
                return new JsonObject();
            case "fidatielenco":
                return new JsonObject { ["dispositivi"] = new JsonArray(acc.Dispositivi
                    .Select(f => (JsonNode)new JsonObject { ["id"] = f.Id, ["etichetta"] = f.Etichetta, ["ultimouso"] = f.UltimoUso }).ToArray()) };
            default: // fidatielimina
                string quale = (string?)d["id"] ?? "";
                if (quale == "tutti") acc.Dispositivi.Clear();
                else if (acc.Dispositivi.RemoveAll(f => f.Id == quale) == 0) throw new ErroreApi(404, "Dispositivo non trovato.");
                return new JsonObject();
        }
    }

    private JsonObject accedifnz(JsonObject d)
    {
        string utente = (string?)d["utente"] ?? "";
        if (!Account.TryGetValue(utente, out Account? acc) || (string?)d["auth"] != acc.Auth)
            throw new ErroreApi(401, "Utente o password errati.");
        var risposta = new JsonObject();
        if (acc.SegretoTotp != "")
        {
            string tokenfidato = (string?)d["tokenfidato"] ?? "";
            Dispositivo? fidato = tokenfidato == "" ? null : acc.Dispositivi.FirstOrDefault(f => f.Token == tokenfidato);
            if (fidato != null)
            {
                fidato.UltimoUso = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            }
            else
            {
                string codice = ((string?)d["codice2fa"] ?? "").Trim();
                if (!codiceaccettatofnz(acc, codice))
                    throw new ErroreApi(401, codice == "" ? "Inserisci il codice di verifica." : "Codice non valido.",
                        new JsonObject { ["richiede2fa"] = true });
                if ((bool?)d["fidati"] == true)
                {
                    var nuovo = new Dispositivo
                    {
                        Id = tokenfnz().Substring(0, 16),
                        Etichetta = (string?)d["nomedispositivo"] ?? "",
                        UltimoUso = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
                        Token = tokenfnz()
                    };
                    acc.Dispositivi.Add(nuovo);
                    risposta["tokenfidato"] = nuovo.Token;
                }
            }
        }
        string sessione = tokenfnz();
        Sessioni[sessione] = utente;
        risposta["token"] = sessione;
        risposta["chiavecifrata"] = acc.ChiaveCifrata;
        risposta["ruolo"] = "utente";
        risposta["maxvalori"] = acc.MaxValori;
        risposta["salvasensibili"] = acc.SalvaSensibili;
        risposta["totpattivo"] = acc.SegretoTotp != "" ? 1 : 0;
        risposta["limiteextra"] = glolimiteextra;
        return risposta;
    }

    private static JsonObject extrafnz(Account acc, JsonObject d)
    {
        VoceServer voce = acc.Voci.FirstOrDefault(v => v.Id == (string?)d["id"]) ?? throw new ErroreApi(404, "Appunto non trovato.");
        bool extra = (int)d["extra"]! == 1;
        if (extra && !voce.Extra && acc.Voci.Count(v => v.Extra) >= glolimiteextra)
        {
            VoceServer? sostituita = acc.Voci.FirstOrDefault(v => v.Extra && v.Id == (string?)d["sostituisci"]);
            if (sostituita == null)
                throw new ErroreApi(409, "Lista extra piena.", new JsonObject { ["pieno"] = true });
            acc.Voci.Remove(sostituita);
        }
        voce.Extra = extra;
        potafnz(acc);
        return new JsonObject();
    }

    // Tiene al massimo maxvalori appunti non extra: via i piu' vecchi.
    private static void potafnz(Account acc)
    {
        var troppi = acc.Voci.Where(v => !v.Extra).OrderByDescending(v => v.Creato).Skip(acc.MaxValori).ToList();
        acc.Voci.RemoveAll(troppi.Contains);
    }

    // Un codice TOTP valido (un passo prima o dopo ammesso) o un codice di recupero non usato (poi consumato).
    private static bool codiceaccettatofnz(Account acc, string codice)
    {
        codice = codice.Trim();
        if (totpvalidofnz(acc.SegretoTotp, codice)) return true;
        return codice != "" && acc.Recupero.Remove(codice);
    }

    private static bool totpvalidofnz(string segreto, string codice)
    {
        long passo = DateTimeOffset.UtcNow.ToUnixTimeSeconds() / 30;
        return codice.Length == 6 && Enumerable.Range(-1, 3).Any(s => totpfnz(segreto, passo + s) == codice);
    }

    // RFC 6238: HMAC-SHA1 del passo di 30 secondi, 6 cifre.
    public static string totpfnz(string segreto, long passo)
    {
        byte[] messaggio = BitConverter.GetBytes(passo);
        if (BitConverter.IsLittleEndian) Array.Reverse(messaggio);
        using var hmac = new HMACSHA1(base32fnz(segreto));
        byte[] h = hmac.ComputeHash(messaggio);
        int o = h[h.Length - 1] & 0x0F;
        int numero = ((h[o] & 0x7F) << 24) | (h[o + 1] << 16) | (h[o + 2] << 8) | h[o + 3];
        return (numero % 1000000).ToString("D6");
    }

    private const string gloalfabeto = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";

    public static string base32fnz(byte[] dati)
    {
        var testo = new StringBuilder();
        for (int bit = 0; bit < dati.Length * 8; bit += 5)
        {
            int valore = 0;
            for (int j = 0; j < 5; j++)
            {
                int b = bit + j;
                valore = (valore << 1) | (b < dati.Length * 8 ? (dati[b / 8] >> (7 - b % 8)) & 1 : 0);
            }
            testo.Append(gloalfabeto[valore]);
        }
        return testo.ToString();
    }

    public static byte[] base32fnz(string testo)
    {
        var bit = testo.TrimEnd('=').ToUpperInvariant().SelectMany(c => Enumerable.Range(0, 5).Select(j => (gloalfabeto.IndexOf(c) >> (4 - j)) & 1)).ToList();
        return Enumerable.Range(0, bit.Count / 8).Select(i => (byte)Enumerable.Range(0, 8).Aggregate(0, (a, j) => (a << 1) | bit[i * 8 + j])).ToArray();
    }
}
