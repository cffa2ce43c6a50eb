/*
 * Gives windows a uniform dark look. applicafnz colours the form, walks its control tree choosing
 * colours by control type, and can make a fixed dialog resizable in width. It also requests a dark
 * title bar once a window handle exists. Buttons are coloured by the role their text implies,
 * while a Tag of "fisso" excludes a control from restyling but not its children. messaggiofnz and
 * confermafnz build themed message boxes from these helpers, and menufnz gives context menus a
 * matching renderer.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace NorleLin
{
    // Aspetto scuro uniforme delle finestre
    static class Tema
    {
        /// <summary>
        /// The integer result of this Desktop Window Manager call is ignored by titlebarscurafnz.
        /// </summary>
        [DllImport("dwmapi.dll")]
        static extern int DwmSetWindowAttribute(IntPtr finestra, int attributo, ref int valore, int dimensione);
        // Barra del titolo scura.
        static void titlebarscurafnz(Form form)
        {
            // Any exception here is swallowed, so a failed call leaves the default title bar in
            // place and does not stop the form from opening.
            try
            {
                int valore = 1;
                DwmSetWindowAttribute(form.Handle, 20, ref valore, sizeof(int));
            }
            catch (Exception)
            {
            }
        }
        /// <summary>
        /// Color is a value type, so each control keeps the value it received when it was themed.
        /// Changing a field later affects only controls themed afterwards and code that reads the
        /// field while painting, such as the menu colour table.
        /// </summary>
        public static Color glosfondo = ColorTranslator.FromHtml("#1E1E26");
        public static Color glotitlebar = ColorTranslator.FromHtml("#2A2A36");
        public static Color gloareascura = ColorTranslator.FromHtml("#16161E");
        public static Color glosepatore = ColorTranslator.FromHtml("#3A3A4A");
        public static Color globordoinput = ColorTranslator.FromHtml("#4A4A5A");
        public static Color glosfondoinput = ColorTranslator.FromHtml("#2D2D37");
        public static Color glotesto = ColorTranslator.FromHtml("#C8C8D2");
        public static Color glotestoinput = ColorTranslator.FromHtml("#B8DEFF");
        public static Color gloaccento = ColorTranslator.FromHtml("#64C8FF");
        public static Color glonota = ColorTranslator.FromHtml("#8CC8FF");
        public static Color glook = ColorTranslator.FromHtml("#64C864");
        public static Color gloerrore = ColorTranslator.FromHtml("#E05555");
        public static Color gloavviso = ColorTranslator.FromHtml("#FFB432");
        public static Color globottoneprimario = ColorTranslator.FromHtml("#149650");
        public static Color globottonedistruttivo = ColorTranslator.FromHtml("#962828");
        public static Color globottoneneutro = ColorTranslator.FromHtml("#4A4A6A");
        public static Color glotestobottone = ColorTranslator.FromHtml("#FFFFFF");
        // Colore del bottone in base al ruolo del testo: azioni che distruggono in rosso,
        // azioni che proseguono in verde, il resto neutro. I bottoni marcati "fisso"
        // non passano da qui.
        static Color coloreruolofnz(string testo)
        {
            // Null text becomes empty. Empty text matches no role and yields the neutral colour.
            string t = (testo ?? "").Trim();
            string[] distruttivi = { "Elimina", "Disattiva", "Cancella", "Rimuovi" };
            string[] primari = { "Accedi", "Salva", "OK", "Conferma", "Attiva", "Togli", "Cambia" };
            // Destructive words are tested first and only as prefixes, so "Elimina selezionato",
            // "Elimina tutti" and even "Cancellare" all turn red. Primary words must be the whole
            // text or be followed by a space: "Salva tutto" is green, but "Salvataggio" is
            // neutral.
            foreach (string d in distruttivi)
                if (t.StartsWith(d, StringComparison.OrdinalIgnoreCase)) return globottonedistruttivo;
            foreach (string p in primari)
                if (t.Equals(p, StringComparison.OrdinalIgnoreCase) || t.StartsWith(p + " ", StringComparison.OrdinalIgnoreCase))
                    return globottoneprimario;
            return globottoneneutro;
        }
        /// <summary>
        /// Selected and pressed items use the separator colour for both ends of every gradient, so
        /// they render as flat fills.
        /// </summary>
        class TemaColori : ProfessionalColorTable
        {
            public override Color ToolStripDropDownBackground => glotitlebar;
            public override Color MenuBorder => glosepatore;
            public override Color MenuItemBorder => glosepatore;
            public override Color MenuItemSelected => glosepatore;
            public override Color MenuItemSelectedGradientBegin => glosepatore;
            public override Color MenuItemSelectedGradientEnd => glosepatore;
            public override Color MenuItemPressedGradientBegin => glosepatore;
            public override Color MenuItemPressedGradientMiddle => glosepatore;
            public override Color MenuItemPressedGradientEnd => glosepatore;
            public override Color MenuStripGradientBegin => glotitlebar;
            public override Color MenuStripGradientEnd => glotitlebar;
            public override Color ImageMarginGradientBegin => glotitlebar;
            public override Color ImageMarginGradientMiddle => glotitlebar;
            public override Color ImageMarginGradientEnd => glotitlebar;
            public override Color SeparatorDark => glosepatore;
            public override Color SeparatorLight => glosepatore;
        }
        class RendererMenu : ToolStripProfessionalRenderer
        {
            /// <summary>
            /// Square corners replace the default rounded ends of the strip.
            /// </summary>
            public RendererMenu() : base(new TemaColori()) { RoundedEdges = false; }
            protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
            {
                // Le voci spente mantengono il colore suo del menu, cosi' si legge che non sono attive.
                if (!e.Item.Enabled) e.TextColor = e.Item.ForeColor;
                base.OnRenderItemText(e);
            }
        }
        // Bottone piatto del colore dato, con un piccolo bordo per staccarlo dal fondo.
        // Il bottone spento passa al colore del separatore.
        public static void bottonefnz(Button b, Color colore)
        {
            // Turning off the visual-style background and using the flat style are what let the
            // custom BackColor and border show.
            b.UseVisualStyleBackColor = false;
            b.FlatStyle = FlatStyle.Flat;
            b.FlatAppearance.BorderColor = globordoinput;
            b.FlatAppearance.BorderSize = 1;
            // A button already disabled starts in the separator colour, as the handler below gives it.
            b.BackColor = b.Enabled ? colore : glosepatore;
            b.ForeColor = b.Enabled ? glotestobottone : glonota;
            b.Cursor = Cursors.Hand;
            // The handler captures the role colour, so a re-enabled button gets its colour back.
            // Each call to bottonefnz adds one more handler to the same button.
            b.EnabledChanged += (s, e) =>
            {
                b.BackColor = b.Enabled ? colore : glosepatore;
                b.ForeColor = b.Enabled ? glotestobottone : glonota;
            };
        }
        // Elementi fuori da tematizzafnz: conservano il colore assegnato, oggetto per oggetto.
        static bool fissofnz(Control c) { return c.Tag is string && (string)c.Tag == "fisso"; }
        // Scurisce in ricorsione l'intero albero dei controlli: i contenitori fanno il loro
        // giro e basta, il colore arriva ai controlli che portano testo o si colorano da soli.
        static void tematizzafnz(Control c)
        {
            if (!fissofnz(c))
            {
                // LinkLabel derives from Label, so it must be tested before the Label branch. The
                // last branch covers containers and the form itself, and PictureBox keeps its
                // colours. The anchor test cross-multiplies integers: with a parent 400 wide, a
                // 240-wide TextBox gives 2400 >= 2400 and stretches with the window, while a
                // 239-wide one does not.
                if (c is Button) bottonefnz((Button)c, coloreruolofnz(c.Text));
                else if (c is TextBox) { c.BackColor = glosfondoinput; c.ForeColor = glotestoinput; ((TextBox)c).BorderStyle = BorderStyle.FixedSingle; }
                else if (c is ListBox) { c.BackColor = gloareascura; c.ForeColor = glotesto; ((ListBox)c).BorderStyle = BorderStyle.FixedSingle; }
                else if (c is ComboBox) { c.BackColor = glosfondoinput; c.ForeColor = glotestoinput; ((ComboBox)c).FlatStyle = FlatStyle.Flat; }
                else if (c is NumericUpDown) { c.BackColor = glosfondoinput; c.ForeColor = glotestoinput; }
                else if (c is LinkLabel)
                { LinkLabel l = (LinkLabel)c; l.LinkColor = gloaccento; l.ActiveLinkColor = gloaccento;
                    l.VisitedLinkColor = gloaccento; l.ForeColor = glotesto; l.BackColor = Color.Transparent; }
                else if (c is Label || c is CheckBox || c is RadioButton) c.BackColor = Color.Transparent;
                else if (!(c is PictureBox)) { c.BackColor = glosfondo; c.ForeColor = glotesto; }
                // I riquadri di immissione e gli elenchi larghi almeno sei decimi del
                // contenitore si allargano con la finestra; i riquadri stretti ne stanno fuori.
                if ((c is TextBox || c is ListBox || c is ComboBox) && c.Dock == DockStyle.None && c.Parent != null
                    && c.Width * 10 >= c.Parent.ClientSize.Width * 6)
                    c.Anchor |= AnchorStyles.Right;
            }
            // Recursion runs for fisso controls too, so the children of an excluded panel are
            // still themed.
            foreach (Control f in c.Controls) tematizzafnz(f);
        }
        // Applica il tema alla finestra e, se richiesto, ne rende variabile la larghezza.
        public static void applicafnz(Form form, bool larghezzavariabile = false)
        {
            form.BackColor = glosfondo; form.ForeColor = glotesto;
            tematizzafnz(form);
            // Le finestre a larghezza fissa possono allargarsi fino al margine dello schermo.
            if (larghezzavariabile && form.FormBorderStyle == FormBorderStyle.FixedDialog)
            {
                // The minimum is the current size and the maximum keeps the current height, so
                // only the width can grow. The upper bound is the width of the whole virtual
                // screen, which spans every monitor.
                form.FormBorderStyle = FormBorderStyle.Sizable;
                form.MaximizeBox = false;
                form.MinimumSize = form.Size;
                form.MaximumSize = new Size(SystemInformation.VirtualScreen.Width, form.Height);
            }
            // The handler covers a handle that is created or recreated later. The direct call
            // covers a form whose handle already exists.
            form.HandleCreated += (s, e) => titlebarscurafnz(form);
            if (form.IsHandleCreated) titlebarscurafnz(form);
        }
        // Messaggi con i colori del tema: Informazione accento, Avviso giallo, Errore rosso.
        // Restituisce l'indice del pulsante scelto.
        public static int messaggiofnz(IWin32Window proprietario, string testo, int categoria, params string[] pulsanti)
        {
            // A null or empty button list becomes a single "OK".
            if (pulsanti == null || pulsanti.Length == 0) pulsanti = new[] { "OK" };
            // Category 2 is an error, 1 is a warning, and any other value is information.
            Color colore = categoria == 2 ? gloerrore : categoria == 1 ? gloavviso : gloaccento;
            string intestazione = categoria == 2 ? "Errore" : categoria == 1 ? "Avviso" : "Informazione";
            // The last index is the default. It is returned when the box is closed from the title
            // bar, and also when Escape clicks the last button, which is the CancelButton.
            int risultato = pulsanti.Length - 1;
            using (Form f = new Form())
            {
                f.Text = "NorleLin"; f.Icon = Cornice.iconafnz() ?? f.Icon;
                f.FormBorderStyle = FormBorderStyle.FixedDialog; f.StartPosition =
            proprietario == null ? FormStartPosition.CenterScreen : FormStartPosition.CenterParent;
                f.MinimizeBox = false; f.MaximizeBox = false; f.ShowInTaskbar = false;
                int larghezza = 360;
                Size misura = TextRenderer.MeasureText(testo, f.Font, new Size(larghezza, 0), TextFormatFlags.WordBreak);
                // Each button takes 100 px plus a 12 px gap. Two buttons need 236, so the width
                // stays at 360 and the client width becomes 392. Four buttons need 460, giving
                // 492.
                int totale = pulsanti.Length * 112 + 12;
                int largh = Math.Max(larghezza, totale) + 32;
                // The height is the body's top (48), plus the measured text, a 20 px gap, the 34
                // px button row and a 16 px bottom margin. Text measured at 15 px gives 133.
                f.ClientSize = new Size(largh, 48 + misura.Height + 20 + 34 + 16);
                // The stripe and the heading are marked fisso so tematizzafnz keeps their category
                // colour. The body label is not marked, so it becomes transparent.
                Panel riga = new Panel { Left = 0, Top = 0, Width = largh, Height = 4, BackColor = colore, Tag = "fisso" };
                Label intesta = new Label { Text = intestazione, Left = 16, Top = 16, AutoSize = true,
                    ForeColor = colore, Font = new Font("Segoe UI", 10, FontStyle.Bold), Tag = "fisso" };
                Label corpo = new Label { Text = testo, Left = 16, Top = 48, Width = largh - 32,
                    Height = misura.Height + 4, ForeColor = glotesto };
                f.Controls.Add(riga); f.Controls.Add(intesta); f.Controls.Add(corpo);
                int fine = largh - 16;
                // Buttons are placed from right to left. With width 392 and two buttons, fine
                // starts at 376, the last button goes at 276, and the first at 164.
                for (int j = pulsanti.Length - 1; j >= 0; j--)
                {
                    // A copy is needed because every lambda created in a for loop shares the
                    // single loop variable j.
                    int indice = j;
                    fine -= 100;
                    Button b = new Button { Text = pulsanti[j], Left = fine, Top = f.ClientSize.Height - 16 - 34,
                        Width = 100, Height = 34, Tag = "fisso" };
                    // Being fisso, these buttons keep this colour (green for the first, neutral
                    // for the rest) instead of a text-based role colour.
                    bottonefnz(b, j == 0 ? globottoneprimario : globottoneneutro);
                    b.Click += (s, e) => { risultato = indice; f.DialogResult = DialogResult.OK; f.Close(); };
                    f.Controls.Add(b);
                    // Enter clicks the first button and Escape clicks the last. With a single
                    // button, both keys click the same one.
                    if (j == 0) f.AcceptButton = b;
                    if (j == pulsanti.Length - 1) f.CancelButton = b;
                    fine -= 12;
                }
                // Theming happens before ShowDialog, so the first paint is already dark.
                // ShowDialog blocks until a button or the close box ends the dialog, and then the
                // form is disposed.
                applicafnz(f); f.ShowDialog(proprietario);
            }
            return risultato;
        }
        public static bool confermafnz(IWin32Window proprietario, string testo)
        {
            // Only "Si'" at index 0 returns true. "Annulla", Escape and closing the box all give
            // index 1.
            return messaggiofnz(proprietario, testo, 1, "Si'", "Annulla") == 0;
        }
        // Menu contestuale con i colori del tema
        public static void menufnz(ContextMenuStrip menu)
        {
            menu.Renderer = new RendererMenu(); menu.ShowImageMargin = false;
            menu.BackColor = glotitlebar; menu.ForeColor = glotesto;
            // Each time the menu opens, enabled items are reset to the theme text colour. Disabled
            // items keep their own ForeColor, which RendererMenu uses for their text.
            menu.Opening += (s, e) =>
            {
                foreach (ToolStripItem voce in menu.Items)
                    if (voce.Enabled) voce.ForeColor = glotesto;
            };
        }
    }
}
