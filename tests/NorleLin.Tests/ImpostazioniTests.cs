/*
 * Drives the settings window and its dialogs against the fake server. The tests cover saving the
 * limit and the sensitive flag, the autostart Run value, password-change checks followed by login
 * with the new password, and two-step verification. They also cover the trusted-device list,
 * account deletion and the one-section-at-a-time manual. Modal windows are opened and clicked
 * through ui.avvia because ShowDialog blocks the posting call. The tests then find each window by
 * title and wait on label texts.
 */
using Microsoft.Win32;
using NorleLin;
using ServerFinto;

namespace NorleLin.Tests;

public class ImpostazioniTests
{
    private const string glotitolo = "Impostazioni - NorleLin 1.0.0";

    // Accesso dalla maschera, poi la finestra delle impostazioni aperta come dal vassoio.
    private static Form aprifnz(FiloInterfaccia ui)
    {
        // ShowDialog blocks until the window closes, so it is posted with avvia. The using block
        // disposes the form once it closes.
        ui.avvia(() => { using (var f = new FormImpostazioni()) f.ShowDialog(); });
        return ui.aspettafinestra(glotitolo);
    }

    /// <summary>
    /// Clicks are posted because many buttons open a modal dialog, and a blocking send would never
    /// return.
    /// </summary>
    private static void clicfnz(FiloInterfaccia ui, Form f, string bottone) => ui.avvia(() => Ambiente.bottonefnz(f, bottone).PerformClick());

    private static void aspettatestofnz(FiloInterfaccia ui, Form f, string testo) =>
        ui.aspetta(() => Ambiente.controllifnz<Label>(f).Any(l => l.Text == testo), "messaggio " + testo);

    // Risponde a una finestra modale come l'utente: riempie la casella (se data) e preme il bottone.
    private static void rispondifnz(FiloInterfaccia ui, string titolo, string bottone, string? testo = null)
    {
        var d = ui.aspettafinestra(titolo);
        ui.esegui(() =>
        {
            // The last text box that is not read-only is taken as the answer field.
            if (testo != null) Ambiente.controllifnz<TextBox>(d).Last(t => !t.ReadOnly).Text = testo;
            Ambiente.bottonefnz(d, bottone).PerformClick();
        });
        // A dialog counts as answered when it is either disposed or hidden.
        ui.aspetta(() => d.IsDisposed || !d.Visible, "chiusa " + titolo);
    }

    private static void chiudifnz(FiloInterfaccia ui, Form f)
    {
        ui.esegui(() => f.Close());
        ui.aspetta(() => f.IsDisposed, "chiusa");
    }

    [Fact]
    public void salva_impostazioni_e_avvio_all_accesso()
    {
        using var amb = new Ambiente();
        using var ui = new FiloInterfaccia();
        amb.accedifnz(ui);
        var f = aprifnz(ui);
        ui.esegui(() =>
        {
            // From the asserts below: the first spinner is the entry limit, the first check box is
            // sensitive saving and the second is autostart.
            Ambiente.controllifnz<NumericUpDown>(f)[0].Value = 5;
            Ambiente.controllifnz<CheckBox>(f)[0].Checked = true;
            Ambiente.controllifnz<CheckBox>(f)[1].Checked = true;
        });
        clicfnz(ui, f, "Salva impostazioni");
        aspettatestofnz(ui, f, "Impostazioni salvate.");
        Assert.Equal(5, amb.Account.MaxValori);
        Assert.Equal(1, amb.Account.SalvaSensibili);
        Assert.Equal(5, SessioneUtente.glomaxvalori);
        Assert.True(SessioneUtente.glosalvasensibili);

        // Saving writes the quoted path of the running executable under the NorleLin value of the
        // user's Run key.
        using (var run = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
            Assert.Equal("\"" + System.Diagnostics.Process.GetCurrentProcess().MainModule!.FileName + "\"", run!.GetValue("NorleLin"));
        chiudifnz(ui, f);
        f = aprifnz(ui);
        Assert.True(ui.esegui(() => Ambiente.controllifnz<CheckBox>(f)[1].Checked));
        // Unchecking autostart removes the Run value at once, without pressing save, and the box
        // stays unchecked when reopened.
        ui.esegui(() => Ambiente.controllifnz<CheckBox>(f)[1].Checked = false);
        using (var run = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
            Assert.Null(run!.GetValue("NorleLin"));
        chiudifnz(ui, f);
        f = aprifnz(ui);
        Assert.False(ui.esegui(() => Ambiente.controllifnz<CheckBox>(f)[1].Checked));
        chiudifnz(ui, f);
    }

    [Fact]
    public void cambio_password_controlla_le_caselle_e_poi_vale_la_nuova()
    {
        using var amb = new Ambiente();
        using var ui = new FiloInterfaccia();
        amb.accedifnz(ui);
        string authprima = amb.Account.Auth;
        var f = aprifnz(ui);
        Action<string, string, string> riempi = (vecchia, nuova, conferma) => ui.esegui(() =>
        {
            // The password boxes are taken in order: current, new, confirmation.
            var c = Ambiente.controllifnz<TextBox>(f).Where(t => t.UseSystemPasswordChar).ToList();
            c[0].Text = vecchia; c[1].Text = nuova; c[2].Text = conferma;
        });
        // "corta" has 5 characters, below the minimum of 10 that the message names.
        riempi(Ambiente.glopassword, "corta", "corta");
        clicfnz(ui, f, "Cambia password");
        aspettatestofnz(ui, f, "La nuova password deve avere almeno 10 caratteri.");
        riempi(Ambiente.glopassword, "nuova-password-1", "nuova-password-2");
        clicfnz(ui, f, "Cambia password");
        aspettatestofnz(ui, f, "Le due password non coincidono.");
        // Neither rejected attempt may change the auth value on the server.
        Assert.Equal(authprima, amb.Account.Auth);

        riempi(Ambiente.glopassword, "nuova-password-1", "nuova-password-1");
        clicfnz(ui, f, "Cambia password");
        aspettatestofnz(ui, f, "Password cambiata.");
        chiudifnz(ui, f);

        DialogResult? esito = null;
        // Opens the login form. The callback receives its DialogResult when it closes.
        var accesso = Ambiente.apriaccessofnz(ui, r => esito = r);
        Ambiente.compilaeaccedifnz(ui, accesso, amb.Indirizzo, amb.Utente, Ambiente.glopassword);
        aspettatestofnz(ui, accesso, "Utente o password errati.");
        // Clears the session data key so the last assert proves that the login set it again.
        SessioneUtente.glochiavedati = null!;
        Ambiente.compilaeaccedifnz(ui, accesso, amb.Indirizzo, amb.Utente, "nuova-password-1");
        ui.aspetta(() => esito != null, "accesso con la nuova password");
        Assert.Equal(DialogResult.OK, esito);
        // After the password change the login yields the same data key, so existing entries stay
        // readable.
        Assert.Equal(amb.ChiaveDati, SessioneUtente.glochiavedati);
    }

    [Fact]
    public void verifica_in_due_passaggi_si_attiva_con_il_qr_e_si_disattiva_con_un_codice_di_recupero()
    {
        using var amb = new Ambiente();
        using var ui = new FiloInterfaccia();
        amb.accedifnz(ui);
        var f = aprifnz(ui);

        clicfnz(ui, f, "Attiva");
        rispondifnz(ui, "Attiva verifica in due passaggi", "Annulla");
        aspettatestofnz(ui, f, "Attivazione annullata.");
        // Cancelling leaves no active TOTP secret on the account.
        Assert.Equal("", amb.Account.SegretoTotp);

        clicfnz(ui, f, "Attiva");
        var d = ui.aspettafinestra("Attiva verifica in due passaggi");
        string segreto = ui.esegui(() => Ambiente.controllifnz<TextBox>(d).First(t => t.ReadOnly).Text);
        // The read-only box shows the secret the server holds as pending.
        Assert.Equal(amb.Account.SegretoInAttesa, segreto);
        Assert.True(ui.esegui(() => Ambiente.controllifnz<LinkLabel>(d).Any(l => l.Text == "Apri nella app di autenticazione")));
        string png = Path.Combine(Path.GetTempPath(), "qr-" + Guid.NewGuid().ToString("N") + ".png");
        // Il QR come lo mostra la finestra, alla grandezza del suo riquadro.
        ui.esegui(() =>
        {
            var riquadro = Ambiente.controllifnz<PictureBox>(d)[0];
            using var mostrato = new Bitmap(riquadro.Width, riquadro.Height);
            riquadro.DrawToBitmap(mostrato, new Rectangle(0, 0, riquadro.Width, riquadro.Height));
            mostrato.Save(png, System.Drawing.Imaging.ImageFormat.Png);
        });
        // zbarimg decodes the QR from the rendered picture. With --raw -q it prints only the
        // encoded text.
        var zbar = new System.Diagnostics.ProcessStartInfo("zbarimg", "--raw -q " + png) { UseShellExecute = false, RedirectStandardOutput = true };
        using (var p = System.Diagnostics.Process.Start(zbar)!)
        {
            string letto = p.StandardOutput.ReadToEnd().Trim();
            p.WaitForExit();
            Assert.Equal("otpauth://totp/NorleLin:" + amb.Utente + "?secret=" + segreto + "&issuer=NorleLin", letto);
        }
        File.Delete(png);

        // Computes the current code from the secret with the server's helper, using the 30-second
        // step (Unix seconds / 30).
        string codice = ServerApi.totpfnz(segreto, DateTimeOffset.UtcNow.ToUnixTimeSeconds() / 30);
        ui.esegui(() => Ambiente.controllifnz<TextBox>(d).First(t => !t.ReadOnly).Text = codice);
        ui.esegui(() => Ambiente.bottonefnz(d, "Conferma").PerformClick());
        var recupero = ui.aspettafinestra("Codici di recupero");
        var codici = ui.esegui(() => Ambiente.controllifnz<TextBox>(recupero)[0].Lines.Where(l => l != "").ToList());
        Assert.Equal(amb.Account.Recupero, codici);
        // The recovery dialog lists 8 codes, matching the account's list.
        Assert.Equal(8, codici.Count);
        ui.esegui(() => Ambiente.bottonefnz(recupero, "Chiudi").PerformClick());
        aspettatestofnz(ui, f, "Verifica in due passaggi: attiva.");
        Assert.True(ui.esegui(() => Ambiente.bottonefnz(f, "Disattiva").Visible && !Ambiente.bottonefnz(f, "Attiva").Visible));

        clicfnz(ui, f, "Disattiva");
        // The recovery code is entered with spaces around it and must still be accepted.
        rispondifnz(ui, "Disattiva verifica in due passaggi", "OK", " " + codici[3] + " ");
        aspettatestofnz(ui, f, "Verifica in due passaggi: non attiva.");
        Assert.Equal("", amb.Account.SegretoTotp);
        Assert.False(SessioneUtente.glototpattivo);
        chiudifnz(ui, f);
    }

    [Fact]
    public void dispositivi_fidati_elenco_ed_eliminazione()
    {
        using var amb = new Ambiente();
        // A last use of 0 is shown as "mai". Other values are shown as local time in the short "g"
        // format.
        amb.Account.Dispositivi.Add(new Dispositivo { Id = "uno", Etichetta = "Windows - UFFICIO", UltimoUso = 0, Token = "t1" });
        amb.Account.Dispositivi.Add(new Dispositivo { Id = "due", Etichetta = "Windows - CASA", UltimoUso = 1700000000, Token = "t2" });
        amb.Account.Dispositivi.Add(new Dispositivo { Id = "tre", Etichetta = "Windows - PORTATILE", UltimoUso = 1700000000, Token = "t3" });
        using var ui = new FiloInterfaccia();
        amb.accedifnz(ui);
        var f = aprifnz(ui);
        clicfnz(ui, f, "Dispositivi fidati...");
        var fidati = ui.aspettafinestra("Dispositivi fidati");
        var lista = ui.esegui(() => Ambiente.controllifnz<ListBox>(fidati)[0]);
        ui.aspetta(() => lista.Items.Count == 3, "elenco dei dispositivi");
        var righe = ui.esegui(() => lista.Items.Cast<string[]>().ToList());
        Assert.Equal(new[] { "Windows - UFFICIO", "Ultimo uso: mai" }, righe[0]);
        Assert.Equal("Ultimo uso: " + DateTimeOffset.FromUnixTimeSeconds(1700000000).LocalDateTime.ToString("g"), righe[1][1]);

        clicfnz(ui, fidati, "Elimina selezionato");
        aspettatestofnz(ui, fidati, "Seleziona un dispositivo.");
        // Selecting index 1 deletes "due", which leaves "uno" and "tre" on the server.
        ui.esegui(() => lista.SelectedIndex = 1);
        clicfnz(ui, fidati, "Elimina selezionato");
        ui.aspetta(() => lista.Items.Count == 2, "eliminato il selezionato");
        Assert.Equal(new[] { "uno", "tre" }, amb.Account.Dispositivi.Select(d => d.Id));

        clicfnz(ui, fidati, "Elimina tutti");
        // "Elimina tutti" first asks for confirmation in a window titled NorleLin.
        rispondifnz(ui, "NorleLin", "Si'");
        ui.aspetta(() => lista.Items.Count == 0, "eliminati tutti");
        Assert.Empty(amb.Account.Dispositivi);
        chiudifnz(ui, fidati);
        clicfnz(ui, f, "Dispositivi fidati...");
        fidati = ui.aspettafinestra("Dispositivi fidati");
        aspettatestofnz(ui, fidati, "Nessun dispositivo fidato.");
        chiudifnz(ui, fidati);
        chiudifnz(ui, f);
    }

    [Fact]
    public void elimina_account_con_password_sbagliata_e_poi_giusta_chiude_il_programma()
    {
        using var amb = new Ambiente();
        using var ui = amb.avviaprogrammafnz();
        ContestoTests.vocetrayfnz(ui, "Impostazioni");
        var f = ui.aspettafinestra(glotitolo);

        clicfnz(ui, f, "Elimina il mio account...");
        // Deletion asks first for confirmation, then for the password. A wrong password keeps the
        // account.
        rispondifnz(ui, "NorleLin", "Si'");
        rispondifnz(ui, "Conferma eliminazione account", "OK", "password-sbagliata");
        aspettatestofnz(ui, f, "Password errata.");
        Assert.True(amb.Server.Account.ContainsKey(amb.Utente));

        clicfnz(ui, f, "Elimina il mio account...");
        rispondifnz(ui, "NorleLin", "Si'");
        rispondifnz(ui, "Conferma eliminazione account", "OK", Ambiente.glopassword);
        // With the right password a final message appears, and after OK the program ends its
        // message loop.
        rispondifnz(ui, "NorleLin", "OK");
        Assert.True(SpinWait.SpinUntil(() => ui.Finito, 10000));
        Assert.False(amb.Server.Account.ContainsKey(amb.Utente));
    }

    [Fact]
    public void manuale_apre_un_argomento_alla_volta()
    {
        // A bare UI context without login is enough, since FormFidati is opened directly to reach
        // its help button.
        using var ui = new FiloInterfaccia();
        ui.avvia(() => { using (var f = new FormFidati()) f.ShowDialog(); });
        var fidati = ui.aspettafinestra("Dispositivi fidati");
        clicfnz(ui, fidati, "?");
        var manuale = ui.aspettafinestra("Manuale");
        var bottoni = ui.esegui(() => Ambiente.controllifnz<Button>(manuale));
        var testi = ui.esegui(() => Ambiente.controllifnz<Label>(manuale));
        // The manual has one button per section, labelled "[+]  " and the section title.
        Assert.Equal(Cornice.glosezionimanuale.Select(s => "[+]  " + s[0]), bottoni.Select(b => b.Text));
        // Returns the indices of the sections whose text is visible.
        Func<int[]> aperti = () => ui.esegui(() => testi.Select((t, i) => t.Visible ? i : -1).Where(i => i >= 0).ToArray());

        ui.esegui(() => bottoni[2].PerformClick());
        Assert.Equal(new[] { 2 }, aperti());
        Assert.Equal(Cornice.glosezionimanuale[2][1], testi[2].Text);
        // Opening section 4 closes section 2. A second click on the open section closes it, so at
        // most one is open.
        ui.esegui(() => bottoni[4].PerformClick());
        Assert.Equal(new[] { 4 }, aperti());
        Assert.Equal("[-]  " + Cornice.glosezionimanuale[4][0], ui.esegui(() => bottoni[4].Text));
        ui.esegui(() => bottoni[4].PerformClick());
        Assert.Empty(aperti());
        chiudifnz(ui, manuale);
        chiudifnz(ui, fidati);
    }
}
