/*
 * Tests AscoltatoreAppunti and Tastiera on a live desktop, using the external xclip and xdotool
 * commands to change the clipboard and press keys. Objects are created, registered and disposed on
 * the FiloInterfaccia UI thread, while event handlers count events in captured locals that the
 * test thread polls.
 */
using System.Diagnostics;
using NorleLin;

namespace NorleLin.Tests;

public class AscoltatoreTests
{
    /// <summary>
    /// Starts the process without a shell. Any input is written to stdin, which is then closed so
    /// the command sees end of input. It waits up to 10 seconds.
    /// </summary>
    internal static void comandofnz(string programma, string argomenti, string? ingresso = null)
    {
        var info = new ProcessStartInfo(programma, argomenti) { UseShellExecute = false, RedirectStandardInput = ingresso != null };
        using var p = Process.Start(info)!;
        if (ingresso != null) { p.StandardInput.Write(ingresso); p.StandardInput.Close(); }
        p.WaitForExit(10000);
    }

    [Fact]
    public void copia_e_scorciatoia_arrivano_alla_finestra_nascosta()
    {
        using var ui = new FiloInterfaccia();
        int cambiati = 0, tasti = 0;
        var ascoltatore = ui.esegui(() =>
        {
            var a = new AscoltatoreAppunti();
            a.Cambiato += () => cambiati++;
            a.TastoRapido += () => tasti++;
            return a;
        });
        try
        {
            // registratastofnz must return true before the Ctrl+Alt+V keystroke sent by xdotool
            // can raise TastoRapido.
            Assert.True(ui.esegui(() => ascoltatore.registratastofnz()));
            Thread.Sleep(300);
            comandofnz("xclip", "-selection clipboard", "copiato da xclip");
            ui.aspetta(() => cambiati > 0, "Cambiato dopo xclip");
            comandofnz("xdotool", "key ctrl+alt+v");
            ui.aspetta(() => tasti == 1, "TastoRapido dopo Ctrl+Alt+V");
        }
        finally
        {
            ui.esegui(() => ascoltatore.Dispose());
        }
    }

    [Fact]
    public void incolla_manda_ctrl_v_alla_finestra_sotto_il_puntatore()
    {
        using var ui = new FiloInterfaccia();
        var casella = ui.esegui(() =>
        {
            var f = new Form { StartPosition = FormStartPosition.Manual, Location = new Point(0, 0), Size = new Size(300, 120) };
            var t = new TextBox { Dock = DockStyle.Fill, Multiline = true };
            f.Controls.Add(t);
            f.Show();
            t.Focus();
            // The 300x120 form sits at screen origin, so the point (150,60) lies over the focused
            // text box.
            Cursor.Position = new Point(150, 60);
            Clipboard.SetText("incollato da Tastiera");
            return t;
        });
        Thread.Sleep(300);
        // Called from the test thread. The box only changes if the paste keystroke reaches the
        // window under the pointer.
        Tastiera.incollafnz();
        ui.aspetta(() => casella.Text == "incollato da Tastiera", "testo incollato");
    }
}
