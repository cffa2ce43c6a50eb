using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows.Forms;

namespace NorleLin;

/// <summary>
/// Funzioni di servizio comuni alle maschere: configurazione, browser e richieste di testo.
/// </summary>
internal static class Aiuto
{
    /// <summary>Versione di questa applicazione, letta da app.json.</summary>
    public static string versionefnz()
    {
        try
        {
            JsonNode? i = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "app.json")));
            // An empty string is returned when the file is missing, unreadable or has no
            // "versione".
            return i?["versione"] != null ? i["versione"]!.ToString() : "";
        }
        catch (Exception) { return ""; }
    }

    // Dove stanno i dati dell'utente:
    // ogni utente di Windows ha la propria configurazione.
    public static string percorsocfgfnz()
    {
        // The path sits under the roaming AppData folder.
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "NorleLin", "cfg_utente_NorleLin.json");
    }

    public static JsonObject caricacfgfnz()
    {
        try
        {
            // Missing, corrupt or non-object content gives an empty object, so callers only need
            // to check for absent keys.
            return JsonNode.Parse(File.ReadAllText(percorsocfgfnz())) as JsonObject ?? new JsonObject();
        }
        catch (Exception)
        {
            return new JsonObject();
        }
    }

    /// <summary>
    /// L'ultimo indirizzo e il nome utente dell'accesso, perché alla prossima
    /// apertura non andrebbero scritti da capo. La password non si salva qui:
    /// passa da Fidato, e solo se chi ha scelto memorizza.
    /// </summary>
    public static void salvacfgfnz(string server, string utente)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(percorsocfgfnz())!);
            // The file is overwritten whole and holds only these two keys. Anything else in it is
            // lost.
            File.WriteAllText(percorsocfgfnz(), new JsonObject { ["server"] = server, ["utente"] = utente }.ToJsonString());
        }
        catch (Exception)
        {
            // Senza memoria l'accesso manuale funziona lo stesso.
        }
    }

    /// <summary>
    /// Apre un indirizzo sul browser.
    /// </summary>
    public static void apriurlfnz(string indirizzo)
    {
        try
        {
            // UseShellExecute lets Windows pick the handler for the string. This is how a URL
            // opens in the default browser.
            Process.Start(new ProcessStartInfo(indirizzo) { UseShellExecute = true });
        }
        catch (Exception)
        {
            // Il browser predefinito potrebbe non esserci: l'utente legge lo stesso.
        }
    }

    public static Label etichettafnz(string testo, int x, int y, int larghezza)
    {
        return new Label { Text = testo, Left = x, Top = y, Width = larghezza, AutoSize = false, Height = 20 };
    }

    /// <summary>
    /// Chiede la password attuale; null se ci si ferma.
    /// </summary>
    public static string? chiedipasswordfnz(string titolo)
    {
        return chiedinuovotestofnz(titolo, "Password attuale:", true);
    }

    /// <summary>
    /// Chiede una stringa (normale o segreta). null se ci si ferma; testo
    /// vuoto se si conferma senza nulla.
    /// </summary>
    public static string? chiedinuovotestofnz(string titolo, string domanda, bool segreto)
    {
        using Form maschera = new() { Text = titolo, ClientSize = new System.Drawing.Size(320, 110), FormBorderStyle = FormBorderStyle.FixedDialog, StartPosition = FormStartPosition.CenterParent, MaximizeBox = false, MinimizeBox = false };
        TextBox txt = new() { Left = 12, Top = 36, Width = 296, UseSystemPasswordChar = segreto };
        // The password box gets a fixed Name and an AccessibleName, so assistive and automation
        // tools can find it.
        if (segreto) { txt.Name = "txtPassword"; txt.AccessibleName = domanda; }
        Button ok = new() { Text = "OK", Left = 150, Top = 72, Width = 75, DialogResult = DialogResult.OK };
        Button annulla = new() { Text = "Annulla", Left = 233, Top = 72, Width = 75, DialogResult = DialogResult.Cancel };
        maschera.Controls.Add(etichettafnz(domanda, 12, 12, 296));
        maschera.Controls.Add(txt);
        maschera.Controls.Add(ok);
        maschera.Controls.Add(annulla);
        maschera.AcceptButton = ok;
        maschera.CancelButton = annulla;
        Tema.applicafnz(maschera, true);
        // Cancel, Esc or closing the window give null. OK or Enter give the text, possibly empty.
        return maschera.ShowDialog() == DialogResult.OK ? txt.Text : null;
    }

    // Rimando all'applicazione per condividere anche i file.
    public static string gloavvisoshare = "Per condividere anche i file usa DorlaFenShare (Windows e Android).";
    public static string gloindirizzoshare = "https://dorlafen.example/share/";
}
