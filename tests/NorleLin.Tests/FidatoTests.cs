/*
 * Checks that Fidato keeps a password and a trusted token for each server address and user in
 * separate slots. Lookups ignore letter case and surrounding spaces, and saving an empty password
 * removes only the password.
 */
using NorleLin;

namespace NorleLin.Tests;

public class FidatoTests
{
    // ApplicationData di Mono viene da XDG_CONFIG_HOME: una cartella nuova per la prova.
    internal static string cartellanuovafnz()
    {
        // Uses a unique temporary folder and points XDG_CONFIG_HOME at it, so each test starts
        // with no stored values.
        string cartella = Path.Combine(Path.GetTempPath(), "norlelin-prova-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(cartella);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", cartella);
        return cartella;
    }

    [Fact]
    public void password_e_token_restano_separati_e_si_tolgono_con_il_vuoto()
    {
        cartellanuovafnz();
        // The address has capitals and a trailing space, and the user has a leading space. Reading
        // back with lower case and different spacing must still find the password.
        Fidato.salvapasswordfnz("http://Server.example/api.php ", " Mario", "segreta-123");
        Assert.Equal("segreta-123", Fidato.leggipasswordfnz("http://server.example/api.php", "mario "));
        // No token has been saved yet, so the lookup returns an empty string rather than the
        // password.
        Assert.Equal("", Fidato.leggifnz("http://server.example/api.php", "mario"));

        Fidato.salvafnz("http://server.example/api.php", "mario", "token-fidato");
        Assert.Equal("token-fidato", Fidato.leggifnz("http://server.example/api.php", "mario"));
        Assert.Equal("segreta-123", Fidato.leggipasswordfnz("http://server.example/api.php", "mario"));

        // An empty password clears the password slot, while the token saved earlier stays.
        Fidato.salvapasswordfnz("http://server.example/api.php", "mario", "");
        Assert.Equal("", Fidato.leggipasswordfnz("http://server.example/api.php", "mario"));
        Assert.Equal("token-fidato", Fidato.leggifnz("http://server.example/api.php", "mario"));
    }
}
