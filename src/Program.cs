/*
 * Allows one running copy through a named mutex, shows the login dialog, and only after an OK
 * result runs the tray context until the application exits.
 */
using System;
using System.Threading;
using System.Windows.Forms;

namespace NorleLin;

// Punto d'ingresso del programma: si avvia, impedisce altre copie e apre il contesto
internal static class NorleLinBase
{
    [STAThread]
    private static void Main()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        bool primaistanza;
        // Only the process that creates the mutex gets primaistanza true; the Global prefix makes
        // the name visible across user sessions.
        Mutex mutex = new Mutex(true, @"Global\NorleLin_istanzaunica", out primaistanza);
        if (!primaistanza)
        {
            Tema.messaggiofnz(null, "NorleLin e' gia' in esecuzione: usa l'icona vicino all'orologio.",
                0, "OK");
            return;
        }
        try
        {
            using (FormAccesso accesso = new FormAccesso())
            {
                // Any result other than OK exits here, and the finally below still releases the
                // mutex.
                if (accesso.ShowDialog() != DialogResult.OK)
                {
                    return;
                }
            }
            Application.Run(new ContestoAppunti());
        }
        catch (Exception ecc)
        {
            Tema.messaggiofnz(null, "Errore imprevisto: " + ecc.Message, 2, "OK");
        }
        finally
        {
            mutex.ReleaseMutex();
        }
    }
}
