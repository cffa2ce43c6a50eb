/*
 * Frames an existing WinForms form with a shared header and footer. It first moves every undocked
 * control down by the header height and grows the client area by the header and footer heights. It
 * then docks a footer holding a clickable credit line and a header holding the title, a centred
 * logo, the "?" manual button and, when a navigation action is given, a settings button with a
 * gear drawn at runtime. The icon and logo come from resources embedded in the executing assembly;
 * only the icon is cached. The manual texts are kept here as title/body pairs that Manuale reads
 * by index.
 */
using System.Text.RegularExpressions;
using System.Reflection;
using System.Windows.Forms;

namespace NorleLin;

// Dettagli comuni a tutte le finestre: testata con bottone "?" e piede con il rimando al sito.
// Ogni finestra chiama Cornice.applicafnz() dopo l'InitializeComponent, senza ritoccare il resto.
internal static class Cornice
{
    /// <summary>
    /// Shown in the header only after nomeappepuratofnz has processed it.
    /// </summary>
    public static string glonomeapp = "NorleLin";
    public static string gloindirizzosito = "https://dorlafen.example";
    /// <summary>
    /// Also used to shift the form's controls and to centre the header's children vertically, e.g.
    /// the 44-pixel help button gets Top = (56 - 44) / 2 = 6.
    /// </summary>
    public static int gloaltezzatestata = 56;

    /// <summary>
    /// Stays null until a load succeeds, so after a failed load every later call tries the resource
    /// again.
    /// </summary>
    private static Icon? gloicona = null;   // icona ufficiale, presa dalle risorse del programma

    /// <summary>
    /// Each tooth spans twice this half-angle (36 degrees), centred every 360/8 = 45 degrees, which
    /// leaves a 9-degree gap between teeth.
    /// </summary>
    private const int gloingranaggionumerodenti = 8;
    private const float gloingranaggiomezzoangolodentegradi = 18f;

    // L'icona uguale a quella della finestra e della barra delle applicazioni (icon.ico incorporata).
    public static Icon? iconafnz()
    {
        // Every caller receives the same cached Icon instance.
        if (gloicona != null) return gloicona;
        try
        {
            using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("icon.ico");
            if (stream != null) gloicona = new Icon(stream);
        }
        catch (Exception) { }
        return gloicona;
    }

    // Il titolo toglie la parola "DorlaFen" ripetuta, perche' il logo nella testata la mostra gia'.
    public static string nomeappepuratofnz(string nome)
    {
        // The removal ignores case, so "DorlaFen", "DORLAFEN" and "dorlafen" are all taken out
        // wherever they appear in the name.
        string puliti = Regex.Replace(nome, "dorlafen", "", RegexOptions.IgnoreCase);
        // A name made only of the removed word would become empty, so the original is returned and
        // the title is never blank.
        return puliti.Length > 0 ? puliti : nome;
    }
    /// <summary>
    /// Added to the client height together with the header height.
    /// </summary>
    public static int gloaltezzapiede = 28;

    // Testi del manuale d'uso: titolo dell'argomento e spiegazione.
    public static string[][] glosezionimanuale = new string[][]
    {
        new string[] { "A cosa serve", "NorleLin tiene il tuo storico degli appunti (testi e immagini copiati) e lo rende disponibile su tutti i tuoi dispositivi: pagina web, Windows e Android. Copi su un dispositivo, incolli su un altro." },
        new string[] { "Accesso e registrazione", "Per entrare servono server, utente e password. Se non hai ancora un account usa il link Registrati: si apre la pagina web del sito, dove ti serve un codice invito oppure dovrai attendere l'approvazione di chi lo gestisce." },
        new string[] { "Privacy e password", "I tuoi appunti sono cifrati con la tua password direttamente sul tuo dispositivo, prima di essere inviati: sul server arrivano solo dati illeggibili, nemmeno chi gestisce il sito puo' leggerli. Conseguenza: se dimentichi la password gli appunti non si possono recuperare. Scegline una lunga (almeno 10 caratteri) e conservala." },
        new string[] { "Storico e valori", "Ogni cosa che copi finisce in cima allo storico. Puoi tenere da 1 a 20 valori (si imposta in Impostazioni): quando il limite e' pieno il piu' vecchio viene eliminato per far posto al nuovo. Fai doppio clic su un valore per copiarlo; con il clic destro puoi eliminarlo o renderlo un valore extra." },
        new string[] { "Valori extra", "Un valore extra e' un appunto che vuoi tenere sempre a portata di mano (un indirizzo, un codice, una frase che usi spesso): resta fisso e non viene toccato dal ricambio automatico dello storico. Se ne possono tenere fino a 10. Quando sono tutti occupati ti viene chiesto quale togliere per far posto a quello nuovo." },
        new string[] { "Verifica in due passaggi", "Protegge l'account anche se qualcuno scopre la tua password. In Impostazioni premi Attiva: inquadra il QR code con un'app di autenticazione (oppure digita il segreto a mano) e conferma con il codice a 6 cifre che l'app ti mostra. Ti vengono dati 8 codici di recupero monouso: conservali in un posto sicuro, servono se perdi l'app." }
    };

    // Logo DorlaFen incorporato nel programma (immagine DorlaFen.png nelle risorse)
    public static Image? caricalogofnz()
    {
        // Missing or unreadable image data returns null, and applicafnz then shows a text label in
        // place of the logo.
        try
        {
            using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("DorlaFen.png");
            if (stream == null) return null;
            // Bitmap built on a stream needs that stream open for its whole life; the copy does
            // not, so the logo still draws after the stream is closed here.
            using var letta = new Bitmap(stream);
            return new Bitmap(letta);
        }
        catch (Exception) { return null; }
    }

    /// <summary>
    /// Draws a one-pixel separator on each repaint: at y = 0 when inalto is true (top edge),
    /// otherwise at Height - 1 (bottom edge); a new pen is made and disposed on every paint.
    /// </summary>
    private static void bordofnz(Panel pannello, bool inalto)
    {
        pannello.Paint += (s, e) =>
        {
            int y = inalto ? 0 : pannello.Height - 1;
            using var pen = new Pen(Tema.glosepatore);
            e.Graphics.DrawLine(pen, 0, y, pannello.Width, y);
        };
    }

    // Ingranaggio bianco su fondo trasparente per il pulsante delle impostazioni.
    private static Image? creaimmagineingranaggiofnz(int lato)
    {
        try
        {
            // Not disposed here: on success the caller receives it and uses it as the button
            // image.
            Bitmap immagine = new Bitmap(lato, lato, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            using (Graphics g = Graphics.FromImage(immagine))
            {
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                g.Clear(Color.Transparent);
                float centro = lato / 2f;
                // With lato = 20: outer radius 9.2, tooth base (body) radius 6.624 and hole radius
                // 3.128 pixels.
                float raggioesterno = lato * 0.46f;
                float raggiocorpo = raggioesterno * 0.72f;
                float raggioforo = raggioesterno * 0.34f;

                using var sagoma = new System.Drawing.Drawing2D.GraphicsPath();
                sagoma.AddEllipse(centro - raggiocorpo, centro - raggiocorpo, raggiocorpo * 2f, raggiocorpo * 2f);
                // Each tooth is a four-point polygon from the body radius out to the outer radius,
                // covering angle ± 18 degrees, added to the same path as the body circle.
                for (int n = 0; n < gloingranaggionumerodenti; n++)
                {
                    float angolo = n * (360f / gloingranaggionumerodenti);
                    PointF[] dente =
                    {
                        puntopolareingranaggiofnz(centro, angolo - gloingranaggiomezzoangolodentegradi, raggiocorpo),
                        puntopolareingranaggiofnz(centro, angolo - gloingranaggiomezzoangolodentegradi, raggioesterno),
                        puntopolareingranaggiofnz(centro, angolo + gloingranaggiomezzoangolodentegradi, raggioesterno),
                        puntopolareingranaggiofnz(centro, angolo + gloingranaggiomezzoangolodentegradi, raggiocorpo)
                    };
                    using var tracciadente = new System.Drawing.Drawing2D.GraphicsPath();
                    tracciadente.AddPolygon(dente);
                    sagoma.AddPath(tracciadente, false);
                }

                using var foro = new System.Drawing.Drawing2D.GraphicsPath();
                foro.AddEllipse(centro - raggioforo, centro - raggioforo, raggioforo * 2f, raggioforo * 2f);
                using var regione = new Region(sagoma);
                // Removing the hole leaves the centre transparent, so the button colour shows
                // through.
                regione.Exclude(foro);
                using var pennello = new SolidBrush(Color.White);
                g.FillRegion(pennello, regione);
            }
            return immagine;
        }
        catch (Exception) { return null; }
    }

    /// <summary>
    /// Angle 0 points right and, because screen y grows downward, angles turn clockwise; e.g.
    /// centre 10, 90 degrees, radius 9.2 gives (10, 19.2).
    /// </summary>
    private static PointF puntopolareingranaggiofnz(float centro, float angologradi, float raggio)
    {
        double radianti = angologradi * Math.PI / 180d;
        return new PointF(centro + raggio * (float)Math.Cos(radianti), centro + raggio * (float)Math.Sin(radianti));
    }

    // Fa rientrare il contenuto e aggiunge le due fasce (testata e piede). Chiamare DOPO InitializeComponent.
    public static void applicafnz(Form form, Action? azionenavigazione = null)
    {
        // Only undocked controls are shifted, to free the top band for the header; docked controls
        // are placed by docking and need no shift.
        foreach (Control c in form.Controls)
            if (c.Dock == DockStyle.None) c.Top += gloaltezzatestata;

        // For example, a 400 x 300 client area becomes 400 x 384 (300 + 56 + 28).
        form.ClientSize = new Size(form.ClientSize.Width, form.ClientSize.Height + gloaltezzatestata + gloaltezzapiede);

        // PIEDE
        Panel piede = new Panel { Dock = DockStyle.Bottom, Height = gloaltezzapiede, BackColor = Tema.glotitlebar, Tag = "fisso" };
        Label rimando = new Label
        {
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleCenter,
            Font = new Font(SystemFonts.DefaultFont.FontFamily, 7.5f),
            Cursor = Cursors.Hand,
            ForeColor = Tema.glonota,
            BackColor = Color.Transparent,
            Tag = "fisso",
            Text = "Analyst: DorlaFen | Dev: Claude AI | v" + Aiuto.versionefnz() + " | CC BY 4.0 - dorlafen.example"
        };
        // Clicking the credit text opens the site address through Aiuto.apriurlfnz.
        rimando.Click += (s, e) => Aiuto.apriurlfnz(gloindirizzosito);
        piede.Controls.Add(rimando);
        // The footer's separator goes on its top edge, facing the content.
        bordofnz(piede, true);

        // TESTATA
        Panel testata = new Panel { Dock = DockStyle.Top, Width = form.ClientSize.Width, Height = gloaltezzatestata, BackColor = Tema.glotitlebar, Tag = "fisso" };

        Label titolo = new Label
        {
            Text = nomeappepuratofnz(glonomeapp),
            AutoSize = true,
            Left = 12,
            ForeColor = Tema.gloaccento,
            BackColor = Color.Transparent,
            Tag = "fisso",
            Font = new Font(SystemFonts.DefaultFont.FontFamily, 12, FontStyle.Bold)
        };
        // PreferredHeight is read after the bold font is set, so the vertical centring uses the
        // real text height.
        titolo.Top = (gloaltezzatestata - titolo.PreferredHeight) / 2;

        Button btnaiuto = new Button { Text = "?", Width = 44, Height = 44, Top = (gloaltezzatestata - 44) / 2, Anchor = AnchorStyles.Right | AnchorStyles.Top, Tag = "fisso", Font = new Font(SystemFonts.DefaultFont.FontFamily, 12, FontStyle.Bold) };
        Tema.bottonefnz(btnaiuto, Tema.globottoneneutro);
        // The position is computed from the current client width, and the right anchor then keeps
        // it 12 pixels from the right edge on resize.
        btnaiuto.Left = form.ClientSize.Width - 12 - btnaiuto.Width;
        btnaiuto.Click += (s, e) => Manuale.mostrafnz(form);   // apre il manuale

        // Stays null when no navigation action is passed, so such forms get no settings button.
        Button? btnimpostazioni = null;
        if (azionenavigazione != null)
        {
            // Pulsante delle impostazioni, a sinistra del manuale "?"
            int dimensione = 40;
            btnimpostazioni = new Button { Width = dimensione, Height = dimensione, Top = (gloaltezzatestata - dimensione) / 2, Anchor = AnchorStyles.Right | AnchorStyles.Top, Tag = "fisso" };
            Tema.bottonefnz(btnimpostazioni, Tema.globottoneneutro);
            // A 20-pixel gear inside a 40-pixel button; if drawing fails, the button shows a
            // small-font text instead.
            Image? img = creaimmagineingranaggiofnz(20);
            if (img != null) btnimpostazioni.Image = img;
            else { btnimpostazioni.Text = "Impostazioni"; btnimpostazioni.Font = new Font(SystemFonts.DefaultFont.FontFamily, 7.5f); }
            // Sits 8 pixels left of the help button; with a client width of 400 the help button is
            // at 344 and this one at 296.
            btnimpostazioni.Left = btnaiuto.Left - 8 - btnimpostazioni.Width;
            btnimpostazioni.Click += (s, e) => azionenavigazione();
        }

        Control? logo;
        Image? immagine = caricalogofnz();
        if (immagine != null)
        {
            int altLogo = 36;
            // Keeps the aspect ratio at a fixed height of 36, e.g. a 200 x 50 image becomes 144
            // pixels wide.
            int largLogo = immagine.Width * altLogo / immagine.Height;
            logo = new PictureBox
            {
                Image = immagine,
                SizeMode = PictureBoxSizeMode.Zoom,
                Width = largLogo,
                Height = altLogo,
                Cursor = Cursors.Hand,
                Tag = "fisso"
            };
        }
        else
        {
            logo = new Label
            {
                Text = "DorlaFen",
                AutoSize = true,
                Cursor = Cursors.Hand,
                ForeColor = Tema.gloaccento,
                BackColor = Color.Transparent,
                Tag = "fisso",
                Font = new Font(SystemFonts.DefaultFont.FontFamily, 12, FontStyle.Bold)
            };
        }
        // Both the picture and the fallback label open the site address.
        logo.Click += (s, e) => Aiuto.apriurlfnz(gloindirizzosito);
        Action centralogo = () =>
        {
            logo.Left = (testata.Width - logo.Width) / 2;
            logo.Top = (gloaltezzatestata - logo.Height) / 2;
        };
        // The header is docked to the top, so its width follows the form; re-centring on each
        // resize keeps the logo in the middle.
        testata.Resize += (s, e) => centralogo();

        testata.Controls.Add(titolo);
        testata.Controls.Add(logo);
        if (btnimpostazioni != null) testata.Controls.Add(btnimpostazioni);

        testata.Controls.Add(btnaiuto);
        // Called once now to place the logo before any resize occurs.
        centralogo();
        bordofnz(testata, false);

        form.Controls.Add(piede);
        form.Controls.Add(testata);

        // Applied last so the theme also reaches the controls just added; the flag is true only
        // for resizable forms.
        Tema.applicafnz(form, form.FormBorderStyle == FormBorderStyle.Sizable);
    }
}
