/*
 * Stores a token and a password for each server/user pair in one JSON file in the roaming
 * application data folder. Each value is encrypted with the Windows DPAPI for the current user
 * through direct crypt32 calls, then saved as a marker followed by Base64. Keys are the trimmed,
 * lower-cased server and user joined by "|", and passwords carry an extra "psw|" prefix, so both
 * kinds share one file. Every read reloads the file and every save rewrites the whole object.
 * Failures are swallowed: reads return an empty string and saves leave the file as it was.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;

namespace NorleLin;

// Memoria delle credenziali fidate, protetta da Windows: il file e' cifrato a nome di questo
// utente di Windows, quindi non e' leggibile ne' dagli altri account ne' da chi copia il file.
// Non usa niente di esterno: e' la stessa DPAPI offerta dallo stesso Windows, chiamata qui direttamente.
internal static class Fidato
{
    /// <summary>
    /// Read strips this prefix with Replace before decoding the Base64.
    /// </summary>
    private static string glomarcatore = "DPAPI:";          // segna i campi gia' cifrati nel file

    /// <summary>
    /// Same layout as the DPAPI data blob: a byte count followed by a pointer.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct BloccoDati
    {
        public int cbData;
        public nint pbData;
    }

    [DllImport("kernel32.dll", EntryPoint = "LocalFree")]
    private static extern nint LocalFree(nint memoria);

    // Cifra o decifra un blocco di byte con la DPAPI legata all'utente corrente di Windows.
    private static byte[]? trasformafnz(byte[] ingresso, bool proteggi)
    {
        // DPAPI takes a pointer, so the input is copied into unmanaged memory, which the finally
        // block frees whatever the outcome.
        BloccoDati bloccoIn = new BloccoDati { cbData = ingresso.Length, pbData = Marshal.AllocHGlobal(ingresso.Length) };
        try
        {
            Marshal.Copy(ingresso, 0, bloccoIn.pbData, ingresso.Length);
            bool ok = proteggi
                ? CryptProtectData(ref bloccoIn, "NorleLin", IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, 0, out BloccoDati bloccoOut)
                : CryptUnprotectData(ref bloccoIn, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, 0, out bloccoOut);
            // A failed call returns null; readers then return an empty string and savers skip the
            // write.
            if (!ok) return null;
            byte[] uscita = new byte[bloccoOut.cbData];
            Marshal.Copy(bloccoOut.pbData, uscita, 0, bloccoOut.cbData);
            // The output buffer is allocated by the system call and released here with LocalFree
            // after its bytes are copied out.
            LocalFree(bloccoOut.pbData);
            return uscita;
        }
        finally
        {
            Marshal.FreeHGlobal(bloccoIn.pbData);
        }
    }

    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CryptProtectData(ref BloccoDati dati, string descrizione, nint entropia, nint riservato, nint prompt, int flag, out BloccoDati uscita);

    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CryptUnprotectData(ref BloccoDati dati, nint descrizione, nint entropia, nint riservato, nint prompt, int flag, out BloccoDati uscita);

    private static string percorsofnz() =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "NorleLin", "cfg_fidato_NorleLin.json");

    /// <summary>
    /// Trims and lower-cases both parts, so " Srv " and "USER" give "srv|user" and differently
    /// typed inputs find the same entry.
    /// </summary>
    private static string chiavefnz(string server, string utente) => server.Trim().ToLowerInvariant() + "|" + utente.Trim().ToLowerInvariant();

    private static JsonObject caricafnz()
    {
        // A missing or malformed file, or a root that isn't an object, gives an empty object, so
        // the next save rewrites the file from scratch.
        try { return JsonNode.Parse(File.ReadAllText(percorsofnz())) as JsonObject ?? new JsonObject(); }
        catch (Exception) { return new JsonObject(); }
    }

    private static string leggivalorefnz(string chiave)
    {
        try
        {
            JsonNode? nodo = caricafnz()[chiave];
            if (nodo == null) return "";
            // A node that isn't a string, or has bad Base64, throws and lands in the catch, which
            // returns an empty string.
            byte[]? chiaro = trasformafnz(Convert.FromBase64String(((string)nodo!).Replace(glomarcatore, "")), false);
            return chiaro == null ? "" : System.Text.Encoding.UTF8.GetString(chiaro);
        }
        catch (Exception) { return ""; }
    }

    private static void salvavalorefnz(string chiave, string valore)
    {
        try
        {
            JsonObject dati = caricafnz();
            // An empty or null value deletes the entry instead of storing an encrypted empty
            // string.
            if (string.IsNullOrEmpty(valore)) { dati.Remove(chiave); }
            else
            {
                byte[]? cifrato = trasformafnz(System.Text.Encoding.UTF8.GetBytes(valore), true);
                if (cifrato == null) return;
                dati[chiave] = glomarcatore + Convert.ToBase64String(cifrato);
            }
            // Creates the folder if needed before the first write.
            Directory.CreateDirectory(Path.GetDirectoryName(percorsofnz())!);
            File.WriteAllText(percorsofnz(), dati.ToJsonString());
        }
        catch (Exception) { }
    }

    public static string leggifnz(string server, string utente)
    {
        return leggivalorefnz(chiavefnz(server, utente));
    }

    public static void salvafnz(string server, string utente, string token)
    {
        salvavalorefnz(chiavefnz(server, utente), token);
    }

    public static string leggipasswordfnz(string server, string utente)
    {
        // The "psw|" prefix keeps the password apart from the token stored under the same
        // server/user pair.
        return leggivalorefnz("psw|" + chiavefnz(server, utente));
    }

    public static void salvapasswordfnz(string server, string utente, string password)
    {
        salvavalorefnz("psw|" + chiavefnz(server, utente), password);
    }
}
