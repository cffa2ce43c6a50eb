/*
 * Listens on a fixed TCP port bound to this machine's Tailscale IPv4 address and passes each
 * received message to the Ricevuto event, and sends messages to the other online Windows nodes
 * that the tailscale command reports. A message is one newline-terminated JSON object with id,
 * cifrato and creato. avviafnz starts the accept loop in the background, and fermafnz clears
 * gloattivo and stops the listener to end it. inviafnz refreshes the peer list under a semaphore,
 * then tries each peer in turn with a short connect timeout.
 */
using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace NorleLin;

/// <summary>
/// Canale diretto fra i nodi della Tailscale del cliente. Da nodo a nodo:
/// nessun server nel mezzo. L'elenco dei pari nasce dallo stato di Tailscale
/// su questo dispositivo.
/// </summary>
internal class Diretto
{
    /// <summary>
    /// The arguments are the id, the encrypted text and creato as a number. The event is raised
    /// from a pool task, not from the UI thread.
    /// </summary>
    public event Action<string, string, long>? Ricevuto;

    /// <summary>
    /// Both loops in ascoltafnz read this flag. The inner loop checks it only between accepts, so
    /// fermafnz also has to stop the listener to break a pending accept.
    /// </summary>
    private bool gloattivo = true;
    private TcpListener? glolistener;
    private List<string> glopari = new();
    /// <summary>
    /// MinValue makes the first call to aggiornapari always run the status command.
    /// </summary>
    private DateTime gloultimaricerca = DateTime.MinValue;
    // Un invio attende la ricerca dei pari ancora in corso, invece di leggere l'elenco di prima.
    private readonly SemaphoreSlim glosemaforopari = new(1, 1);
    private const int gloporta = 47821;
    private const int gloattesapariscondi = 60;
    /// <summary>
    /// The limit counts characters of the line that was read, not bytes on the wire.
    /// </summary>
    private const int glolimiteriga = 8_000_000;

    // Base CGN 100.64.0.0/10: Tailscale risponde sempre da qui.
    private static bool intailscalefnz(IPAddress indirizzo)
    {
        byte[] b = indirizzo.GetAddressBytes();
        return b.Length == 4 && b[0] == 100 && (b[1] & 0xC0) == 64;
    }

    private static IPAddress? indirizzotailscalefnz()
    {
        // When several interfaces qualify, the first one in the order the system lists them wins.
        foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (nic.OperationalStatus != OperationalStatus.Up) continue;
            foreach (UnicastIPAddressInformation info in nic.GetIPProperties().UnicastAddresses)
            {
                if (info.Address.AddressFamily == AddressFamily.InterNetwork && intailscalefnz(info.Address))
                {
                    return info.Address;
                }
            }
        }
        return null;
    }

    public void avviafnz()
    {
        _ = Task.Run(ascoltafnz);
    }

    public void fermafnz()
    {
        gloattivo = false;
        // Stopping the listener makes a pending AcceptTcpClientAsync throw. The catch in
        // ascoltafnz then waits, and the outer loop sees gloattivo is false and exits.
        try { glolistener?.Stop(); } catch (Exception) { }
    }

    private async Task ascoltafnz()
    {
        while (gloattivo)
        {
            try
            {
                // The address is looked up again on every outer pass, so after an error the
                // listener rebinds to whatever address is current.
                IPAddress? indirizzotailscale = indirizzotailscalefnz();
                if (indirizzotailscale == null)
                {
                    // Tailscale è spento: niente porta, riprovo ogni tanto.
                    await Task.Delay(TimeSpan.FromSeconds(30));
                    continue;
                }
                // Binding to the Tailscale address alone keeps the port closed on the machine's
                // other networks.
                glolistener = new TcpListener(indirizzotailscale, gloporta);
                glolistener.Start();
                while (gloattivo)
                {
                    TcpClient cliente = await glolistener.AcceptTcpClientAsync();
                    // Each connection runs in its own task, so a slow sender does not hold up the
                    // next accept.
                    _ = Task.Run(() => riceviafnz(cliente));
                }
            }
            catch (Exception)
            {
                // Any failure, such as the port being taken, the address going away or a stop,
                // leads to a 10-second pause and a fresh address lookup.
                try { glolistener?.Stop(); } catch (Exception) { }
                await Task.Delay(TimeSpan.FromSeconds(10));
            }
        }
    }

    private async Task riceviafnz(TcpClient cliente)
    {
        try
        {
            using (cliente)
            {
                IPAddress mittente = ((IPEndPoint)cliente.Client.RemoteEndPoint!).Address;
                if (!intailscalefnz(mittente))
                {
                    return;
                }
                using StreamReader lettore = new(cliente.GetStream(), Encoding.UTF8);
                // Only the first line of each connection is read. If nothing arrives within 10
                // seconds, returning disposes the reader and the client, which abandons the
                // pending read.
                Task<string?> riga = lettore.ReadLineAsync();
                if (await Task.WhenAny(riga, Task.Delay(TimeSpan.FromSeconds(10))) != riga)
                {
                    return;
                }
                string? r = riga.Result;
                // A null line means the sender closed the connection before sending a newline.
                if (r == null || r.Length > glolimiteriga)
                {
                    return;
                }
                JsonObject? messaggio = JsonNode.Parse(r) as JsonObject;
                string? id = (string?)messaggio?["id"];
                // The id must be exactly 32 lowercase hex characters. A parse error or a missing
                // or non-numeric creato throws, and the catch drops the message silently.
                if (id == null || !Regex.IsMatch(id, "^[0-9a-f]{32}$"))
                {
                    return;
                }
                Ricevuto?.Invoke(id, ((string?)messaggio!["cifrato"])!, messaggio["creato"]!.GetValue<long>());
            }
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Callers hold glosemaforopari, so only one refresh runs at a time.
    /// </summary>
    private async Task aggiornapari()
    {
        // At most one tailscale status call runs per 60 seconds. Sends inside that window reuse
        // the last peer list, once a call still running has filled it.
        if ((DateTime.UtcNow - gloultimaricerca).TotalSeconds < gloattesapariscondi)
        {
            return;
        }
        // The time is stamped before the command runs. A failed command leaves glopari empty until
        // the 60-second window has passed.
        gloultimaricerca = DateTime.UtcNow;
        List<string> nuovi = new();
        try
        {
            // The standard install path is tried first; otherwise the name is resolved through
            // PATH.
            string eseguibile = File.Exists(@"C:\Program Files\Tailscale\tailscale.exe")
                ? @"C:\Program Files\Tailscale\tailscale.exe"
                : "tailscale";
            ProcessStartInfo info = new(eseguibile, "status --json") { RedirectStandardOutput = true, UseShellExecute = false, CreateNoWindow = true };
            using System.Diagnostics.Process? processo = System.Diagnostics.Process.Start(info);
            // All of the output is read before waiting for exit, so the process cannot block on a
            // full output pipe.
            string uscita = await processo!.StandardOutput.ReadToEndAsync();
            await processo.WaitForExitAsync();
            JsonObject? radice = JsonNode.Parse(uscita) as JsonObject;
            JsonObject? peer = radice?["Peer"] as JsonObject;
            if (peer != null)
            {
                foreach (KeyValuePair<string, JsonNode?> coppia in peer)
                {
                    JsonNode? p = coppia.Value;
                    // Only peers marked Online and with OS exactly "windows" are kept.
                    if (p == null || p["Online"]?.GetValue<bool>() != true) continue;
                    if ((string?)p["OS"] != "windows") continue;
                    if (p["TailscaleIPs"] is JsonArray ips)
                    {
                        foreach (JsonNode? ip in ips)
                        {
                            string? testo = (string?)ip;
                            // The first entry containing a dot is taken, which is the IPv4
                            // address, matching the IPv4 address the listener binds to.
                            if (testo != null && testo.Contains("."))
                            {
                                nuovi.Add(testo);
                                break; // un solo indirizzo per dispositivo
                            }
                        }
                    }
                }
            }
        }
        catch (Exception)
        {
        }
        // The whole list is replaced rather than edited, and inviafnz iterates over a copy made
        // with ToArray.
        glopari = nuovi;
    }

    public void inviafnz(string id, string cifrato, long creato)
    {
        _ = Task.Run(async () =>
        {
            await glosemaforopari.WaitAsync();
            // The semaphore covers only the refresh. The sends that follow run outside it.
            try { await aggiornapari(); } finally { glosemaforopari.Release(); }
            // A single trailing newline frames the message for ReadLineAsync on the receiver. JSON
            // serialization escapes any newlines inside the strings, so the message stays on one
            // line.
            string riga = new JsonObject { ["id"] = id, ["cifrato"] = cifrato, ["creato"] = creato }.ToJsonString() + "\n";
            byte[] byteraw = Encoding.UTF8.GetBytes(riga);
            foreach (string pari in glopari.ToArray())
            {
                try
                {
                    using TcpClient cliente = new();
                    // Peers are tried one after another. Each unreachable peer can cost up to 2
                    // seconds, and the resulting timeout exception is caught below.
                    await cliente.ConnectAsync(pari, gloporta).WaitAsync(TimeSpan.FromSeconds(2));
                    // No reply is read. Disposing the client at the end of the using block closes
                    // the connection.
                    await cliente.GetStream().WriteAsync(byteraw, 0, byteraw.Length);
                }
                catch (Exception)
                {
                    // Un pari giù è un pari saltato: si passa al successivo.
                }
            }
        });
    }
}
