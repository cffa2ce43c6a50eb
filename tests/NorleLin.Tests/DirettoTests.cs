/*
 * Tests the direct channel between peers. A raw JSON line with an id the listener rejects raises
 * no event, while an entry sent with inviafnz arrives with the same id, ciphertext and timestamp.
 * With the program running, an entry received this way goes to the top of the history and is then
 * uploaded to the server.
 */
using System.Net.Sockets;
using System.Text;
using NorleLin;

namespace NorleLin.Tests;

// Girano nello spazio di rete delle prove: 100.64.0.1 e' l'indirizzo Tailscale di questo computer
// e il finto `tailscale` lo elenca come pari (TAILSCALE_PARI).
public class DirettoTests
{
    /// <summary>
    /// Polls a TCP connection every 100 ms for up to 15 seconds until the listener accepts. Every
    /// later send depends on it listening.
    /// </summary>
    internal static void aspettaascoltofnz()
    {
        Assert.True(SpinWait.SpinUntil(() =>
        {
            try { using var c = new TcpClient(); c.Connect("100.64.0.1", 47821); return true; }
            catch (SocketException) { Thread.Sleep(100); return false; }
        }, 15000), "il canale diretto non ascolta");
    }

    [Fact]
    public void invio_arriva_al_pari_e_la_riga_con_id_non_valido_si_ignora()
    {
        var ricevuti = new System.Collections.Concurrent.BlockingCollection<(string, string, long)>();
        var diretto = new Diretto();
        diretto.Ricevuto += (id, cifrato, creato) => ricevuti.Add((id, cifrato, creato));
        diretto.avviafnz();
        try
        {
            aspettaascoltofnz();
            using (var c = new TcpClient("100.64.0.1", 47821))
            {
                // Writes a raw newline-terminated line with this id. No event may come from it,
                // which the final 500 ms check confirms.
                byte[] riga = Encoding.UTF8.GetBytes("{\"id\":\"0123456789ABCDEF0123456789abcdef\",\"cifrato\":\"x\",\"creato\":1}\n");
                c.GetStream().Write(riga, 0, riga.Length);
            }
            string id = Cifratura.nuovoidfnz();
            // The local machine is listed as its own peer, so sending here reaches the listener
            // started above.
            diretto.inviafnz(id, "cifrato-di-prova", 1234567890123);
            Assert.True(ricevuti.TryTake(out var arrivato, 15000));
            Assert.Equal((id, "cifrato-di-prova", 1234567890123L), arrivato);
            // Only the valid entry may arrive: no second event comes within 500 ms.
            Assert.False(ricevuti.TryTake(out _, 500));
        }
        finally { diretto.fermafnz(); }
    }

    [Fact]
    public void voce_dal_canale_diretto_va_in_cima_e_poi_al_server()
    {
        using var amb = new Ambiente();
        using var ui = amb.avviaprogrammafnz();
        ContestoTests.copiafnz(ui, "copiata qui");
        ui.aspetta(() => ContestoAppunti.glovalori.Count == 1, "voce locale");
        aspettaascoltofnz();

        var busta = new System.Text.Json.Nodes.JsonObject { ["tipo"] = "testo", ["dati"] = "dall'altro computer", ["mime"] = "" };
        string id = Cifratura.nuovoidfnz();
        // Encrypted with the account's data key so the running program can decrypt the envelope.
        string cifrato = Cifratura.cifrafnz(amb.ChiaveDati, Encoding.UTF8.GetBytes(busta.ToJsonString()));
        // A separate Diretto instance is used only to send. The program's own listener receives
        // the entry.
        new Diretto().inviafnz(id, cifrato, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        ui.aspetta(() => ContestoAppunti.glovalori[0].Id == id, "voce diretta in cima");
        Assert.Equal("dall'altro computer", ui.esegui(() => ContestoAppunti.glovalori[0].Dati));
        // The server must receive the ciphertext exactly as it came over the direct channel.
        ui.aspetta(() => { lock (amb.Server) return amb.Account.Voci.Any(v => v.Id == id && v.Cifrato == cifrato); }, "voce sul server");
    }
}
