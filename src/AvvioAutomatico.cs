using System;
using Microsoft.Win32;

namespace NorleLin;

// Avvio automatico con l'accesso a Windows
internal static class AvvioAutomatico
{
    // Chiave e nome della voce nel registro
    private static string glochiave = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private static string glonomevoce = "NorleLin";

    // Comando da scrivere nel registro
    private static string comandofnz()
    {
        // Quoted so a path with spaces is read as one command.
        return "\"" + Environment.ProcessPath + "\"";
    }

    // True se l'avvio automatico è attivo per questo programma
    public static bool attivofnz()
    {
        try
        {
            using (RegistryKey chiave = Registry.CurrentUser.OpenSubKey(glochiave))
            {
                string valore = chiave == null ? null : chiave.GetValue(glonomevoce) as string;
                // Active only when the value matches this executable's path, ignoring case; an
                // entry left by a copy in another folder counts as inactive.
                return valore != null && string.Equals(valore, comandofnz(), StringComparison.OrdinalIgnoreCase);
            }
        }
        catch (Exception)
        {
            // Any registry error counts as inactive.
            return false;
        }
    }

    // Attiva o disattiva l'avvio automatico: true se l'operazione è riuscita
    public static bool impostafnz(bool attiva)
    {
        try
        {
            // CreateSubKey opens the key and creates it if absent, so the first enable works.
            using (RegistryKey chiave = Registry.CurrentUser.CreateSubKey(glochiave))
            {
                if (attiva)
                {
                    chiave.SetValue(glonomevoce, comandofnz());
                }
                else
                {
                    // false: deleting an absent value is not an error.
                    chiave.DeleteValue(glonomevoce, false);
                }
            }
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }
}
