/*
 * Sends every request as a JSON POST carrying the action name and, when set, the token header, and
 * returns the server's JSON object with the HTTP status added under "stato". Redirects are
 * followed by hand and stored in gloserver, so later calls use the new address. Failures are
 * retried and finally replaced by errorefnz's object, which the okfnz, testoerrorefnz and statofnz
 * readers handle like a server reply.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace NorleLin;

// Comunicazioni con il server web
internal static class Rete
{
    // Indirizzo del server web
    public static string gloserver = "https://appunti.example/appunti/api.php";
    /// <summary>
    /// While empty, no token header is sent.
    /// </summary>
    public static string glotoken = "";

    // Client che non segue i reindirizzamenti automatici, per poterli individuare
    private static HttpClient gloclient = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
    private static int glotimeoutsecondi = 20;
    /// <summary>
    /// Two retries mean up to three attempts per call.
    /// </summary>
    private static int gloripetizioni = 2;

    // Invia un'azione al server in formato json e attende la risposta
    public static async Task<JsonObject> chiamafnz(string azione, JsonObject dati = null)
    {
        // When the caller passes an object, "azione" is written into that same object.
        JsonObject corpo = dati ?? new JsonObject();
        corpo["azione"] = azione;
        string testocorpo = corpo.ToJsonString();
        // Redirects are counted across all attempts and capped at 5.
        int salti = 0;
        for (int tentativo = 0; tentativo <= gloripetizioni; tentativo++)
        {
            try
            {
                using (HttpRequestMessage richiesta = new HttpRequestMessage(HttpMethod.Post, gloserver))
                using (CancellationTokenSource cts = new CancellationTokenSource(TimeSpan.FromSeconds(glotimeoutsecondi)))
                {
                    richiesta.Content = new StringContent(testocorpo, Encoding.UTF8, "application/json");
                    if (glotoken != "")
                    {
                        richiesta.Headers.Add("X-Appunti-Token", glotoken);
                    }
                    using (HttpResponseMessage risposta = await gloclient.SendAsync(richiesta, cts.Token))
                    {
                        int stato = (int)risposta.StatusCode;
                        // Su Aruba il percorso torna come redirect verso la propria cartella
                        if (stato >= 300 && stato < 400 && risposta.Headers.Location != null && salti < 5)
                        {
                            salti++;
                            // A relative Location is resolved against the current address;
                            // tentativo is decremented so a redirect does not use up an attempt.
                            gloserver = new Uri(new Uri(gloserver), risposta.Headers.Location).ToString();
                            tentativo--;
                            continue;
                        }
                        string testo = await risposta.Content.ReadAsStringAsync();
                        // Any status, errors included, is returned if the body is a JSON object; a
                        // valid non-object body moves to the next attempt without waiting, while
                        // invalid JSON throws into the catch.
                        JsonObject risultato = JsonNode.Parse(testo) as JsonObject;
                        if (risultato != null)
                        {
                            risultato["stato"] = (int)risposta.StatusCode;
                            return risultato;
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Timeouts, network errors and parse errors all wait half a second before the next
                // attempt.
                await Task.Delay(500);
            }
        }
        return errorefnz("Server non raggiungibile.");
    }

    // Risposta di errore standard
    public static JsonObject errorefnz(string messaggio)
    {
        // A status of 0 sets local failures apart from real HTTP codes.
        return new JsonObject { ["ok"] = false, ["errore"] = messaggio, ["stato"] = 0 };
    }

    // True se la risposta del server riporta successo
    public static bool okfnz(JsonObject risposta)
    {
        // A missing "ok" counts as failure; a value that is not a boolean makes GetValue throw.
        return risposta["ok"] != null && risposta["ok"]!.GetValue<bool>();
    }

    // Messaggio di errore restituito dal server
    public static string testoerrorefnz(JsonObject risposta)
    {
        return risposta["errore"] == null ? "Errore sconosciuto." : risposta["errore"]!.ToString();
    }

    // Codice di stato http della risposta
    public static int statofnz(JsonObject risposta)
    {
        return risposta["stato"] == null ? 0 : risposta["stato"]!.GetValue<int>();
    }
}
