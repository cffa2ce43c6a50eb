/*
 * Shows a fixed-size dialog that lists the devices returned by the "fidatielenco" call and lets
 * the user delete one or all of them through "fidatielimina". Each list item is a two-string
 * array, and gloidentificativi keeps the matching ids at the same positions, so the selected index
 * picks the id to send. Loading starts once the form is shown. Each deletion reloads the whole
 * list before it reports the outcome in the status label.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace NorleLin
{
    // Gestione dei dispositivi fidati
    class FormFidati : Form
    {
        ListBox gloelenco;
        Label glomessaggio;
        /// <summary>
        /// Ids run parallel to gloelenco.Items. Both are cleared and filled together in caricafnz,
        /// so position i in one always matches position i in the other.
        /// </summary>
        List<string> gloidentificativi = new List<string>();
        public FormFidati()
        {
            Icon = Cornice.iconafnz() ?? Icon;
            Text = "Dispositivi fidati"; ClientSize = new Size(420, 300);
            FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false;
            MinimizeBox = false; StartPosition = FormStartPosition.CenterScreen;
            gloelenco = new ListBox { Left = 12, Top = 12, Width = 396, Height = 200,
                IntegralHeight = false, DrawMode = DrawMode.OwnerDrawFixed, ItemHeight = 44 };
            gloelenco.DrawItem += disegnadispositivofnz;
            Button elimina = new Button { Text = "Elimina selezionato", Left = 12, Top = 220, Width = 150 };
            elimina.Click += async (s, e) =>
            {
                if (gloelenco.SelectedIndex < 0) { glomessaggio.Text = "Seleziona un dispositivo."; return; }
                // The index is read before the await, so the id belongs to the row that was
                // selected when the button was clicked.
                await eliminafnz(gloidentificativi[gloelenco.SelectedIndex]);
            };
            Button elimina_tutti = new Button { Text = "Elimina tutti", Left = 170, Top = 220, Width = 120 };
            elimina_tutti.Click += async (s, e) =>
            {
                if (gloidentificativi.Count == 0) return;
                if (!Tema.confermafnz(this, "Eliminare tutti i dispositivi fidati?")) return;
                // The literal "tutti" is sent in place of a device id.
                await eliminafnz("tutti");
            };
            Button chiudi = new Button { Text = "Chiudi", Left = 298, Top = 220, Width = 110, DialogResult = DialogResult.Cancel };
            glomessaggio = new Label { Left = 12, Top = 256, Width = 396, Height = 36 };
            Controls.Add(gloelenco); Controls.Add(elimina); Controls.Add(elimina_tutti);
            Controls.Add(chiudi); Controls.Add(glomessaggio);
            CancelButton = chiudi; Cornice.applicafnz(this);
            // Waiting for Shown puts the window on screen before the network call runs.
            Shown += async (s, e) => await caricafnz();
        }
        // Carica l'elenco: ogni dispositivo e' un rigo con nome e ultimo uso.
        async Task caricafnz()
        {
            var r = await Rete.chiamafnz("fidatielenco");
            // Both collections are emptied before the outcome is checked, so a failed call leaves
            // an empty list rather than stale rows.
            gloelenco.Items.Clear(); gloidentificativi.Clear();
            if (!Rete.okfnz(r))
            {
                glomessaggio.Text = r["errore"] != null ? r["errore"].ToString() : "Errore."; return;
            }
            foreach (var d in (JsonArray)r["dispositivi"])
            {
                // Each item is a string[] holding the label and the last-use text.
                // disegnadispositivofnz casts the item back and reads positions 0 and 1.
                gloidentificativi.Add(d["id"].ToString());
                gloelenco.Items.Add(new[] { d["etichetta"].ToString(),
                    "Ultimo uso: " + datafnz((long)d["ultimouso"]) });
            }
            // When devices are found, the label keeps its previous text. eliminafnz writes its own
            // outcome after this reload.
            if (gloidentificativi.Count == 0) glomessaggio.Text = "Nessun dispositivo fidato.";
        }
        // Rigo del dispositivo fidato: nome e data dell'ultimo uso, evidenziato se selezionato.
        void disegnadispositivofnz(object mittente, DrawItemEventArgs e)
        {
            // DrawItem can arrive with index -1, for example on an empty list, so out-of-range
            // indexes are skipped.
            if (e.Index < 0 || e.Index >= gloelenco.Items.Count) return;
            string[] d = (string[])gloelenco.Items[e.Index];
            bool scelto = (e.State & DrawItemState.Selected) != 0;
            using (var fondo = new SolidBrush(Tema.gloareascura)) e.Graphics.FillRectangle(fondo, e.Bounds);
            // The card is inset 4 px at the sides and 3 px at the top and bottom. In a 44-pixel
            // row it is 36 px high, which fits the title (offset 3, height 18) and the note
            // (offset 20, height 16).
            Rectangle r = new Rectangle(e.Bounds.X + 4, e.Bounds.Y + 3, e.Bounds.Width - 8, e.Bounds.Height - 6);
            using (var sfondo = new SolidBrush(scelto ? Tema.glosepatore : Tema.glosfondoinput))
            using (var bordo = new Pen(scelto ? Tema.gloaccento : Tema.globordoinput))
            using (var grassetto = new Font(gloelenco.Font, FontStyle.Bold))
            {
                e.Graphics.FillRectangle(sfondo, r);
                // One pixel is taken off the width and height so the outline stays inside the
                // filled card.
                e.Graphics.DrawRectangle(bordo, r.X, r.Y, r.Width - 1, r.Height - 1);
                // NoPrefix stops an '&' in a device label from being treated as a mnemonic marker.
                TextRenderer.DrawText(e.Graphics, d[0], grassetto,
                    new Rectangle(r.X + 8, r.Y + 3, r.Width - 16, 18), Tema.glotesto, TextFormatFlags.NoPrefix);
                TextRenderer.DrawText(e.Graphics, d[1], gloelenco.Font,
                    new Rectangle(r.X + 8, r.Y + 20, r.Width - 16, 16), Tema.glonota, TextFormatFlags.NoPrefix);
            }
        }
        // Data dell'ultimo uso nel formato locale; "mai" se il dispositivo non e' mai stato usato.
        static string datafnz(long secondi)
        {
            // Zero or a negative value gives "mai". A positive count is read as Unix seconds,
            // converted to local time and formatted with the culture's short "g" pattern.
            return secondi > 0 ? DateTimeOffset.FromUnixTimeSeconds(secondi).LocalDateTime.ToString("g") : "mai";
        }
        async Task eliminafnz(string id)
        {
            var r = await Rete.chiamafnz("fidatielimina", new JsonObject { ["id"] = id });
            // The list is reloaded before the message is set, so the deletion outcome replaces any
            // text the reload wrote, such as "Nessun dispositivo fidato.".
            await caricafnz();
            glomessaggio.Text = Rete.okfnz(r) ? "Eliminato."
                : (r["errore"] != null ? r["errore"].ToString() : "Errore.");
        }
    }
}
