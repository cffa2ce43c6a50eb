/*
 * Keeps a tray-resident clipboard history that is shared between computers. The ContestoAppunti
 * constructor wires the pieces together: a hidden listener window, the tray icon, the direct
 * channel and a periodic timer. Each clipboard change is read, de-duplicated by hash, put in the
 * shared static list glovalori, then encrypted and sent first to the direct channel and then to
 * the server. The timer drives sincronizzafnz, which resends unsent entries, aligns pinned flags
 * with the server, downloads missing entries and drops entries the server no longer lists. Every
 * list change raises Cambiati for the list window, and Tastiera pastes a chosen entry by sending
 * Ctrl+V.
 */
using System.Runtime.InteropServices;
using System.Drawing;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Net.Http.Headers;

namespace NorleLin;

/// <summary>
/// Owns the tray icon, the clipboard listener, the direct channel and the sync timer for the life
/// of the message loop. All list changes happen on the UI thread: direct-channel events are posted
/// back to it.
/// </summary>
internal class ContestoAppunti : ApplicationContext
{
    private NotifyIcon glonotifica = null!;
    private ToolStripMenuItem glovocestato = null!;
    /// <summary>
    /// Set once by ExitThreadCore, so status updates that arrive after the icon is disposed are
    /// ignored.
    /// </summary>
    private bool glochiuso;

    private AscoltatoreAppunti gloascoltatore = null!;
    private System.Windows.Forms.Timer glotimer = null!;
    private FormElenco? gloelenco;
    private Diretto glodiretto = null!;
    /// <summary>
    /// Guards against overlapping syncs, because the timer keeps ticking while an awaited sync is
    /// still running.
    /// </summary>
    private bool glosincronizzando;
    /// <summary>
    /// Holds the pinned (Extra) entries first, then the others, each group newest first. ordinafnz
    /// and sincronizzafnz replace it with a new list, so a reference kept elsewhere goes stale.
    /// </summary>
    public static List<Voce> glovalori = new List<Voce>();
    public event Action? Cambiati;

    /// <summary>
    /// Counted in string characters; longer text is dropped without a warning.
    /// </summary>
    private int glolimitetesto = 500000;
    /// <summary>
    /// Compared with the byte length of the PNG encoding, not of the original image.
    /// </summary>
    private int glolimiteimmagine = 3000000;
    /// <summary>
    /// Read only when the timer is created, so changing it later has no effect.
    /// </summary>
    private int gloperiodosecondi = 5;
    /// <summary>
    /// Hex SHA-256 of Tipo+Dati for the last entry handled, so a repeated notification for the same
    /// content is skipped.
    /// </summary>
    private string gloultimocontenuto = "";
    /// <summary>
    /// UTC instant until which clipboard notifications are ignored; incollafnz moves it 1.5 s ahead
    /// so its own write is not recorded as a new copy.
    /// </summary>
    private DateTime gloignorafino = DateTime.MinValue;

    public ContestoAppunti()
    {
        // Captured so that Diretto events raised on other threads can be posted back to this
        // thread. The ! means a missing context is not handled.
        var contesto = SynchronizationContext.Current!;

        // icona e menu della barra in basso
        glonotifica = new NotifyIcon();
        glonotifica.Icon = Cornice.iconafnz() ?? SystemIcons.Application;
        glonotifica.Text = "NorleLin";
        // The menu actions are show list, modal settings and exit. The out parameter returns the
        // status item that aggiornastatofnz writes to.
        glonotifica.ContextMenuStrip = (ContextMenuStrip)Tray.menufnz(
            mostraelencofnz,
            () => { using (var f = new FormImpostazioni()) f.ShowDialog(); },
            chiudifnz,
            out glovocestato);
        glonotifica.MouseClick += (s, e) => { if (e.Button == MouseButtons.Left) mostraelencofnz(); };
        glonotifica.Visible = true;

        // appunti e scorciatoia
        gloascoltatore = new AscoltatoreAppunti();
        // Fire-and-forget: the task is not awaited, so the handler returns while the read and the
        // send continue.
        gloascoltatore.Cambiato += () => appunticambiatifnz();
        gloascoltatore.TastoRapido += () => mostraelencofnz();
        // Registration fails when another program already holds the combination. The combination
        // is written to the shared file only when registration succeeds.
        if (!gloascoltatore.registratastofnz())
        {
            avvisofnz("Scorciatoia Ctrl+Alt+V non disponibile: usa il menu dell'icona.");
        }
        else
        {
            ComboHotkey.comunicacombohotkeyfnz("NorleLin", "Ctrl+Alt+V");
        }

        // copia diretta, in tempo reale, solo a chi e' online
        glodiretto = new Diretto();
        // ricevutodirettofnz changes glovalori and raises Cambiati, so it must run on the UI
        // thread rather than on the thread the channel raises the event on.
        glodiretto.Ricevuto += (id, cifrato, creato) =>
            contesto.Post(_ => ricevutodirettofnz(id, cifrato, creato), null);
        glodiretto.avviafnz();

        // sincronizzazione a intervallo per compensare la rete
        glotimer = new System.Windows.Forms.Timer();
        glotimer.Interval = gloperiodosecondi * 1000;
        glotimer.Tick += async (s, e) => await sincronizzafnz();
        glotimer.Start();

        // Runs a first sync straight away instead of waiting one full period.
        _ = sincronizzafnz();
    }

    private void aggiornastatofnz(string testo, Color colore)
    {
        if (glochiuso)
        {
            return;
        }
        glovocestato.Text = testo;
        glovocestato.ForeColor = colore;
        glonotifica.Text = Tray.tooltipfnz("NorleLin - " + testo);
    }

    private void avvisofnz(string testo)
    {
        glonotifica.ShowBalloonTip(3000, "NorleLin", testo, ToolTipIcon.Info);
    }

    /// <summary>
    /// Returns true when the data object carries either opt-out format. Any exception while probing
    /// counts as not sensitive.
    /// </summary>
    private bool sensibilefnz(IDataObject dati)
    {
        try
        {
            // segnalazioni che le app possono inviare per dire "non salvare gli appunti"
            if (dati.GetDataPresent("ExcludeClipboardContentFromMonitorProcessing"))
            {
                return true;
            }
            if (dati.GetDataPresent("CanIncludeInClipboardHistory")
                && dati.GetData("CanIncludeInClipboardHistory") is MemoryStream m
                && m.Length >= 4)
            {
                // Reads the first four bytes as an Int32 in machine byte order. Position is reset
                // because the stream may not be at its start.
                byte[] b = new byte[4];
                m.Position = 0;
                m.Read(b, 0, 4);
                // 0 vuol dire "non metterli nella cronologia"
                if (BitConverter.ToInt32(b, 0) == 0)
                {
                    return true;
                }
            }
        }
        catch (Exception)
        {
        }
        return false;
    }

    /// <summary>
    /// Returns null when there is no data object, when the data is sensitive and saving it is off,
    /// for blank or over-long text, for an oversized image, or for other formats. Text wins when
    /// text and image are both present. Clipboard exceptions propagate to appunticambiatifnz, which
    /// retries.
    /// </summary>
    private Voce? leggiappuntifnz()
    {
        var dati = Clipboard.GetDataObject();
        if (dati == null)
        {
            return null;
        }
        // gli appunti da gestori di password & co. non si inviano al server
        if (!SessioneUtente.glosalvasensibili && sensibilefnz(dati))
        {
            return null;
        }

        if (Clipboard.ContainsText())
        {
            string t = Clipboard.GetText();
            if (string.IsNullOrWhiteSpace(t) || t.Length > glolimitetesto)
            {
                return null;
            }
            return new Voce
            {
                Tipo = "testo",
                Dati = t
            };
        }

        if (Clipboard.ContainsImage())
        {
            // The ! suppresses the nullable warning only; the null check below still handles a
            // missing image.
            using (Image img = Clipboard.GetImage()!)
            {
                if (img == null)
                {
                    return null;
                }
                using (MemoryStream ms = new MemoryStream())
                {
                    // Any source format is re-encoded as PNG. For example, a result of 3,000,001
                    // bytes is refused with a balloon, while 3,000,000 bytes passes.
                    img.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                    if (ms.Length > glolimiteimmagine)
                    {
                        avvisofnz("Immagine troppo grande (massimo 3 MB).");
                        return null;
                    }
                    return new Voce
                    {
                        Tipo = "immagine",
                        Mime = "image/png",
                        Dati = Convert.ToBase64String(ms.ToArray())
                    };
                }
            }
        }
        return null;
    }

    // al copia: se online la voce parte per il canale diretto, in ogni caso
    // arriva anche al server per i destinatari non raggiungibili
    private async Task appunticambiatifnz()
    {
        // Skips the write that incollafnz has just made.
        if (DateTime.UtcNow < gloignorafino)
        {
            return;
        }
        Voce? voce = null;
        bool letto = false;
        // The clipboard can be briefly locked by another process, so reading is tried up to five
        // times, 100 ms apart. If every attempt throws, voce stays null and this change is lost.
        for (int tentativo = 0; tentativo < 5 && !letto; tentativo++)
        {
            try
            {
                voce = leggiappuntifnz();
                letto = true;
            }
            catch (Exception)
            {
                await Task.Delay(100);
            }
        }
        if (voce == null)
        {
            return;
        }
        // ignora il copia che arriva da noi
        string impronta = Cifratura.esadecimalefnz(
            SHA256.HashData(Encoding.UTF8.GetBytes(voce.Tipo + voce.Dati)));
        if (impronta == gloultimocontenuto)
        {
            return;
        }
        gloultimocontenuto = impronta;

        // Id and millisecond timestamp are assigned locally before any network call.
        voce.Id = Cifratura.nuovoidfnz();
        voce.Creato = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // Inserted before sending, so the entry shows up even if the upload fails. It then keeps
        // Inviato false and the timer retries it.
        inseriscifnz(voce);
        await inviafnz(voce);
    }

    // in cima alla lista, in ordine cronologico inverso
    private void inseriscifnz(Voce voce)
    {
        // Removing any entry with the same Id first keeps a re-insert from duplicating it.
        glovalori.RemoveAll(v => v.Id == voce.Id);
        glovalori.Add(voce);
        ordinafnz();
        Cambiati?.Invoke();
    }

    // gli appunti fissati (extra) restano in alto, il resto in ordine cronologico
    private void ordinafnz()
    {
        // Only unpinned entries are capped at glomaxvalori; pinned ones are unlimited here. For
        // example, with a cap of 3, unpinned entries created at 5, 4, 3 and 2 keep 5, 4 and 3. The
        // dropped entry leaves only the local list.
        var fissati = glovalori.Where(v => v.Extra).OrderByDescending(v => v.Creato);
        var normali = glovalori.Where(v => !v.Extra)
            .OrderByDescending(v => v.Creato)
            .Take(SessioneUtente.glomaxvalori);
        glovalori = fissati.Concat(normali).ToList();
    }

    // chiede quale extra togliere quando la lista e' gia' al massimo e si vuole mettercene un altro
    private async Task<JsonObject?> chiamaconextrafnz(string azione, JsonObject dati)
    {
        var risposta = await Rete.chiamafnz(azione, dati);
        // A 409 carrying a "pieno" field means the server's pinned list is full. The user picks
        // one to replace, and the call is repeated once with "sostituisci". Cancelling returns an
        // error object instead of calling again.
        if (!Rete.okfnz(risposta) && Rete.statofnz(risposta) == 409 && risposta?["pieno"] != null)
        {
            var scelto = sceglinextrafnz();
            if (scelto == null)
            {
                return Rete.errorefnz("Operazione annullata.");
            }
            // Changes the caller's dati object.
            dati["sostituisci"] = scelto.Id;
            risposta = await Rete.chiamafnz(azione, dati);
            if (Rete.okfnz(risposta))
            {
                // The replaced entry is removed locally only after the server has accepted the
                // change.
                glovalori.Remove(scelto);
            }
        }
        return risposta;
    }

    // gli appunti fissati, da scegliere quale togliere per mettercene un altro
    private Voce? sceglinextrafnz()
    {
        var extra = glovalori.Where(v => v.Extra).ToList();
        using (var f = new Form())
        {
            f.Text = "Lista extra piena";
            f.ClientSize = new Size(420, 280);
            f.FormBorderStyle = FormBorderStyle.FixedDialog;
            f.StartPosition = FormStartPosition.CenterScreen;
            f.MaximizeBox = false;
            f.MinimizeBox = false;

            var lista = new ListBox { Left = 12, Top = 48, Width = 396, Height = 176, FormattingEnabled = true };
            // Shows each entry as its preview text instead of ToString.
            lista.Format += (s, e) => e.Value = FormElenco.anteprimafnz((Voce)e.ListItem!, true);
            foreach (var v in extra)
            {
                lista.Items.Add(v);
            }
            if (lista.Items.Count > 0)
            {
                lista.SelectedIndex = 0;
            }

            var togli = new Button { Text = "Togli", Left = 252, Top = 236, Width = 75, DialogResult = DialogResult.OK };
            var annulla = new Button { Text = "Annulla", Left = 333, Top = 236, Width = 75, DialogResult = DialogResult.Cancel };

            f.Controls.Add(Aiuto.etichettafnz("Lista dei valori extra piena (massimo " + SessioneUtente.glolimiteextra + "): scegli quale togliere.", 12, 8, 396));
            // Controls[0] is the label just added; its extra height leaves room for the longer
            // message.
            f.Controls[0].Height = 36;
            f.Controls.Add(lista);
            f.Controls.Add(togli);
            f.Controls.Add(annulla);
            f.AcceptButton = togli;
            f.CancelButton = annulla;
            Tema.applicafnz(f, true);
            return f.ShowDialog() == DialogResult.OK ? lista.SelectedItem as Voce : null;
        }
    }

    /// <summary>
    /// The local flag and the order change only after the server accepts. On failure the server's
    /// error text is shown as a balloon.
    /// </summary>
    public async Task cambiaextrafnz(Voce voce, bool stato)
    {
        var risposta = await chiamaconextrafnz("extra", new JsonObject { ["id"] = voce.Id, ["extra"] = stato ? 1 : 0 });
        if (Rete.okfnz(risposta))
        {
            voce.Extra = stato;
            ordinafnz();
            Cambiati?.Invoke();
        }
        else
        {
            avvisofnz(Rete.testoerrorefnz(risposta));
        }
    }

    // invia una voce: copia diretta agli online e accumulo per i non raggiungibili
    private async Task inviafnz(Voce voce)
    {
        if (voce.Cifrato == "")
        {
            var busta = new JsonObject
            {
                ["tipo"] = voce.Tipo,
                ["dati"] = voce.Dati,
                ["mime"] = voce.Mime
            };
            voce.Cifrato = Cifratura.cifrafnz(
                SessioneUtente.glochiavedati, Encoding.UTF8.GetBytes(busta.ToJsonString()));
            // subito al diretto: i presenti online la ricevono in meno di un secondo
            glodiretto.inviafnz(voce.Id, voce.Cifrato, voce.Creato);
        }
        // poi al server, per chi non e' raggiungibile in diretta
        var risposta = await Rete.chiamafnz("aggiungi", new JsonObject
        {
            ["id"] = voce.Id,
            ["cifrato"] = voce.Cifrato,
            ["extra"] = voce.Extra ? 1 : 0
        });
        if (Rete.okfnz(risposta))
        {
            voce.Inviato = true;
            voce.Cifrato = "x";
        }
    }

    /// <summary>
    /// Decrypts and parses an envelope and accepts only "testo" or "immagine". Any failure, such as
    /// a wrong key, bad JSON or a missing "dati", yields null. The result is marked as already on
    /// the server.
    /// </summary>
    private Voce? vocedacifratofnz(string id, long creato, string cifrato)
    {
        try
        {
            byte[] comune = Cifratura.decifrafnz(SessioneUtente.glochiavedati, cifrato);
            if (JsonNode.Parse(Encoding.UTF8.GetString(comune)) is not JsonObject busta)
            {
                return null;
            }
            // A missing "tipo" becomes an empty string and is rejected just below.
            string tipo = (string)(busta["tipo"] ?? "");
            if (tipo != "testo" && tipo != "immagine")
            {
                return null;
            }
            return new Voce
            {
                Id = id,
                Creato = creato,
                Tipo = tipo,
                Dati = (string)busta["dati"]!,
                Mime = busta["mime"] == null ? "" : (string)busta["mime"]!,
                Inviato = true,
                Cifrato = "x"
            };
        }
        catch (Exception)
        {
            return null;
        }
    }

    // arrivato in tempo reale dal canale diretto
    private void ricevutodirettofnz(string id, string cifrato, long creato)
    {
        if (glovalori.Any(v => v.Id == id))
        {
            return;
        }
        Voce? voce = vocedacifratofnz(id, creato, cifrato);
        if (voce == null)
        {
            return;
        }
        // Marked unsent and keeping its ciphertext, so the next sync uploads it to the server from
        // this computer as well, through inviafnz's retry path.
        voce.Inviato = false;
        voce.Cifrato = cifrato;
        inseriscifnz(voce);
    }

    // gli appunti mancanti sul server vengono caricati; quelli che li' non ci sono
    // piu' (tolti su un altro computer) vengono tolti anche qui, e viceversa
    private async Task sincronizzafnz()
    {
        if (glosincronizzando)
        {
            return;
        }
        glosincronizzando = true;
        try
        {
            // ToList takes a snapshot, because inviafnz awaits and glovalori may be replaced
            // meanwhile.
            foreach (var voce in glovalori.Where(x => !x.Inviato).ToList())
            {
                await inviafnz(voce);
            }

            // Only entries already accepted before the index is asked can be missing from it
            // because another computer removed them; one sent while the call runs is not in it.
            var giainviati = glovalori.Where(x => x.Inviato).ToList();
            var indice = await Rete.chiamafnz("indice");
            if (!Rete.okfnz(indice))
            {
                // A 401 stops the timer, and nothing here restarts it. Other failures leave it
                // running and retrying.
                if (Rete.statofnz(indice) == 401)
                {
                    glotimer.Stop();
                    aggiornastatofnz("Sessione scaduta", Tema.gloerrore);
                    avvisofnz("Sessione scaduta: riavvia NorleLin e accedi di nuovo.");
                }
                else
                {
                    aggiornastatofnz("Server non raggiungibile", Tema.gloavviso);
                }
                return;
            }

            // A missing "elementi" or "id" throws and ends in the catch below as a sync error.
            var idserver = indice!["elementi"]!.AsArray().Select(e => (string)e!["id"]!).ToList();

            // adegua gli appunti gia' presenti (ad esempio se viene messo o tolto l'extra da un altro computer)
            bool adeguati = false;
            foreach (var e in indice["elementi"]!.AsArray())
            {
                Voce? esistente = glovalori.FirstOrDefault(v => v.Id == (string)e!["id"]!);
                // An element without "extra", or with any value other than 1, counts as not
                // pinned.
                bool serverextra = e!["extra"] != null && e["extra"]!.GetValue<int>() == 1;
                if (esistente != null && esistente.Extra != serverextra)
                {
                    esistente.Extra = serverextra;
                    adeguati = true;
                }
            }
            if (adeguati)
            {
                ordinafnz();
                Cambiati?.Invoke();
            }

            // di solito il server ha pochi appunti in piu': scarica solo quelli mancanti,
            // cosi' ad appunti invariati la sincronizzazione dura un istante
            var mancanti = idserver.Where(i =>
                !glovalori.Any(v => v.Id == i)).Take(20).ToList();
            if (mancanti.Count > 0)
            {
                var arrayid = new JsonArray();
                foreach (var i in mancanti)
                {
                    arrayid.Add(i);
                }
                var letti = await Rete.chiamafnz("leggi", new JsonObject { ["ids"] = arrayid });
                if (Rete.okfnz(letti))
                {
                    foreach (var e in letti!["elementi"]!.AsArray())
                    {
                        Voce? voce = vocedacifratofnz(
                            (string)e!["id"]!, e["creato"]!.GetValue<long>(), (string)e["cifrato"]!);
                        if (voce != null)
                        {
                            voce.Extra = e["extra"] != null && e["extra"]!.GetValue<int>() == 1;
                            // Each entry is inserted on its own, so Cambiati fires once per
                            // downloaded entry.
                            inseriscifnz(voce);
                        }
                    }
                }
            }

            // toglie gli appunti che il server non ha piu' (tolti da un altro computer)
            var tolti = glovalori.Where(v => v.Inviato && giainviati.Contains(v) && !idserver.Contains(v.Id)).ToList();
            if (tolti.Count > 0)
            {
                glovalori = glovalori.Except(tolti).ToList();
                Cambiati?.Invoke();
            }

            // The count includes pinned entries.
            aggiornastatofnz("Sincronizzato (" + glovalori.Count + " appunti)", Tema.glook);
        }
        catch (Exception)
        {
            aggiornastatofnz("Errore di sincronizzazione", Tema.gloerrore);
        }
        finally
        {
            glosincronizzando = false;
        }
    }

    /// <summary>
    /// The entry leaves the local list and the view before the server call. The server's response
    /// is not inspected.
    /// </summary>
    public async Task eliminavocefnz(Voce voce)
    {
        glovalori.Remove(voce);
        Cambiati?.Invoke();
        await Rete.chiamafnz("elimina", new JsonObject { ["id"] = voce.Id });
    }

    // scrive la voce negli appunti cosi' da poterla incollare nell'app attiva
    public async void incollafnz(Voce voce)
    {
        gloignorafino = DateTime.UtcNow.AddMilliseconds(1500);
        try
        {
            if (voce.Tipo == "testo")
            {
                Clipboard.SetDataObject(voce.Dati, true, 5, 100);
            }
            else
            {
                using (var ms = new MemoryStream(Convert.FromBase64String(voce.Dati)))
                using (var img = new Bitmap(ms))
                {
                    Clipboard.SetImage(img);
                }
            }
        }
        catch (Exception)
        {
            avvisofnz("Impossibile scrivere negli appunti.");
            return;
        }
        if (gloelenco != null)
        {
            // Hiding the list lets focus return to the window that should receive the paste.
            gloelenco.Hide();
        }
        // attende che la finestra attiva torni in primo piano prima di incollare
        await Task.Delay(120);
        Tastiera.incollafnz();
    }

    /// <summary>
    /// Toggles the list. A closed, disposed form is rebuilt, a visible one is hidden, and otherwise
    /// it is shown.
    /// </summary>
    private void mostraelencofnz()
    {
        if (gloelenco == null || gloelenco.IsDisposed)
        {
            gloelenco = new FormElenco(this);
        }
        if (gloelenco.Visible)
        {
            gloelenco.Hide();
            return;
        }
        gloelenco.mostrafnz();
    }

    private void chiudifnz()
    {
        ExitThread();
    }

    /// <summary>
    /// The glochiuso guard makes cleanup run once. The timer stops first so no tick touches
    /// disposed objects, and the icon is hidden before disposal so it leaves the tray at once.
    /// </summary>
    protected override void ExitThreadCore()
    {
        if (!glochiuso)
        {
            glochiuso = true;
            glotimer.Stop();
            glodiretto.fermafnz();
            gloascoltatore.Dispose();
            glonotifica.Visible = false;
            glonotifica.Dispose();
        }
        base.ExitThreadCore();
    }
}

// ascolta il copia e riceve la scorciatoia nella stessa finestra nascosta
internal class AscoltatoreAppunti : NativeWindow, IDisposable
{
    /// <summary>
    /// WM_CLIPBOARDUPDATE, sent to a window registered with AddClipboardFormatListener.
    /// </summary>
    private const int gloclipboardupdate = 0x031D;
    /// <summary>
    /// The same id must be used by RegisterHotKey and UnregisterHotKey.
    /// </summary>
    private const int gloidtasto = 1;
    public event Action? Cambiato;
    public event Action? TastoRapido;

    /// <summary>
    /// Creates an invisible window only to own the handle that receives the clipboard and hotkey
    /// messages.
    /// </summary>
    public AscoltatoreAppunti()
    {
        CreateHandle(new CreateParams { Caption = "" });
        AddClipboardFormatListener(Handle);
    }

    public bool registratastofnz()
    {
        // MOD_NOREPEAT: holding the keys down does not fire the hotkey again.
        const uint movimento = 0x4000;
        const uint controllo = 0x0002;
        const uint alt = 0x0001;
        const uint tastoV = 0x56;
        // Returns false when the combination is already registered.
        return RegisterHotKey(Handle, gloidtasto, controllo | alt | movimento, tastoV);
    }

    protected override void WndProc(ref Message m)
    {
        if (m.Msg == gloclipboardupdate)
        {
            Cambiato?.Invoke();
        }
        else if (m.Msg == 0x0312 && TastoRapido != null)
        {
            // 0x0312 is WM_HOTKEY. The registered id is not checked, since only one hotkey is
            // registered on this window.
            TastoRapido();
        }
        // Every message, handled or not, still reaches the default processing.
        base.WndProc(ref m);
    }

    public void Dispose()
    {
        // The hotkey and the listener are released before the handle they belong to is destroyed.
        UnregisterHotKey(Handle, gloidtasto);
        RemoveClipboardFormatListener(Handle);
        // Mono's X11 driver takes every handle it destroys for a control's and throws
        // InvalidCastException for this bare NativeWindow: there the window ends with the process.
        try { DestroyHandle(); } catch (InvalidCastException) { }
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool AddClipboardFormatListener(IntPtr hwnd);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool RemoveClipboardFormatListener(IntPtr hwnd);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool RegisterHotKey(IntPtr hwnd, int id, uint modificatori, uint tasto);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool UnregisterHotKey(IntPtr hwnd, int id);
}

/// <summary>
/// Records which key combination each program uses in a JSON file shared under the user's roaming
/// AppData folder.
/// </summary>
internal static class ComboHotkey
{
    public static void comunicacombohotkeyfnz(string nomeprogetto, string combo)
    {
        string cartella = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DorlaFen");
        string file = Path.Combine(cartella, "hotkey_combo.json");
        // Up to five attempts 150 ms apart, blocking the calling thread. After five failures it
        // gives up without reporting.
        for (int tentativo = 0; tentativo < 5; tentativo++)
        {
            try
            {
                Directory.CreateDirectory(cartella);
                JsonObject? registro = null;
                if (File.Exists(file))
                {
                    try
                    {
                        // Read-modify-write keeps other programs' keys. An unreadable or
                        // non-object file is replaced by a new object, so its previous keys are
                        // lost.
                        registro = JsonNode.Parse(File.ReadAllText(file, Encoding.UTF8)) as JsonObject;
                    }
                    catch (Exception)
                    {
                        registro = null;
                    }
                }
                if (registro == null)
                {
                    registro = new JsonObject();
                }
                registro[nomeprogetto] = combo;
                // UTF8Encoding(false) writes the file without a byte-order mark.
                File.WriteAllText(file, registro.ToJsonString(), new UTF8Encoding(false));
            }
            catch (Exception)
            {
                Thread.Sleep(150);
                continue;
            }
            return;
        }
    }
}

internal static class Tastiera
{
    [DllImport("user32.dll", SetLastError = true)]
    private static extern uint SendInput(uint numero, INPUT[] ingressi, int dimensione);

    /// <summary>
    /// Mirrors the Win32 INPUT layout.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct INPUT
    {
        public uint type;
        public UNIONEINPUT u;
    }

    /// <summary>
    /// Both members start at offset 0. The union is as large as MOUSEINPUT, its larger member, so
    /// Marshal.SizeOf(INPUT) matches the native size that SendInput checks. MOUSEINPUT is present
    /// only for that size.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    private struct UNIONEINPUT
    {
        [FieldOffset(0)] public MOUSEINPUT mi;
        [FieldOffset(0)] public KEYBDINPUT ki;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct MOUSEINPUT
    {
        public int dx, dy;
        public uint mouseData, dwFlags, time;
        public IntPtr dwExtraInfo;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct KEYBDINPUT
    {
        public ushort wVk;
        public ushort wScan;
        public uint dwFlags;
        public uint time;
        public IntPtr dwExtraInfo;
    }

    /// <summary>
    /// Builds one keyboard event by virtual key, with a zero scan code. Flag 0 is a press and 2 a
    /// release.
    /// </summary>
    private static INPUT tastofnz(ushort tasto, bool rilascio)
    {
        var input = new INPUT();
        input.type = 1; // INPUT_KEYBOARD
        input.u.ki.wVk = tasto;
        input.u.ki.dwFlags = rilascio ? 2u : 0; // KEYEVENTF_KEYUP
        return input;
    }

    // manda Ctrl+V all'app in primo piano
    public static void incollafnz()
    {
        const ushort ctrl = 0x11;
        const ushort v = 0x56;
        // Ctrl is pressed before V and released after it, so the target sees V while Ctrl is held.
        var ingressi = new[] { tastofnz(ctrl, false), tastofnz(v, false), tastofnz(v, true), tastofnz(ctrl, true) };
        // The count of events SendInput reports as inserted is not checked.
        SendInput((uint)ingressi.Length, ingressi, Marshal.SizeOf(typeof(INPUT)));
    }
}
