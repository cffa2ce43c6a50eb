using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace NorleLin;

/// <summary>
/// Storico appunti: appare vicino al mouse.
/// Non prende mai il focus (cosi incollando dopo va a buon fine).
/// </summary>
internal class FormElenco : Form
{
    /// <summary>
    /// Showing without activation keeps keyboard focus in whatever window was active, so a later
    /// paste goes there and not into this list.
    /// </summary>
    protected override bool ShowWithoutActivation => true;

    protected override CreateParams CreateParams
    {
        get
        {
            var cp = base.CreateParams;
            // The first flag, 0x8000000, is the same WS_EX_NOACTIVATE used by the magnifier window
            // below; the two smaller flags are added to it on every window creation.
            cp.ExStyle |= 0x8000000 | 0x80 | 0x8;
            return cp;
        }
    }

    private readonly ContestoAppunti glocontesto;
    private readonly ListBox glolista;
    private readonly System.Windows.Forms.Timer glotimerchiusura;
    /// <summary>
    /// Counts consecutive one-second timer ticks with the cursor outside the form; any tick with
    /// the cursor inside resets it to zero.
    /// </summary>
    private int glosecondifuori = 0;
    /// <summary>
    /// With the 1000 ms timer, the list hides after 8 straight seconds with the cursor away.
    /// </summary>
    private readonly int glosecondimassimi = 8;
    /// <summary>
    /// Decoded images keyed by item Id, shared by the row thumbnails and the magnifier; a failed
    /// decode is stored as null so it is not retried on every redraw.
    /// </summary>
    private readonly Dictionary<string, Image> gloanteprime = new();
    private Form? glopopupingrandimento = null;
    /// <summary>
    /// Id of the image item the magnifier is showing, so mouse moves over the same row do not
    /// rebuild the popup.
    /// </summary>
    private string? glovoceingrandita = null;

    public FormElenco(ContestoAppunti contesto)
    {
        glocontesto = contesto;
        Icon = Cornice.iconafnz() ?? Icon;

        Text = "NorleLin " + Aiuto.versionefnz();
        FormBorderStyle = FormBorderStyle.FixedToolWindow;
        ShowInTaskbar = false;
        TopMost = true;
        StartPosition = FormStartPosition.Manual;
        ClientSize = new Size(420, 340);

        // Owner-drawn at a fixed height, so every row is 40 pixels and disegnavocefnz does all the
        // painting.
        glolista = new ListBox
        {
            Dock = DockStyle.Fill,
            IntegralHeight = false,
            FormattingEnabled = true,
            DrawMode = DrawMode.OwnerDrawFixed,
            ItemHeight = 40								// anteprima piu grande
        };

        var menu = new ContextMenuStrip();
        Tema.menufnz(menu);												// menu nel tema

        // The handler is async void; it acts on the current selection, which MouseDown has already
        // moved to the row under a right click.
        menu.Items.Add("Elimina", null, async (s, e) =>
        {
            if (glolista.SelectedItem is Voce v)
            {
                await contesto.eliminavocefnz(v);
            }
        });

        var vocextra = menu.Items.Add("Rendi extra", null, async (s, e) =>
        {
            var v = glolista.SelectedItem as Voce;
            if (v != null)
            {
                await contesto.cambiaextrafnz(v, !v.Extra);
            }
        });

        // The label is chosen just before the menu opens, so it matches the selected item's
        // current Extra state.
        menu.Opening += (s, e) =>
        {
            var v = glolista.SelectedItem as Voce;
            vocextra.Text = v != null && v.Extra ? "Togli extra" : "Rendi extra (resta fisso)";
        };

        glolista.ContextMenuStrip = menu;										// clic destro = selezione + menu

        // Selecting on any button press makes a right click target the row under the cursor before
        // the context menu reads SelectedItem.
        glolista.MouseDown += (s, e) =>
        {
            int i = glolista.IndexFromPoint(e.Location);
            if (i >= 0)
            {
                glolista.SelectedIndex = i;
            }
        };

        // Only a left-button release over a real row hands that item to incollafnz; releases over
        // empty space below the last row give index -1 and do nothing.
        glolista.MouseUp += (s, e) =>
        {
            int i = glolista.IndexFromPoint(e.Location);
            if (e.Button == MouseButtons.Left && i >= 0)
            {
                contesto.incollafnz((Voce)glolista.Items[i]);
            }
        };

        glolista.MouseMove += (s, e) =>
        {
            aggiornaingrandimentofnz(e.Location);
        };

        glolista.MouseLeave += (s, e) =>
        {
            nascondiingrandimentofnz();
        };

        glolista.DrawItem += disegnavocefnz;

        var linkshare = new LinkLabel
        {
            Text = Aiuto.gloavvisoshare,
            Dock = DockStyle.Bottom,
            Height = 36
        };

        linkshare.Click += (s, e) =>
        {
            Aiuto.apriurlfnz(Aiuto.gloindirizzoshare);
        };

        Controls.Add(glolista);
        Controls.Add(linkshare);

        Cornice.applicafnz(this, () =>
        {
            using var form = new FormImpostazioni();
            form.ShowDialog();
        });

        // The list is rebuilt whenever the context raises Cambiati, possibly from another thread,
        // which aggiornafnz handles.
        contesto.Cambiati += aggiornafnz;

        glotimerchiusura = new System.Windows.Forms.Timer { Interval = 1000 };

        // Bounds are in screen coordinates, like Cursor.Position, so the two can be compared
        // directly.
        glotimerchiusura.Tick += (s, e) =>
        {
            if (Bounds.Contains(Cursor.Position))
            {
                glosecondifuori = 0;
            }
            else
            {
                glosecondifuori++;
                if (glosecondifuori >= glosecondimassimi)
                {
                    Hide();
                }
            }
        };
    }

    /// <summary>
    /// Paints one row: a dark background, an inset rounded-off box, then an optional thumbnail, an
    /// optional extra badge and the text, each shifting testoX to the right.
    /// </summary>
    private void disegnavocefnz(object? mittente, DrawItemEventArgs e)
    {
        if (e.Index < 0 || e.Index >= glolista.Items.Count) { return; }

        var voce = (Voce)glolista.Items[e.Index];
        bool selezionato = (e.State & DrawItemState.Selected) != 0;

        using (var fondo = new SolidBrush(Tema.gloareascura)) e.Graphics.FillRectangle(fondo, e.Bounds);		// fondo nel tema

        // Inset 6 pixels at the sides and 3 at top and bottom; with ItemHeight 40 the box is 34
        // pixels high.
        var mac = new Rectangle(e.Bounds.X + 6, e.Bounds.Y + 3, e.Bounds.Width - 12, e.Bounds.Height - 6);

        using (var pennello = new SolidBrush(selezionato ? Tema.glosepatore : Tema.glosfondoinput))
        using (var contorno = new Pen(selezionato ? Tema.gloaccento : Tema.globordoinput))
        {
            e.Graphics.FillRectangle(pennello, mac);
            e.Graphics.DrawRectangle(contorno, mac.X, mac.Y, mac.Width - 1, mac.Height - 1); // un rettangoletto
        }

        int testoX = mac.X + 10;

        if (voce.Tipo == "immagine")										// immagine rimpicciolita, non ingigantita e non allungata
        {
            var anteprima = anteprimaimmaginefnz(voce);
            if (anteprima != null)
            {
                // Fits the image in a square of side 28 (34 - 6) without enlarging or stretching:
                // a 200x100 image gets scala 0.14 and is drawn 28x14, centred with a 7-pixel
                // vertical offset, then the text starts 36 pixels further right.
                int lato = mac.Height - 6;
                float scala = Math.Min(lato / (float)anteprima.Width, lato / (float)anteprima.Height);
                int largoraggiorno = (int)(anteprima.Width * scala);
                int altoraggiorno = (int)(anteprima.Height * scala);
                var disegno = new Rectangle(testoX + (lato - largoraggiorno) / 2, mac.Y + 3 + (lato - altoraggiorno) / 2, largoraggiorno, altoraggiorno);
                e.Graphics.DrawImage(anteprima, disegno);
                testoX += lato + 8;
            }
        }

        // The badge is a fixed 44x18 box centred vertically; the text after it moves 52 pixels
        // right.
        if (voce.Extra)														// il segnalino extra
        {
            var rettangolino = new Rectangle(testoX, mac.Y + (mac.Height - 18) / 2, 44, 18);
            using (var pennello = new SolidBrush(Tema.gloaccento))
            {
                e.Graphics.FillRectangle(pennello, rettangolino);
            }
            TextRenderer.DrawText(e.Graphics, "extra", Font, rettangolino, Tema.gloareascura, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            testoX += rettangolino.Width + 8;
        }

        // Width runs from testoX to 8 pixels before the box's right edge; EndEllipsis cuts any
        // overflow.
        var rettangoloTesto = new Rectangle(testoX, mac.Y, mac.Right - testoX - 8, mac.Height);
        TextRenderer.DrawText(
            e.Graphics,
            anteprimafnz(voce, false),
            Font,
            rettangoloTesto,
            Tema.glotesto,
            TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix // nel tema
        );
    }

    /// <summary>
    /// Returns the cached image for the item, decoding its Base64 Dati only on the first request.
    /// </summary>
    private Image? anteprimaimmaginefnz(Voce voce)
    {
        if (gloanteprime.TryGetValue(voce.Id, out var giacaricata))		// rimpicciolire una volta sola, non a ogni ridisegno
        {
            return giacaricata;
        }

        try
        {
            var bytes = Convert.FromBase64String(voce.Dati);
            using var ms = new System.IO.MemoryStream(bytes);
            using var bmp = new Bitmap(ms);

            // The copy does not depend on the memory stream, which is closed when the method
            // returns, so it can safely be cached.
            var copia = new Bitmap(bmp);
            gloanteprime[voce.Id] = copia;
            return copia;
        }
        catch (Exception)
        {
            // Storing null marks the item as undecodable; callers treat null as no thumbnail and
            // no magnifier.
            gloanteprime[voce.Id] = null!;
            return null;
        }
    }


    /// <summary>
    /// Called on every mouse move over the list; it shows the magnifier only for image rows that
    /// decode, and hides it for empty space, text rows or bad images.
    /// </summary>
    private void aggiornaingrandimentofnz(Point posizione)
    {
        int i = glolista.IndexFromPoint(posizione);
        if (i < 0 || i >= glolista.Items.Count)
        {
            nascondiingrandimentofnz();
            return;
        }

        var voce = (Voce)glolista.Items[i];
        if (voce.Tipo != "immagine")
        {
            nascondiingrandimentofnz();
            return;
        }
        // Same item as already shown: keep the existing popup instead of recreating it on each
        // pixel of movement.
        if (voce.Id == glovoceingrandita)
        {
            return;
        }

        var immagine = anteprimaimmaginefnz(voce);
        if (immagine == null)
        {
            nascondiingrandimentofnz();
            return;
        }

        mostraingrandimentofnz(voce.Id, immagine);
    }

    /// <summary>
    /// Builds a new borderless popup each time; the image stays owned by the cache and is only lent
    /// to the PictureBox.
    /// </summary>
    private void mostraingrandimentofnz(string id, Image immagine)
    {
        nascondiingrandimentofnz();                // nasconde e libera quello precedente
        glovoceingrandita = id;

        int desiderato = 320;
        // Shrinks to fit 320x320 but never enlarges: 640x480 gives 0.5 and 320x240, while 100x50
        // gives 1 and stays 100x50.
        float rapporto = Math.Min(1f, Math.Min(desiderato / (float)immagine.Width, desiderato / (float)immagine.Height));
        int largoraggiorno = Math.Max(1, (int)(immagine.Width * rapporto));
        int altoraggiorno = Math.Max(1, (int)(immagine.Height * rapporto));

        var disegno = new PictureBox
        {
            Image = immagine,
            SizeMode = PictureBoxSizeMode.Zoom,
            Left = 4,
            Top = 4,
            Width = largoraggiorno,
            Height = altoraggiorno
        };

        // The client area is 8 pixels larger than the picture, which sits at offset 4, so a
        // 4-pixel accent-coloured frame shows around it.
        glopopupingrandimento = new FinestraIngrandimento        // una cornice di colore intorno all'immagine
        {
            FormBorderStyle = FormBorderStyle.None,
            StartPosition = FormStartPosition.Manual,
            ShowInTaskbar = false,
            TopMost = true,
            ClientSize = new Size(largoraggiorno + 8, altoraggiorno + 8),
            BackColor = Tema.gloaccento
        };

        glopopupingrandimento.Controls.Add(disegno);

        var schermo = Screen.FromPoint(Cursor.Position).WorkingArea;
        // First choice is just right of the list; if that passes the screen's right edge, it goes
        // to the list's left.
        int x = Right + 6;                      // accanto all'elenco
        if (x + glopopupingrandimento.Width > schermo.Right)
        {
            x = Left - glopopupingrandimento.Width - 6;             // se non ci sta, dall'altra parte
        }
        // If the left side also falls off the screen, it is placed at the cursor's X, clamped
        // inside the working area.
        if (x < schermo.Left)
        {
            x = Math.Max(schermo.Left, Math.Min(Cursor.Position.X, schermo.Right - glopopupingrandimento.Width));
        }
        // Vertically centred on the cursor, then clamped so the whole popup stays within the
        // screen's working area.
        int y = Math.Max(schermo.Top, Math.Min(Cursor.Position.Y - glopopupingrandimento.Height / 2, schermo.Bottom - glopopupingrandimento.Height));
        glopopupingrandimento.Location = new Point(x, y);

        glopopupingrandimento.Show(this);
    }

    /// <summary>
    /// Safe to call repeatedly: it does nothing when no popup exists, and it clears
    /// glovoceingrandita so the next hover rebuilds the popup.
    /// </summary>
    private void nascondiingrandimentofnz()
    {
        if (glopopupingrandimento == null) { return; }

        if (glopopupingrandimento.Controls.Count > 0 && glopopupingrandimento.Controls[0] is PictureBox pb)
        {
            pb.Image = null;          // l'immagine appartiene alle anteprime, qui si distrugge solo il PictureBox
        }

        glopopupingrandimento.Dispose();
        glopopupingrandimento = null;
        glovoceingrandita = null;
    }

    /// <summary>
    /// Builds the one-line label: images show an approximate size, text is flattened to one line
    /// and cut to 70 characters plus "...".
    /// </summary>
    public static string anteprimafnz(Voce voce, bool conextra = true)
    {
        string prefisso = (voce.Extra && conextra) ? "[extra] " : "";

        if (voce.Tipo == "immagine")
        {
            // Base64 length times 3/4 estimates the byte count, with integer division throughout:
            // 4096 characters give 3072 bytes and show 3 KB, while anything under 1 KB shows 0 KB.
            return prefisso + "[Immagine, " + (voce.Dati.Length * 3 / 4 / 1024) + " KB]";
        }

        // Carriage returns and newlines become spaces before trimming, so multi-line text fits one
        // row.
        string pulito = voce.Dati.Replace("\r", " ").Replace("\n", " ").Trim();
        return prefisso + (pulito.Length > 70 ? pulito.Substring(0, 70) + "..." : pulito);
    }

    /// <summary>
    /// Rebuilds the list from ContestoAppunti.glovalori, then drops cached images for items that no
    /// longer exist.
    /// </summary>
    private void aggiornafnz()
    {
        if (InvokeRequired)                            // gli aggiornamenti possono arrivare da altri thread
        {
            BeginInvoke(new Action(aggiornafnz));
            return;
        }

        glolista.BeginUpdate();
        glolista.Items.Clear();

        var presenti = new HashSet<string>();
        // ToList takes a snapshot, so the loop does not iterate the shared collection directly
        // while adding rows.
        foreach (var voce in ContestoAppunti.glovalori.ToList())
        {
            glolista.Items.Add(voce);
            presenti.Add(voce.Id);
        }

        glolista.EndUpdate();

        // Keys are copied to a list first because the dictionary is modified inside the loop; a
        // vanished item that is on screen in the magnifier has its popup closed before its image
        // is disposed.
        foreach (var idogone in gloanteprime.Keys.Where(id => !presenti.Contains(id)).ToList())     // gli elementi spariti dalla memoria vanno via anche di qua
        {
            if (idogone == glovoceingrandita)
            {
                nascondiingrandimentofnz();
            }
            gloanteprime[idogone]?.Dispose();
            gloanteprime.Remove(idogone);
        }
    }

    protected override void Dispose(bool disposing)					// chiudendo il programma non restano immagini appese
    {
        if (disposing)
        {
            nascondiingrandimentofnz();

            // Cached values may be null for failed decodes, hence the null-conditional Dispose.
            foreach (var immagine in gloanteprime.Values)
            {
                immagine?.Dispose();
            }
            gloanteprime.Clear();
        }
        base.Dispose(disposing);
    }

    /// <summary>
    /// Refreshes the contents, places the form at the cursor, resets the outside counter and starts
    /// the auto-hide timer.
    /// </summary>
    public void mostrafnz()
    {
        aggiornafnz();

        var schermo = Screen.FromPoint(Cursor.Position).WorkingArea;
        // Clamped so the whole form stays on the screen under the cursor: with a working area 1920
        // wide, a 420-wide form and the cursor at X 1800, Left becomes 1500.
        Left = Math.Max(schermo.Left, Math.Min(Cursor.Position.X, schermo.Right - Width));	// non esce dallo schermo
        Top = Math.Max(schermo.Top, Math.Min(Cursor.Position.Y, schermo.Bottom - Height));

        glosecondifuori = 0;
        Show();																				// Show e non Activate: niente focus rubato
        glotimerchiusura.Start();
    }

    /// <summary>
    /// Runs for every hide, whether caused by the timer or not, so the timer never keeps ticking
    /// and the magnifier never outlives the list.
    /// </summary>
    protected override void OnVisibleChanged(EventArgs e)							// nascosta da qualsiasi parte, si ferma il suo stesso timer
    {
        base.OnVisibleChanged(e);
        if (!Visible)
        {
            glotimerchiusura.Stop();
            nascondiingrandimentofnz();
        }
    }

    // L'ingrandimento, come l'elenco, non prende il focus: l'incolla resta per la finestra di destinazione.
    private sealed class FinestraIngrandimento : Form
    {
        /// <summary>
        /// Like the list, the popup never takes focus when shown, so the target window for the
        /// paste stays active.
        /// </summary>
        protected override bool ShowWithoutActivation => true;

        protected override CreateParams CreateParams
        {
            get
            {
                var cp = base.CreateParams;
                cp.ExStyle |= 0x8000000;                // WS_EX_NOACTIVATE
                return cp;
            }
        }
    }
}
