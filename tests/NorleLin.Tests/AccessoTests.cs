/*
 * Checks login through FormAccesso against a ServerApi that Ambiente runs in this process, plus
 * the error and redirect handling of Rete's HTTP calls. Each test builds a fresh Ambiente, which
 * holds the account "mario" on a free port, and a FiloInterfaccia UI thread. The form is driven by
 * the index of its text boxes and check boxes. Results are read from static fields in
 * SessioneUtente and Rete and from the saved configuration. Rete.glotoken and Rete.gloserver are
 * static and shared across tests, so Ambiente.Dispose clears the token after each one.
 */
using System.Net;
using System.Text.Json.Nodes;
using NorleLin;
using ServerFinto;

namespace NorleLin.Tests;

public class AccessoTests
{
    [Fact]
    public void password_giusta_apre_la_sessione_con_i_valori_del_server()
    {
        using var amb = new Ambiente();
        // The Account defaults are 20 and 0, so setting 7 and 1 proves the session takes these
        // values from the accedi response and not from client defaults.
        amb.Account.MaxValori = 7;
        amb.Account.SalvaSensibili = 1;
        using var ui = new FiloInterfaccia();
        amb.accedifnz(ui);

        // This equality holds only if the client unwrapped the chiavecifrata returned by accedi
        // into the same 32 random bytes that creaaccountfnz generated.
        Assert.Equal(amb.ChiaveDati, SessioneUtente.glochiavedati);
        Assert.Equal(7, SessioneUtente.glomaxvalori);
        Assert.True(SessioneUtente.glosalvasensibili);
        Assert.False(SessioneUtente.glototpattivo);
        Assert.Equal(ServerApi.glolimiteextra, SessioneUtente.glolimiteextra);
        // The token Rete keeps must be one that accedifnz put into the server's Sessioni.
        Assert.Contains(Rete.glotoken, amb.Server.Sessioni.Keys);
        // A successful login writes the server address and the user name into the configuration.
        var cfg = Aiuto.caricacfgfnz();
        Assert.Equal(amb.Indirizzo, (string)cfg["server"]!);
        Assert.Equal(amb.Utente, (string)cfg["utente"]!);
    }

    [Fact]
    public void password_sbagliata_lascia_la_maschera_aperta_con_il_messaggio_del_server()
    {
        using var amb = new Ambiente();
        using var ui = new FiloInterfaccia();
        DialogResult? esito = null;
        var form = Ambiente.apriaccessofnz(ui, r => esito = r);
        Ambiente.compilaeaccedifnz(ui, form, amb.Indirizzo, amb.Utente, "password-sbagliata");
        // The label text is the exact message accedifnz throws with status 401 for a bad auth
        // value.
        ui.aspetta(() => Ambiente.controllifnz<Label>(form).Any(l => l.Text == "Utente o password errati."), "messaggio d'errore");
        // esito stays null while ShowDialog has not returned, which shows the form did not close
        // on failure.
        Assert.Null(esito);
        Assert.True(ui.esegui(() => form.Visible));
        Assert.Equal("", Rete.glotoken);
        ui.esegui(() => form.Close());
        // Closing the form by hand makes ShowDialog return Cancel.
        ui.aspetta(() => esito == DialogResult.Cancel, "chiusura");
    }

    [Fact]
    public void verifica_in_due_passaggi_chiede_il_codice_e_poi_si_fida_del_dispositivo()
    {
        using var amb = new Ambiente();
        // A non-empty SegretoTotp makes accedifnz require a code, or a trusted token, after the
        // password check.
        amb.Account.SegretoTotp = ServerApi.base32fnz(ServerApi.casualifnz(20));
        using var ui = new FiloInterfaccia();

        DialogResult? esito = null;
        var form = Ambiente.apriaccessofnz(ui, r => esito = r);
        Ambiente.compilaeaccedifnz(ui, form, amb.Indirizzo, amb.Utente, Ambiente.glopassword);
        // The 401 response carries richiede2fa, so the form reveals the fourth text box (the code)
        // and the second check box (trust this device).
        ui.aspetta(() => Ambiente.controllifnz<TextBox>(form)[3].Visible && Ambiente.controllifnz<CheckBox>(form)[1].Visible, "casella del codice");
        Assert.Null(esito);

        // The code is for the current 30-second step. totpvalidofnz also accepts one step before
        // or after, so a step change during the test still passes.
        string codice = ServerApi.totpfnz(amb.Account.SegretoTotp, DateTimeOffset.UtcNow.ToUnixTimeSeconds() / 30);
        // With fidati set, the server adds a Dispositivo and returns tokenfidato. The client
        // stores it under the address and user, where Fidato.leggifnz reads it back.
        Ambiente.compilaeaccedifnz(ui, form, amb.Indirizzo, amb.Utente, Ambiente.glopassword, codice, fidati: true);
        ui.aspetta(() => esito != null, "accesso con il codice");
        Assert.Equal(DialogResult.OK, esito);
        Assert.True(SessioneUtente.glototpattivo);
        var dispositivo = Assert.Single(amb.Account.Dispositivi);
        Assert.Equal(dispositivo.Token, Fidato.leggifnz(amb.Indirizzo, amb.Utente));

        // Il seguente accesso, senza codice, passa con il token del dispositivo fidato.
        esito = null;
        form = Ambiente.apriaccessofnz(ui, r => esito = r);
        Ambiente.compilaeaccedifnz(ui, form, amb.Indirizzo, amb.Utente, Ambiente.glopassword);
        ui.aspetta(() => esito != null, "accesso con il dispositivo fidato");
        Assert.Equal(DialogResult.OK, esito);
    }

    [Fact]
    public void password_memorizzata_accede_da_sola_all_apertura()
    {
        using var amb = new Ambiente();
        using var ui = new FiloInterfaccia();
        DialogResult? esito = null;
        var form = Ambiente.apriaccessofnz(ui, r => esito = r);
        // The first check box is memorizza. Ticking it lets a later FormAccesso log in without any
        // input.
        Ambiente.compilaeaccedifnz(ui, form, amb.Indirizzo, amb.Utente, Ambiente.glopassword, memorizza: true);
        ui.aspetta(() => esito != null, "primo accesso");
        // The token is cleared so the check below can only pass if a new session was opened.
        Rete.glotoken = "";

        esito = null;
        ui.avvia(() =>
        {
            using var accesso = new FormAccesso();
            esito = accesso.ShowDialog();
        });
        ui.aspetta(() => esito != null, "accesso da solo");
        Assert.Equal(DialogResult.OK, esito);
        Assert.Contains(Rete.glotoken, amb.Server.Sessioni.Keys);
    }

    [Fact]
    public async Task rete_segue_il_reindirizzamento_e_tiene_il_nuovo_indirizzo()
    {
        using var amb = new Ambiente();
        var rimando = new HttpListener();
        // A single-use listener answers the first request with 301 pointing to the real api
        // address, then stops serving.
        int porta = Ambiente.portaliberafnz();
        rimando.Prefixes.Add("http://127.0.0.1:" + porta + "/");
        rimando.Start();
        _ = Task.Run(async () =>
        {
            var c = await rimando.GetContextAsync();
            c.Response.StatusCode = 301;
            c.Response.RedirectLocation = amb.Indirizzo;
            c.Response.Close();
        });
        try
        {
            Rete.gloserver = "http://127.0.0.1:" + porta + "/appunti/api.php";
            var r = await Rete.chiamafnz("sale", new JsonObject { ["utente"] = amb.Utente });
            Assert.True(Rete.okfnz(r));
            Assert.Equal(200, Rete.statofnz(r));
            // Rete follows the redirect and replaces gloserver with the target address.
            Assert.Equal(amb.Indirizzo, Rete.gloserver);
        }
        finally { rimando.Close(); }
    }

    [Fact]
    public async Task rete_senza_server_e_risposte_di_errore()
    {
        using var amb = new Ambiente();
        // portaliberafnz returns a port it has just released, so nothing is listening there and
        // Rete reports status 0.
        Rete.gloserver = "http://127.0.0.1:" + Ambiente.portaliberafnz() + "/appunti/api.php";
        var r = await Rete.chiamafnz("indice");
        Assert.False(Rete.okfnz(r));
        Assert.Equal(0, Rete.statofnz(r));
        Assert.Equal("Server non raggiungibile.", Rete.testoerrorefnz(r));

        // Una risposta d'errore del server: stato e testo arrivano al chiamante.
        Rete.gloserver = amb.Indirizzo;
        // With no login, the token sent is not in Sessioni, so ServerApi answers 401 "Sessione
        // scaduta.".
        r = await Rete.chiamafnz("indice");
        Assert.False(Rete.okfnz(r));
        Assert.Equal(401, Rete.statofnz(r));
        Assert.Equal("Sessione scaduta.", Rete.testoerrorefnz(r));
        // A failed response without an errore field falls back to the text "Errore sconosciuto.".
        Assert.Equal("Errore sconosciuto.", Rete.testoerrorefnz(new JsonObject { ["ok"] = false }));
    }
}
