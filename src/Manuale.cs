/*
 * Shows a modal, resizable dialog with one button for each manual section and a hidden text label
 * below it. Clicking a button works as an accordion: every body is hidden and every button title
 * reset, then the clicked body is shown unless it was already open. The texts come from
 * Cornice.glosezionimanuale.
 */
using System.Text.Json;
using System.Windows.Forms;

namespace NorleLin;

// Manuale d'uso: si apre dal "?" su ogni finestra, toccando un argomento mostra la spiegazione.
// I testi stanno nella Cornice (glosezionimanuale).
internal static class Manuale
{
    public static void mostrafnz(Form padre)
    {
        using Form finestra = new Form();
        finestra.Text = "Manuale";
        finestra.ClientSize = new Size(440, 460);
        finestra.StartPosition = FormStartPosition.CenterParent;
        finestra.MinimizeBox = false;
        finestra.MaximizeBox = false;
        finestra.FormBorderStyle = FormBorderStyle.Sizable;

        FlowLayoutPanel elenco = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            AutoScroll = true,
            Padding = new Padding(8)
        };

        // 424 is the 440-pixel client width minus 16 pixels of padding; removing the scrollbar
        // width and 4 more stops horizontal scrolling. With a 17-pixel scrollbar this gives 403.
        int largo = 424 - SystemInformation.VerticalScrollBarWidth - 4;
        var intestazioni = new System.Collections.Generic.List<Button>();
        var corpi = new System.Collections.Generic.List<Label>();

        foreach (string[] riga in Cornice.glosezionimanuale)
        {
            Button intestazione = new Button { Text = "[+]  " + riga[0], Width = largo, Height = 38 };
            intestazione.TextAlign = ContentAlignment.MiddleLeft;
            intestazione.Margin = new Padding(0, 8, 0, 0);

            Label corpo = new Label
            {
                Text = riga[1],
                AutoSize = true,
                MaximumSize = new Size(largo - 16, 0),
                Margin = new Padding(8, 4, 0, 4),
                Visible = false
            };

            intestazioni.Add(intestazione);
            corpi.Add(corpo);

            string titolo = riga[0];
            intestazione.Click += (s, e) =>
            {
                // Read before the reset loop, which also hides this body; clicking an open section
                // therefore just closes it.
                bool aprire = !corpo.Visible;
                for (int i = 0; i < corpi.Count; i++)
                {
                    corpi[i].Visible = false;
                    // Titles are rebuilt by index from the same array, so the lists must stay in
                    // that array's order.
                    intestazioni[i].Text = "[+]  " + Cornice.glosezionimanuale[i][0];
                }
                if (aprire)
                {
                    corpo.Visible = true;
                    intestazione.Text = "[-]  " + titolo;
                }
            };

            elenco.Controls.Add(intestazione);
            elenco.Controls.Add(corpo);
        }

        finestra.Controls.Add(elenco);
        Tema.applicafnz(finestra, false);
        finestra.ShowDialog(padre);
    }
}
