using System.Net;
using System.Net.Sockets;
using NorleLin;
using ServerFinto;

namespace NorleLin.Tests;

// Aiuto delle prove: il server finto in questo processo, con un account nuovo, e l'accesso fatto
// come lo fa l'utente dalla maschera del programma.
internal sealed class Ambiente : IDisposable
{
    public const string glopassword = "password-di-prova";
    public ServerApi Server;
    public readonly string Indirizzo;
    public readonly byte[] ChiaveDati;
    public readonly string Utente = "mario";

    public Ambiente()
    {
        FidatoTests.cartellanuovafnz();
        Server = new ServerApi(portaliberafnz());
        ChiaveDati = Server.creaaccountfnz(Utente, glopassword, 1000);
        Server.avviafnz();
        Indirizzo = Server.Indirizzo + "appunti/api.php";
    }

    public Account Account => Server.Account[Utente];

    public static int portaliberafnz()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int porta = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return porta;
    }

    public static List<T> controllifnz<T>(Control radice) where T : Control =>
        radice.Controls.Cast<Control>().SelectMany(c => (c is T t ? new List<T> { t } : new List<T>()).Concat(controllifnz<T>(c))).ToList();

    public static Button bottonefnz(Control radice, string testo) => controllifnz<Button>(radice).First(b => b.Text == testo);

    // Apre FormAccesso come Program.cs (ShowDialog) e restituisce la maschera aperta.
    public static FormAccesso apriaccessofnz(FiloInterfaccia ui, Action<DialogResult> chiuso)
    {
        ui.avvia(() =>
        {
            using var accesso = new FormAccesso();
            chiuso(accesso.ShowDialog());
        });
        ui.aspetta(() => Application.OpenForms.OfType<FormAccesso>().Any(f => f.Visible), "FormAccesso aperta");
        return ui.esegui(() => Application.OpenForms.OfType<FormAccesso>().First());
    }

    // Riempie server, utente e password (e, se dato, il codice) e preme Accedi.
    public static void compilaeaccedifnz(FiloInterfaccia ui, FormAccesso form, string server, string utente, string password,
        string? codice = null, bool? fidati = null, bool? memorizza = null)
    {
        ui.esegui(() =>
        {
            var caselle = controllifnz<TextBox>(form);
            var spunte = controllifnz<CheckBox>(form);
            caselle[0].Text = server;
            caselle[1].Text = utente;
            caselle[2].Text = password;
            if (codice != null) caselle[3].Text = codice;
            if (memorizza != null) spunte[0].Checked = memorizza.Value;
            if (fidati != null) spunte[1].Checked = fidati.Value;
            bottonefnz(form, "Accedi").PerformClick();
        });
    }

    // Accesso riuscito dalla maschera, come all'avvio del programma.
    public void accedifnz(FiloInterfaccia ui)
    {
        DialogResult? esito = null;
        var form = apriaccessofnz(ui, r => esito = r);
        compilaeaccedifnz(ui, form, Indirizzo, Utente, glopassword);
        ui.aspetta(() => esito != null, "chiusura di FormAccesso");
        Assert.Equal(DialogResult.OK, esito);
    }

    // Accesso dalla maschera, poi il contesto del programma come in Program.cs.
    public FiloInterfaccia avviaprogrammafnz()
    {
        using (var accesso = new FiloInterfaccia()) accedifnz(accesso);
        ContestoAppunti.glovalori = new List<Voce>();
        return new FiloInterfaccia(() => new ContestoAppunti());
    }

    // Un campo privato del programma (la voce di stato del vassoio, il timer, l'icona...).
    public static T campofnz<T>(object oggetto, string nome) =>
        (T)oggetto.GetType().GetField(nome, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.GetValue(oggetto)!;

    // Una voce aggiunta al server come farebbe un altro computer dello stesso utente.
    public VoceServer aggiungialserverfnz(string tipo, string dati, string mime = "", bool extra = false)
    {
        var busta = new System.Text.Json.Nodes.JsonObject { ["tipo"] = tipo, ["dati"] = dati, ["mime"] = mime };
        var voce = new VoceServer
        {
            Id = Cifratura.nuovoidfnz(),
            Creato = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            Cifrato = ServerApi.cifrafnz(ChiaveDati, System.Text.Encoding.UTF8.GetBytes(busta.ToJsonString())),
            Extra = extra
        };
        lock (Server) Account.Voci.Add(voce);
        Thread.Sleep(5); // ogni voce con il suo istante
        return voce;
    }

    // Il server torna sulla stessa porta con gli stessi dati, come dopo un'interruzione.
    public void riavviafnz()
    {
        var nuovo = new ServerApi(new Uri(Server.Indirizzo).Port);
        lock (Server)
        {
            foreach (var a in Server.Account) nuovo.Account[a.Key] = a.Value;
            foreach (var s in Server.Sessioni) nuovo.Sessioni[s.Key] = s.Value;
        }
        nuovo.avviafnz();
        Server = nuovo;
    }

    public void Dispose()
    {
        Server.fermafnz();
        Rete.glotoken = "";
    }
}
