/*
 * Builds the tray menu: a disabled status item returned through the out parameter, items that call
 * the caller's delegates, and a logo painted in the left margin. An invisible spacer at the bottom
 * is resized on each opening so the menu is tall enough for the scaled logo, which the paint code
 * bottom-aligns. tooltipfnz cuts text to the tooltip limit.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace NorleLin;

// Menu nell'area di notifica
internal sealed class MenuTrayConLogo : ContextMenuStrip
{
    public Image Logo;

    // Disegna il logo nel margine sinistro, allineato in basso
    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        if (Logo == null)
        {
            return;
        }
        // The logo is scaled to the width of the left padding; with no padding nothing is drawn.
        int m = Padding.Left;
        if (m <= 0)
        {
            return;
        }
        // For example, a 24-pixel margin and a 100x400 logo give scala 0.24 and h 96; if 96
        // exceeded the menu height, the logo would instead be scaled to that height, narrowing its
        // width.
        float scala = (float)m / Logo.Width;
        int h = (int)(Logo.Height * scala);
        if (h > Height)
        {
            scala = (float)Height / Logo.Height;
            m = (int)(Logo.Width * scala);
            h = (int)(Logo.Height * scala);
        }
        int y = Height - h;
        if (y < 0)
        {
            y = 0;
        }
        e.Graphics.DrawImage(Logo, new Rectangle(0, y, m, h));
    }
}

// Spaziatore senza decorazioni, da regolare alla sua altezza
internal sealed class MenuTraySpaziatore : ToolStripSeparator
{
    /// <summary>
    /// Without a base call, no separator line is drawn.
    /// </summary>
    protected override void OnPaint(PaintEventArgs e)
    {
        // Invisibile, serve solo a dare l'altezza giusta al logo
    }
}

internal static class Tray
{
    // Limite della tooltip di windows
    public static int glotooltipmax = 63;

    // Menu dell'icona vicino all'orologio
    public static MenuTrayConLogo menufnz(Action mostra, Action impostazioni, Action esci, out ToolStripMenuItem stato)
    {
        MenuTrayConLogo menu = new MenuTrayConLogo();
        Tema.menufnz(menu);
        menu.ShowImageMargin = true;
        Image logo = Cornice.caricalogofnz();
        if (logo != null)
        {
            // Rotates the loaded image in place, turning a horizontal logo into a vertical strip.
            logo.RotateFlip(RotateFlipType.Rotate270FlipNone);
        }
        menu.Logo = logo;
        stato = new ToolStripMenuItem("Avvio in corso...");
        stato.Enabled = false;
        stato.ForeColor = Tema.glonota;
        menu.Items.Add(stato);
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Mostra storico (Ctrl+Alt+V)", null, (s, e) => mostra());
        menu.Items.Add("Impostazioni", null, (s, e) => impostazioni());
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Esci", null, (s, e) => esci());

        MenuTraySpaziatore spaziatore = new MenuTraySpaziatore();
        spaziatore.AutoSize = false;
        // Starts at 1 pixel; the Opening handler sets its real height.
        spaziatore.Size = new Size(1, 1);
        menu.Items.Add(spaziatore);

        menu.Opening += (s, e) =>
        {
            if (logo == null)
            {
                return;
            }
            if (menu.Padding.Left <= 0)
            {
                return;
            }
            float scala = (float)menu.Padding.Left / logo.Width;
            int cavita = (int)Math.Ceiling(logo.Height * scala);
            // Example: a 24-pixel margin and a 100x400 logo give cavita 96; a 90-pixel menu with a
            // 1-pixel spacer gives sotto 89, so extra becomes 7.
            int sotto = menu.Height - spaziatore.Height;
            int extra = cavita - sotto;
            if (extra < 1)
            {
                extra = 1;
            }
            if (spaziatore.Height != extra)
            {
                spaziatore.Size = new Size(1, extra);
                // Layout is redone only when the height changes, so the menu's height includes the
                // new spacer.
                menu.PerformLayout();
            }
        };
        return menu;
    }

    // Tooltip per l'icona nel vassoio: troncata al limite di windows
    public static string tooltipfnz(string testo)
    {
        if (testo.Length > glotooltipmax)
        {
            // A 70-character text becomes its first 60 characters plus "...", exactly 63; a null
            // text throws.
            return testo.Substring(0, glotooltipmax - 3) + "...";
        }
        return testo;
    }
}
