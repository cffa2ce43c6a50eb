/*
 * Runs the real tray program end to end against the fake server from Ambiente. Copies to the
 * clipboard become history entries that are sent encrypted. Sync downloads entries, removes them
 * and follows the server's extra flag, and a pending entry is resent once the server returns. A
 * lost session stops the timer. The history window opens from the tray or the shortcut, and pastes
 * into another process. Row-menu delete and extra include the full-list choice, and the tray can
 * exit. Program state lives in statics such as ContestoAppunti.glovalori and in private fields
 * read by name, so every read goes through ui.esegui or ui.aspetta on the UI thread, and server
 * lists are read under lock(amb.Server).
 */
using System.Text;
using System.Text.Json.Nodes;
using NorleLin;
using ServerFinto;

namespace NorleLin.Tests;

public class ContestoTests
{
    // Copia fatta nel processo: sotto Mono, dopo che il processo ha scritto un formato proprio negli
    // appunti, la lettura di quelli di un altro programma non riesce piu'.
    internal static void copiafnz(FiloInterfaccia ui, string testo) => ui.esegui(() => Clipboard.SetText(testo));

    /// <summary>
    /// Decrypts a server entry with the account's data key and parses the JSON envelope inside. Its
    /// tipo, dati and mime fields are what the first test checks.
    /// </summary>
    private static JsonObject bustafnz(Ambiente amb, string cifrato) =>
        (JsonObject)JsonNode.Parse(Encoding.UTF8.GetString(Cifratura.decifrafnz(amb.ChiaveDati, cifrato)))!;

    [Fact]
    public void copia_diventa_voce_in_cima_e_arriva_cifrata_al_server()
    {
        using var amb = new Ambiente();
        using var ui = amb.avviaprogrammafnz();
        copiafnz(ui, "prima copia");
        ui.aspetta(() => ContestoAppunti.glovalori.Count == 1 && ContestoAppunti.glovalori[0].Inviato, "prima voce inviata");
        // A copy of only spaces and a newline must not create an entry: the next wait still
        // expects exactly two entries.
        copiafnz(ui, "   \n ");
        copiafnz(ui, "seconda copia");
        ui.aspetta(() => ContestoAppunti.glovalori.Count == 2 && ContestoAppunti.glovalori[0].Inviato, "seconda voce inviata");
        // Copies the same text again. After the pause there must still be two entries locally and
        // two on the server, so a repeat of the newest entry adds nothing.
        copiafnz(ui, "seconda copia");
        // Nothing observable happens when a copy is ignored, so a fixed pause is the only way to
        // give the program time to, wrongly, react.
        Thread.Sleep(1000);

        var voci = ui.esegui(() => ContestoAppunti.glovalori.ToList());
        Assert.Equal(new[] { "seconda copia", "prima copia" }, voci.Select(v => v.Dati));
        VoceServer sulserver;
        // The fake server changes its lists on its own thread, so they are read under its lock.
        lock (amb.Server) sulserver = amb.Account.Voci.Single(v => v.Id == voci[0].Id);
        Assert.Equal(2, amb.Account.Voci.Count);
        var busta = bustafnz(amb, sulserver.Cifrato);
        Assert.Equal("testo", (string)busta["tipo"]!);
        Assert.Equal("seconda copia", (string)busta["dati"]!);
        // For a text entry the envelope carries an empty mime string.
        Assert.Equal("", (string)busta["mime"]!);
    }

    [Fact]
    public void contenuto_sensibile_si_salta_se_non_richiesto()
    {
        using var amb = new Ambiente();
        using var ui = amb.avviaprogrammafnz();
        Action copiasensibile = () =>
        {
            var dati = new DataObject();
            dati.SetText("password del gestore");
            // Marks the copy with the format used to exclude content from clipboard monitoring.
            // Unless sensitive saving is on, the program must skip it.
            dati.SetData("ExcludeClipboardContentFromMonitorProcessing", new MemoryStream(new byte[4]));
            Clipboard.SetDataObject(dati);
        };
        ui.esegui(copiasensibile);
        // Gives the skipped copy time to be handled before the normal copy. Afterwards only
        // "normale" is in the list.
        Thread.Sleep(1500);
        copiafnz(ui, "normale");
        ui.aspetta(() => ContestoAppunti.glovalori.Count == 1, "la copia normale");
        Assert.Equal("normale", ui.esegui(() => ContestoAppunti.glovalori[0].Dati));

        // The session flag is read live, so setting it takes effect without restarting the
        // program, and the same sensitive copy is then stored.
        SessioneUtente.glosalvasensibili = true;
        ui.esegui(copiasensibile);
        ui.aspetta(() => ContestoAppunti.glovalori.Count == 2, "la copia sensibile, se richiesta");
        Assert.Equal("password del gestore", ui.esegui(() => ContestoAppunti.glovalori[0].Dati));
    }

    /// <summary>
    /// Reads the text of the status item in the tray menu through its private field.
    /// </summary>
    private static string statofnz(FiloInterfaccia ui) =>
        ui.esegui(() => Ambiente.campofnz<ToolStripMenuItem>(ui.Contesto, "glovocestato").Text);

    private static Voce? vocefnz(string id) => ContestoAppunti.glovalori.FirstOrDefault(v => v.Id == id);

    [Fact]
    public void sincronizzazione_scarica_toglie_e_segue_l_extra_del_server()
    {
        using var amb = new Ambiente();
        using var ui = amb.avviaprogrammafnz();
        // Adds an entry only on the server. It reaches the program on the next sync and must then
        // show a status with a count of 1.
        var altro = amb.aggiungialserverfnz("testo", "da un altro computer");
        ui.aspetta(() => vocefnz(altro.Id) != null, "voce scaricata");
        Assert.Equal("da un altro computer", ui.esegui(() => vocefnz(altro.Id)!.Dati));
        ui.aspetta(() => statofnz(ui) == "Sincronizzato (1 appunti)", "stato sincronizzato");

        // Changing the flag or removing the entry on the server must be mirrored locally by later
        // syncs. The waits poll for up to 20 seconds.
        lock (amb.Server) altro.Extra = true;
        ui.aspetta(() => vocefnz(altro.Id)!.Extra, "extra messo sul server");
        lock (amb.Server) amb.Account.Voci.Remove(altro);
        ui.aspetta(() => ContestoAppunti.glovalori.Count == 0, "voce tolta sul server");
    }

    [Fact]
    public void senza_server_la_voce_riparte_dopo_e_la_sessione_scaduta_ferma_tutto()
    {
        using var amb = new Ambiente();
        using var ui = amb.avviaprogrammafnz();
        ui.aspetta(() => statofnz(ui).StartsWith("Sincronizzato"), "prima sincronizzazione");
        // With the server stopped, the copy stays local with Inviato false and the status reports
        // the server as unreachable.
        amb.Server.fermafnz();
        copiafnz(ui, "copiata senza server");
        ui.aspetta(() => statofnz(ui) == "Server non raggiungibile", "server non raggiungibile");
        var voce = ui.esegui(() => ContestoAppunti.glovalori.Single());
        Assert.False(voce.Inviato);

        // After the restart, the pending entry is sent on a following sync without a new copy.
        amb.riavviafnz();
        ui.aspetta(() => voce.Inviato, "voce inviata alla sincronizzazione seguente");
        lock (amb.Server) Assert.Contains(amb.Account.Voci, v => v.Id == voce.Id);

        // Dropping every server session invalidates the program's token. The program must show the
        // expired-session status and disable its sync timer.
        lock (amb.Server) amb.Server.Sessioni.Clear();
        ui.aspetta(() => statofnz(ui) == "Sessione scaduta", "sessione scaduta");
        Assert.False(ui.esegui(() => Ambiente.campofnz<System.Windows.Forms.Timer>(ui.Contesto, "glotimer").Enabled));
    }

    private static FormElenco? elencofnz(FiloInterfaccia ui) => Ambiente.campofnz<FormElenco?>(ui.Contesto, "gloelenco");

    private static ListBox listafnz(FormElenco f) => Ambiente.controllifnz<ListBox>(f)[0];

    /// <summary>
    /// Uses avvia, which posts without waiting, because a tray item may open a modal window or end
    /// the message loop, and a blocking send would then hang.
    /// </summary>
    internal static void vocetrayfnz(FiloInterfaccia ui, string testo) => ui.avvia(() =>
        Ambiente.campofnz<NotifyIcon>(ui.Contesto, "glonotifica").ContextMenuStrip.Items.Cast<ToolStripItem>().First(i => i.Text == testo).PerformClick());

    // Sceglie la riga, apre il suo menu (clic destro) e ne preme la voce.
    private static void menurigafnz(FiloInterfaccia ui, string id, string voce) => ui.esegui(() =>
    {
        // Finds the row by Id, because the list holds Voce objects and its order depends on extra
        // flags and age.
        var lista = listafnz(elencofnz(ui)!);
        int i = lista.Items.Cast<Voce>().ToList().FindIndex(v => v.Id == id);
        lista.SelectedIndex = i;
        var menu = lista.ContextMenuStrip;
        // Opens the menu at the row as a right-click would, so any handler that prepares the items
        // for the selected row runs before an item is picked by the start of its text.
        menu.Show(lista, lista.GetItemRectangle(i).Location);
        var scelta = menu.Items.Cast<ToolStripItem>().First(m => m.Text.StartsWith(voce));
        menu.Close();
        scelta.PerformClick();
    });

    /// <summary>
    /// Builds a 20 by 10 PNG as base64. The width of 20 is what the preview check looks for.
    /// </summary>
    private static string immaginefnz()
    {
        using var bmp = new Bitmap(20, 10);
        using var ms = new MemoryStream();
        bmp.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
        return Convert.ToBase64String(ms.ToArray());
    }

    [Fact]
    public void storico_dal_vassoio_e_dalla_scorciatoia_con_fissati_in_cima_e_anteprima()
    {
        using var amb = new Ambiente();
        using var ui = amb.avviaprogrammafnz();
        // Expected order: extra entries first, then newest first. The pinned entry leads, then the
        // image (added after "due"), then "due" and "uno".
        var fissato = amb.aggiungialserverfnz("testo", "fissato", extra: true);
        copiafnz(ui, "uno");
        ui.aspetta(() => ContestoAppunti.glovalori.Any(v => v.Dati == "uno"), "uno");
        copiafnz(ui, "due");
        ui.aspetta(() => ContestoAppunti.glovalori.Any(v => v.Dati == "due"), "due");
        var immagine = amb.aggiungialserverfnz("immagine", immaginefnz(), "image/png");
        ui.aspetta(() => ContestoAppunti.glovalori.Count == 4, "quattro voci");
        // Puts the pointer at a known place. The last step moves it far away to make the window
        // hide on its own.
        ui.esegui(() => Cursor.Position = new Point(200, 200));

        vocetrayfnz(ui, "Mostra storico (Ctrl+Alt+V)");
        ui.aspetta(() => elencofnz(ui)?.Visible == true, "storico aperto dal vassoio");
        // Image rows are compared by Id because their Dati is the base64 picture.
        var righe = ui.esegui(() => listafnz(elencofnz(ui)!).Items.Cast<Voce>().Select(v => v.Tipo == "immagine" ? v.Id : v.Dati).ToList());
        Assert.Equal(new[] { "fissato", immagine.Id, "due", "uno" }, righe);
        // Il "?" della testata resta a 12 px dal bordo destro, anche dopo che la testata si e' allargata.
        var aiuto = ui.esegui(() => Ambiente.bottonefnz(elencofnz(ui)!, "?"));
        // The help button must stay 12 px from the right edge of its parent after the header has
        // grown.
        Assert.Equal(12, ui.esegui(() => aiuto.Parent!.ClientSize.Width - aiuto.Right));
        // Previews are filled in later, so the test waits until the image's cached preview exists
        // and is 20 px wide.
        ui.aspetta(() => Ambiente.campofnz<Dictionary<string, Image>>(elencofnz(ui)!, "gloanteprime").TryGetValue(immagine.Id, out var a) && a?.Width == 20, "anteprima");

        // xdotool sends the global shortcut to the display. Each press toggles the window: first
        // hidden, then shown again.
        AscoltatoreTests.comandofnz("xdotool", "key ctrl+alt+v");
        ui.aspetta(() => !elencofnz(ui)!.Visible, "nascosto dalla scorciatoia");
        AscoltatoreTests.comandofnz("xdotool", "key ctrl+alt+v");
        ui.aspetta(() => elencofnz(ui)!.Visible, "riaperto dalla scorciatoia");

        ui.esegui(() => Cursor.Position = new Point(1200, 850));
        // The limit is raised to 15 seconds because the window hides only after the pointer has
        // stayed outside for 8 seconds.
        ui.aspetta(() => !elencofnz(ui)!.Visible, "nascosto dopo 8 secondi fuori", 15);
    }

    // La finestra dove si incolla e' di un altro programma, come nell'uso vero: sotto Mono un clic
    // sullo storico sposta il fuoco interno del processo, quello degli altri programmi no.
    private const string globersaglio = @"using System.Windows.Forms; using System.Drawing;
var f = new Form { StartPosition = FormStartPosition.Manual, Location = new Point(0, 0), Size = new Size(900, 700), Text = ""bersaglio"" };
var t = new TextBox { Dock = DockStyle.Fill, Multiline = true };
t.TextChanged += (s, e) => System.Console.WriteLine(""testo="" + t.Text);
f.Shown += (s, e) => { t.Focus(); System.Console.WriteLine(""pronto""); };
f.Controls.Add(t);
Application.Run(f);";

    [Fact]
    public void clic_sulla_riga_incolla_nella_finestra_sotto_il_puntatore_senza_nuova_voce()
    {
        using var amb = new Ambiente();
        using var ui = amb.avviaprogrammafnz();
        copiafnz(ui, "da incollare");
        ui.aspetta(() => ContestoAppunti.glovalori.Count == 1 && ContestoAppunti.glovalori[0].Inviato, "voce");
        copiafnz(ui, "ultima copia");
        ui.aspetta(() => ContestoAppunti.glovalori.Count == 2 && ContestoAppunti.glovalori[0].Inviato, "seconda voce");

        // The target is a separate csharp script. It prints "pronto" once its text box has focus
        // and "testo=" plus the content on every change, and that output is queued line by line.
        string script = Path.Combine(Path.GetTempPath(), "bersaglio-" + Guid.NewGuid().ToString("N") + ".cs");
        File.WriteAllText(script, globersaglio);
        var info = new System.Diagnostics.ProcessStartInfo("csharp", "-r:System.Windows.Forms.dll -r:System.Drawing.dll " + script)
            { UseShellExecute = false, RedirectStandardOutput = true };
        using var bersaglio = System.Diagnostics.Process.Start(info)!;
        var righe = new System.Collections.Concurrent.BlockingCollection<string>();
        bersaglio.OutputDataReceived += (s, e) => { if (e.Data != null) righe.Add(e.Data); };
        bersaglio.BeginOutputReadLine();
        try
        {
            // Waits up to 30 seconds for the target to be ready before any keys are sent.
            Assert.True(righe.TryTake(out var pronto, 30000) && pronto == "pronto");
            // The target window covers 0,0 to 900,700, so a pointer at 100,100 is over it when the
            // history opens.
            ui.esegui(() => Cursor.Position = new Point(100, 100));
            AscoltatoreTests.comandofnz("xdotool", "key ctrl+alt+v");
            ui.aspetta(() => elencofnz(ui)?.Visible == true, "storico aperto");
            Point riga = ui.esegui(() =>
            {
                var lista = listafnz(elencofnz(ui)!);
                // Row 1 is the older entry "da incollare", because the list shows the newest
                // first.
                var r = lista.GetItemRectangle(1);
                return lista.PointToScreen(new Point(r.X + r.Width / 2, r.Y + r.Height / 2));
            });
            AscoltatoreTests.comandofnz("xdotool", $"mousemove {riga.X} {riga.Y} click 1");
            // The first change seen in the target must be the pasted text, and the history must
            // have closed.
            Assert.True(righe.TryTake(out var incollato, 20000));
            Assert.Equal("testo=da incollare", incollato);
            Assert.False(ui.esegui(() => elencofnz(ui)!.Visible));
            Thread.Sleep(1000);
            // Pasting must neither add an entry nor reorder the list, so the order stays newest
            // first.
            Assert.Equal(new[] { "ultima copia", "da incollare" }, ui.esegui(() => ContestoAppunti.glovalori.Select(v => v.Dati).ToList()));
        }
        finally
        {
            // Killed in finally so the target window never outlives the test, even when an assert
            // fails.
            bersaglio.Kill();
            File.Delete(script);
        }
    }

    [Fact]
    public void elimina_e_extra_dal_menu_della_riga()
    {
        using var amb = new Ambiente();
        using var ui = amb.avviaprogrammafnz();
        // Adds one extra fewer than the server limit, then two normal entries. The wait for 11
        // entries means the limit is 10, as (10 - 1) + 2 = 11.
        for (int i = 0; i < ServerFinto.ServerApi.glolimiteextra - 1; i++) amb.aggiungialserverfnz("testo", "fisso " + i, extra: true);
        var vecchia = amb.aggiungialserverfnz("testo", "vecchia");
        var da_eliminare = amb.aggiungialserverfnz("testo", "da eliminare");
        ui.aspetta(() => ContestoAppunti.glovalori.Count == 11, "voci dal server");
        ui.esegui(() => Cursor.Position = new Point(200, 200));
        vocetrayfnz(ui, "Mostra storico (Ctrl+Alt+V)");
        ui.aspetta(() => elencofnz(ui)?.Visible == true, "storico aperto");

        // Deleting from the row menu removes the entry locally and from the list at once (11 to
        // 10), and then on the server.
        menurigafnz(ui, da_eliminare.Id, "Elimina");
        ui.aspetta(() => vocefnz(da_eliminare.Id) == null && listafnz(elencofnz(ui)!).Items.Count == 10, "eliminata qui");
        ui.aspetta(() => { lock (amb.Server) return !amb.Account.Voci.Contains(da_eliminare); }, "eliminata sul server");

        // Decima extra: va in cima con il segno extra, anche sul server; poi si toglie.
        menurigafnz(ui, vecchia.Id, "Rendi extra");
        // Both the local entry and the server's object must carry the flag, so the change has been
        // sent.
        ui.aspetta(() => vocefnz(vecchia.Id)!.Extra && vecchia.Extra, "resa extra");
        Assert.Equal(vecchia.Id, ui.esegui(() => ContestoAppunti.glovalori[0].Id));
        // anteprimafnz is expected to prefix an extra entry's preview with "[extra] ".
        Assert.StartsWith("[extra] ", FormElenco.anteprimafnz(ui.esegui(() => vocefnz(vecchia.Id)!)));
        menurigafnz(ui, vecchia.Id, "Togli extra");
        ui.aspetta(() => !vocefnz(vecchia.Id)!.Extra && !vecchia.Extra, "tolta extra");
        menurigafnz(ui, vecchia.Id, "Rendi extra");
        ui.aspetta(() => vocefnz(vecchia.Id)!.Extra, "di nuovo extra");

        // Lista piena: si apre la scelta; Annulla non cambia niente, Togli sostituisce.
        copiafnz(ui, "nuova");
        ui.aspetta(() => ContestoAppunti.glovalori.Any(v => v.Dati == "nuova" && v.Inviato), "nuova voce");
        var nuova = ui.esegui(() => ContestoAppunti.glovalori.First(v => v.Dati == "nuova"));
        // With 10 extras the list is full, so making one more extra opens the choice window
        // instead of changing the flag.
        menurigafnz(ui, nuova.Id, "Rendi extra");
        var scelta = ui.aspettafinestra("Lista extra piena");
        ui.esegui(() => Ambiente.bottonefnz(scelta, "Annulla").PerformClick());
        // Cancel produces no event to wait on, so a short pause precedes the check that nothing
        // changed.
        Thread.Sleep(500);
        Assert.False(nuova.Extra);
        Assert.Equal(10, ui.esegui(() => ContestoAppunti.glovalori.Count(v => v.Extra)));

        menurigafnz(ui, nuova.Id, "Rendi extra");
        scelta = ui.aspettafinestra("Lista extra piena");
        var tolta = ui.esegui(() =>
        {
            var lista = Ambiente.controllifnz<ListBox>(scelta)[0];
            // Picks the third extra in the choice window. "Togli" removes that entry entirely,
            // locally and on the server, and gives its place to the new one.
            lista.SelectedIndex = 2;
            var v = (Voce)lista.SelectedItem!;
            Ambiente.bottonefnz(scelta, "Togli").PerformClick();
            return v;
        });
        ui.aspetta(() => nuova.Extra && vocefnz(tolta.Id) == null, "sostituita qui");
        lock (amb.Server)
        {
            Assert.DoesNotContain(amb.Account.Voci, v => v.Id == tolta.Id);
            Assert.True(amb.Account.Voci.Single(v => v.Id == nuova.Id).Extra);
        }
    }

    [Fact]
    public void vassoio_apre_le_impostazioni_ed_esci_chiude_il_programma()
    {
        using var amb = new Ambiente();
        using var ui = amb.avviaprogrammafnz();
        vocetrayfnz(ui, "Impostazioni");
        // The settings title includes the version, and it is matched exactly.
        var impostazioni = ui.aspettafinestra("Impostazioni - NorleLin 1.0.0");
        ui.esegui(() => impostazioni.Close());
        ui.aspetta(() => impostazioni.IsDisposed, "impostazioni chiuse");

        var icona = ui.esegui(() => Ambiente.campofnz<NotifyIcon>(ui.Contesto, "glonotifica"));
        var timer = ui.esegui(() => Ambiente.campofnz<System.Windows.Forms.Timer>(ui.Contesto, "glotimer"));
        vocetrayfnz(ui, "Esci");
        // "Esci" must end the message loop within 10 seconds, hide the tray icon and stop the sync
        // timer.
        Assert.True(SpinWait.SpinUntil(() => ui.Finito, 10000));
        Assert.False(icona.Visible);
        Assert.False(timer.Enabled);
        int prima = ContestoAppunti.glovalori.Count;
        // A fresh UI context with no program copies after exit. The count must stay the same, so
        // clipboard monitoring stopped with the program.
        using var altro = new FiloInterfaccia();
        copiafnz(altro, "dopo l'uscita");
        Thread.Sleep(1000);
        Assert.Equal(prima, ContestoAppunti.glovalori.Count);

        // "NorleLin - " plus 80 characters is 91 long. tooltipfnz cuts it to 63 characters ending
        // in "...", and leaves a short text unchanged.
        string lungo = Tray.tooltipfnz("NorleLin - " + new string('x', 80));
        Assert.Equal(63, lungo.Length);
        Assert.EndsWith("...", lungo);
        Assert.Equal("NorleLin - breve", Tray.tooltipfnz("NorleLin - breve"));
    }
}
