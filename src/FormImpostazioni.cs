/*
 * Shows the signed-in user's settings window and runs each account action it offers against the
 * server. The constructor lays out every control at fixed coordinates and wires each button to an
 * async method. Each of those methods sends a command name and a JsonObject through Rete.chiamafnz
 * and checks the reply with Rete.okfnz. On success it updates the static SessioneUtente fields; on
 * failure it shows Rete.testoerrorefnz in one shared status label. DueFattori runs the two-step
 * verification exchanges and reports through the form's messaggiofnz callback, and the form then
 * re-reads SessioneUtente.glototpattivo to decide which of its two buttons to show.
 */
using System.Text.Json.Nodes;

namespace NorleLin;

// Impostazioni del singolo utente: memorizzazione, avvio automatico, password,
// verifica in due passaggi (TOTP), dispositivi fidati ed eliminazione dell'account.
class FormImpostazioni : Form
{
    /// <summary>
    /// Initialised clamped into 1..20 because NumericUpDown rejects a Value outside
    /// Minimum/Maximum, which are set first in the initializer; a stored 35 shows as 20 and a
    /// stored 0 as 1.
    /// </summary>
    NumericUpDown glomax;
    CheckBox glosensibili;
    TextBox? glovecchia, glonuova, gloconferma;
    /// <summary>
    /// glomessaggio is the single status line for every action on this form, including results
    /// reported by DueFattori.
    /// </summary>
    Label glomessaggio, glo2fastato;
    /// <summary>
    /// Both buttons share one position; aggiorna2fafnz keeps exactly one of them visible.
    /// </summary>
    Button glo2faattiva, glo2fadisattiva;

    public FormImpostazioni()
    {
        Icon = Cornice.iconafnz() ?? Icon;
        Text = "Impostazioni - NorleLin " + Aiuto.versionefnz();
        ClientSize = new Size(400, 556);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;

        // Memorizzazione e avvio all'accesso a Windows.
        glomax = new NumericUpDown { Left = 220, Top = 12, Width = 60, Minimum = 1, Maximum = 20, Value = Math.Max(1, Math.Min(20, SessioneUtente.glomaxvalori)) };
        glosensibili = new CheckBox { Left = 12, Top = 44, Width = 376, Height = 40, Text = "Memorizza anche i contenuti segnalati come sensibili dai gestori di password", Checked = SessioneUtente.glosalvasensibili };
        var avvio = new CheckBox { Left = 12, Top = 88, Width = 376, Height = 24, Text = "Avvia all'accesso a Windows", Checked = AvvioAutomatico.attivofnz() };
        // Reverting Checked inside the handler raises CheckedChanged again; the flag makes that
        // second event return at once instead of calling impostafnz with the reverted value.
        bool ignoraavvio = false;
        avvio.CheckedChanged += (s, e) =>
        {
            if (ignoraavvio) return;
            // Autostart is applied as soon as the box is toggled, independently of the save
            // button.
            if (!AvvioAutomatico.impostafnz(avvio.Checked))
            {
                // L'operazione del sistema non e' riuscita: ripristina lo stato mostrato.
                ignoraavvio = true;
                avvio.Checked = !avvio.Checked;
                ignoraavvio = false;
                messaggiofnz("Non riesco a modificare l'avvio automatico.", true);
            }
        };
        // Saving sends only the stored-value count and the sensitive-content choice; the autostart
        // box is not part of it.
        var b = new Button { Text = "Salva impostazioni", Left = 12, Top = 124, Width = 160 };
        b.Click += async (s, e) => await salvafnz();

        // Cambio password.
        glovecchia = new TextBox { Left = 12, Top = 198, Width = 376, UseSystemPasswordChar = true, Name = "txtPasswordAttuale", AccessibleName = "Password attuale" };
        glonuova = new TextBox { Left = 12, Top = 246, Width = 376, UseSystemPasswordChar = true, Name = "txtNuovaPassword", AccessibleName = "Nuova password" };
        gloconferma = new TextBox { Left = 12, Top = 294, Width = 376, UseSystemPasswordChar = true, Name = "txtRipetiNuovaPassword", AccessibleName = "Ripeti nuova password" };
        var c = new Button { Text = "Cambia password", Left = 12, Top = 324, Width = 160 };
        c.Click += async (s, e) => await cambiapasswordfnz();

        // Verifica in due passaggi.
        glo2fastato = Aiuto.etichettafnz("", 12, 362, 376);
        glo2faattiva = new Button { Text = "Attiva", Left = 12, Top = 386, Width = 160 };
        // The status text and button visibility are refreshed after activation whether it
        // succeeded, failed or was cancelled, since they follow the session flag.
        glo2faattiva.Click += async (s, e) => { await DueFattori.attivafnz(messaggiofnz); aggiorna2fafnz(); };
        glo2fadisattiva = new Button { Text = "Disattiva", Left = 12, Top = 386, Width = 160 };
        glo2fadisattiva.Click += async (s, e) => { await DueFattori.disattivafnz(messaggiofnz); aggiorna2fafnz(); };
        var a = new Button { Text = "Dispositivi fidati...", Left = 180, Top = 386, Width = 200 };
        // The trusted-devices dialog is modal to this form and is disposed when it closes.
        a.Click += (s, e) => { using var m = new FormFidati(); m.ShowDialog(this); };

        // Eliminazione dell'account.
        var f = new Button { Text = "Elimina il mio account...", Left = 12, Top = 434, Width = 200 };
        f.Click += async (s, e) => await eliminaaccountfnz();

        glomessaggio = new Label { Left = 12, Top = 470, Width = 376, Height = 36 };

        // Aiuto della memorizzazione negli appunti condivisi.
        var i = new LinkLabel { Text = Aiuto.gloavvisoshare, Left = 12, Top = 510, Width = 376, Height = 36 };
        i.Click += (s, e) => Aiuto.apriurlfnz(Aiuto.gloindirizzoshare);

        Controls.Add(Aiuto.etichettafnz("Valori da memorizzare (1-20):", 12, 14, 200)); Controls.Add(glomax);
        Controls.Add(glosensibili);
        Controls.Add(avvio);
        Controls.Add(b);
        Controls.Add(Aiuto.etichettafnz("Password attuale:", 12, 176, 376)); Controls.Add(glovecchia);
        Controls.Add(Aiuto.etichettafnz("Nuova password (almeno 10 caratteri):", 12, 224, 376)); Controls.Add(glonuova);
        Controls.Add(Aiuto.etichettafnz("Ripeti nuova password:", 12, 272, 376)); Controls.Add(gloconferma);
        Controls.Add(c);
        Controls.Add(glo2fastato); Controls.Add(glo2faattiva); Controls.Add(glo2fadisattiva); Controls.Add(a);
        Controls.Add(f);
        Controls.Add(glomessaggio);
        Controls.Add(i);

        // Sets the initial two-step status text and button visibility before the form is first
        // shown.
        aggiorna2fafnz();
        Cornice.applicafnz(this, null);
    }

    void aggiorna2fafnz()
    {
        glo2fastato.Text = "Verifica in due passaggi: " + (SessioneUtente.glototpattivo ? "attiva." : "non attiva.");
        glo2faattiva.Visible = !SessioneUtente.glototpattivo;
        glo2fadisattiva.Visible = SessioneUtente.glototpattivo;
    }

    /// <summary>
    /// Its signature matches Action&lt;string, bool&gt;, so it is passed directly to DueFattori as
    /// the reporting callback; errore picks the error or success colour.
    /// </summary>
    void messaggiofnz(string testo, bool errore)
    {
        glomessaggio.ForeColor = errore ? Tema.gloerrore : Tema.glook;
        glomessaggio.Text = testo;
    }

    async Task salvafnz()
    {
        var r = await Rete.chiamafnz("salvaimpostazioni", new JsonObject
        {
            ["maxvalori"] = (int)glomax.Value,
            ["salvasensibili"] = glosensibili.Checked ? 1 : 0
        });
        if (Rete.okfnz(r))
        {
            // The session keeps the values echoed in the server reply rather than those read from
            // the controls.
            SessioneUtente.glomaxvalori = r["maxvalori"]!.GetValue<int>();
            SessioneUtente.glosalvasensibili = r["salvasensibili"]!.GetValue<int>() == 1;
            messaggiofnz("Impostazioni salvate.", false);
        }
        else
        {
            messaggiofnz(Rete.testoerrorefnz(r), true);
        }
    }

    // Cambio password: si dimostra la vecchia derivandola con il sale attuale, poi si
    // ri-cifra la chiave dei dati con la chiave delle password (KEK) nuova.
    async Task cambiapasswordfnz()
    {
        // Both checks run before any derivation or network call; a 9-character password, or a
        // mismatched confirmation, stops here with a message.
        string nuova = glonuova!.Text;
        if (nuova.Length < 10) { messaggiofnz("La nuova password deve avere almeno 10 caratteri.", true); return; }
        if (nuova != gloconferma!.Text) { messaggiofnz("Le due password non coincidono.", true); return; }

        // Shown first because the two derivations that follow can take noticeable time.
        messaggiofnz("Operazione in corso...", false);
        string vecchia = glovecchia!.Text;
        // Derivation runs on the thread pool so the window stays responsive; the auth value from
        // the current salt proves the old password to the server.
        byte[] vecchiederivato = await Task.Run(() => Cifratura.derivafnz(vecchia, SessioneUtente.glosale, SessioneUtente.gloiterazioni));
        // A fresh 16-byte salt is generated, while the iteration count is reused.
        byte[] nuovosale = Cifratura.casualibytefnz(16);
        byte[] nuovoderivato = await Task.Run(() => Cifratura.derivafnz(nuova, nuovosale, SessioneUtente.gloiterazioni));
        // The data key itself is unchanged: it is only re-encrypted under a key derived from the
        // new password, so stored data stays readable.
        var r = await Rete.chiamafnz("cambiapassword", new JsonObject
        {
            ["auth"] = Cifratura.authfnz(vecchiederivato),
            ["nuovosale"] = Convert.ToBase64String(nuovosale),
            ["iterazioni"] = SessioneUtente.gloiterazioni,
            ["nuovaauth"] = Cifratura.authfnz(nuovoderivato),
            ["chiavecifrata"] = Cifratura.cifrafnz(Cifratura.chiavekekfnz(nuovoderivato), SessioneUtente.glochiavedati)
        });
        if (Rete.okfnz(r))
        {
            // The salt is replaced only after the server accepts, so a failed request leaves the
            // old password working; later derivations in this session, such as account deletion,
            // use the new salt.
            SessioneUtente.glosale = nuovosale;
            glovecchia.Text = glonuova.Text = gloconferma.Text = "";
            messaggiofnz("Password cambiata.", false);
        }
        else messaggiofnz(Rete.testoerrorefnz(r), true);
    }

    // Eliminazione dell'account e di tutti i suoi dati dal server: conferma, deriva
    // con la password, poi il server rimuove i dati.
    async Task eliminaaccountfnz()
    {
        // Cancelling either the confirmation or the password prompt returns before any derivation
        // or network call.
        if (!Tema.confermafnz(this, "Eliminare definitivamente il tuo account e tutti i tuoi dati?")) return;
        string? password = Aiuto.chiedipasswordfnz("Conferma eliminazione account");
        if (password == null) return;
        // Uses the session salt, which after a password change in this session is already the new
        // one.
        byte[] derivato = await Task.Run(() => Cifratura.derivafnz(password, SessioneUtente.glosale, SessioneUtente.gloiterazioni));
        var r = await Rete.chiamafnz("eliminaaccount", new JsonObject { ["auth"] = Cifratura.authfnz(derivato) });
        if (Rete.okfnz(r))
        {
            // The notice is shown before the application is asked to exit.
            Tema.messaggiofnz(this, "Account eliminato.", 0, new[] { "OK" });
            Application.Exit();
            // Under Mono, Exit ends only the modal loop of this window; posted, a second call runs
            // in the tray's loop once this window is gone and ends that one too.
            SynchronizationContext.Current?.Post(_ => Application.Exit(), null);
        }
        else messaggiofnz(Rete.testoerrorefnz(r), true);
    }
}

// Verifica in due passaggi (TOTP): attivazione (segreto, QR, codici di recupero) e
// disattivazione.
static class DueFattori
{
    /// <summary>
    /// Activation takes two server calls: the first returns the secret and its link, the second
    /// checks the user's code and returns the recovery codes. The session flag is set only after
    /// the second call succeeds.
    /// </summary>
    public static async Task attivafnz(Action<string, bool> messaggio)
    {
        var r = await Rete.chiamafnz("duefattoriprepara", null);
        if (!Rete.okfnz(r)) { messaggio(Rete.testoerrorefnz(r), true); return; }
        string segreto = (string)r["segreto"]!;
        string uri = (string)r["uri"]!;

        string? codice = chiedicodicefnz(segreto, uri);
        // Cancelling the code dialog is reported in the error colour and skips the second call.
        if (codice == null) { messaggio("Attivazione annullata.", true); return; }
        var r2 = await Rete.chiamafnz("duefattoriattiva", new JsonObject { ["codice"] = codice });
        if (!Rete.okfnz(r2)) { messaggio(Rete.testoerrorefnz(r2), true); return; }

        SessioneUtente.glototpattivo = true;
        var codici = new System.Text.StringBuilder();
        // Each recovery code goes on its own line of the text shown to the user.
        foreach (var c in r2["recupero"]!.AsArray()) codici.AppendLine((string)c!);
        mostrarecuperofnz(codici.ToString());
        messaggio("Verifica in due passaggi attivata.", false);
    }

    public static async Task disattivafnz(Action<string, bool> messaggio)
    {
        // Accepts either an app code or a recovery code; cancelling returns silently with no
        // message, and the entry is trimmed before sending.
        string? codice = Aiuto.chiedinuovotestofnz("Disattiva verifica in due passaggi", "Codice (app o di recupero):", false);
        if (codice == null) return;
        var r = await Rete.chiamafnz("duefattoridisattiva", new JsonObject { ["codice"] = codice.Trim() });
        if (!Rete.okfnz(r)) { messaggio(Rete.testoerrorefnz(r), true); return; }
        SessioneUtente.glototpattivo = false;
        messaggio("Verifica in due passaggi disattivata.", false);
    }

    // Segreto da digitare, link "otpauth" apribile nella app di autenticazione e QR
    // da scansionare. Chiede un codice a 6 cifre. Null se annullata.
    static string? chiedicodicefnz(string segreto, string uri)
    {
        using var dlg = new Form { Text = "Attiva verifica in due passaggi", ClientSize = new Size(420, 446),
            FormBorderStyle = FormBorderStyle.FixedDialog, StartPosition = FormStartPosition.CenterScreen,
            MaximizeBox = false, MinimizeBox = false };
        var istruzioni = Aiuto.etichettafnz("Inserisci questo segreto nella app di autenticazione (Google Authenticator, Aegis, ecc.), poi digita il codice a 6 cifre.", 12, 8, 396);
        istruzioni.Height = 40;
        var campo = new TextBox { Left = 12, Top = 54, Width = 396, ReadOnly = true, Text = segreto };
        var aprilink = new LinkLabel { Text = "Apri nella app di autenticazione", Left = 12, Top = 84, Width = 396 };
        aprilink.Click += (s, e) => Aiuto.apriurlfnz(uri);
        // The QR payload is built locally from the escaped username and the secret, while the link
        // opens the server-supplied uri; EscapeDataString turns a "@" in the username into "%40".
        var qrimg = QrPuro.immaginefnz("otpauth://totp/NorleLin:" + Uri.EscapeDataString(SessioneUtente.gloutente) + "?secret=" + segreto + "&issuer=NorleLin", 200);
        // When immaginefnz returns null, a label pointing to the typed secret takes the picture's
        // place.
        Control immagine = qrimg != null
            ? new PictureBox { Image = qrimg, SizeMode = PictureBoxSizeMode.Zoom, Left = 12, Top = 112, Size = qrimg.Size }
            : Aiuto.etichettafnz("QR non disponibile: usa il segreto qui sopra.", 12, 112, 396);
        // MaxLength caps the entry at six characters; the content is not checked for digits here
        // and is trimmed when returned.
        var codice = new TextBox { Left = 12, Top = 366, Width = 150, MaxLength = 6 };
        var ok = new Button { Text = "Conferma", Left = 252, Top = 406, Width = 75, DialogResult = DialogResult.OK };
        var no = new Button { Text = "Annulla", Left = 333, Top = 406, Width = 75, DialogResult = DialogResult.Cancel };
        dlg.Controls.Add(istruzioni);
        dlg.Controls.Add(campo);
        dlg.Controls.Add(aprilink);
        dlg.Controls.Add(immagine);
        dlg.Controls.Add(Aiuto.etichettafnz("Codice a 6 cifre:", 12, 342, 396));
        dlg.Controls.Add(codice);
        dlg.Controls.Add(ok);
        dlg.Controls.Add(no);
        // Enter confirms and Esc cancels; closing the window any other way also yields a result
        // other than OK, so the method returns null.
        dlg.AcceptButton = ok;
        dlg.CancelButton = no;
        Tema.applicafnz(dlg, true);
        return dlg.ShowDialog() == DialogResult.OK ? codice.Text.Trim() : null;
    }

    // Codici di recupero mostrati una sola volta.
    static void mostrarecuperofnz(string codici)
    {
        using var dlg = new Form { Text = "Codici di recupero", ClientSize = new Size(360, 260),
            FormBorderStyle = FormBorderStyle.FixedDialog, StartPosition = FormStartPosition.CenterScreen,
            MaximizeBox = false, MinimizeBox = false };
        var avviso = Aiuto.etichettafnz("Codici monouso: conservali in un posto sicuro, non verranno piu' mostrati.", 12, 8, 336);
        avviso.Height = 36;
        // Read-only and multiline so the codes can be selected and copied but not edited.
        var campo = new TextBox { Left = 12, Top = 48, Width = 336, Height = 160, Multiline = true, ReadOnly = true, Text = codici };
        var ok = new Button { Text = "Chiudi", Left = 273, Top = 220, Width = 75, DialogResult = DialogResult.OK };
        dlg.Controls.Add(avviso);
        dlg.Controls.Add(campo);
        dlg.Controls.Add(ok);
        dlg.AcceptButton = ok;
        Tema.applicafnz(dlg, true);
        // Modal, so attivafnz reports success only after this dialog has been closed.
        dlg.ShowDialog();
    }
}
