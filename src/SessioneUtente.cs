/*
 * Static session values shared and writable across the program; they start empty, zero, null or at
 * the defaults shown.
 */
namespace NorleLin;

// Sessione dell'utente: condivisa da tutto il programma
internal static class SessioneUtente
{
    public static string gloutente = "";
    public static string gloruolo = "";
    public static byte[] glosale = new byte[0];
    public static int gloiterazioni = 0;
    public static byte[] glochiavedati = null;
    public static int glomaxvalori = 20;
    public static bool glosalvasensibili = false;
    public static bool glototpattivo = false;
    public static int glolimiteextra = 10;
}
