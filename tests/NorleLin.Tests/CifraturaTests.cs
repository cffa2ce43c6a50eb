/*
 * Checks the Cifratura helpers in two ways. The first test derives key material from a password, a
 * fixed salt and 1000 iterations, and compares the auth value, the key-encryption key and a
 * decrypted message against values computed elsewhere. The second test encrypts with a random
 * 32-byte key and decrypts the result back. It then expects a CryptographicException both for a
 * payload with one altered bit and for a payload that is too short.
 */
using System.Security.Cryptography;
using System.Text;
using NorleLin;

// Il programma tiene la sessione in campi statici: le prove girano una alla volta.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NorleLin.Tests;

public class CifraturaTests
{
    /// <summary>
    /// The salt is the bytes 0 to 15. It is fixed so that the derivation gives the same output on
    /// every run and can be compared with the values computed elsewhere.
    /// </summary>
    private static readonly byte[] glosale = Enumerable.Range(0, 16).Select(i => (byte)i).ToArray();

    // Valori calcolati fuori da questo codice (PBKDF2-HMAC-SHA256 e AES-GCM di un'altra libreria).
    [Fact]
    public void derivazione_e_decifratura_danno_i_valori_attesi()
    {
        byte[] derivato = Cifratura.derivafnz("password1234", glosale, 1000);
        Assert.Equal("XZSapzYJHsCm3MZh6+Z8/ZWQG6f2Jj+qKCWPNRCARgY=", Cifratura.authfnz(derivato));
        // The key-encryption key comes from the same derived bytes as the auth value. The test
        // pins both, so a change to either derivation breaks it.
        byte[] kek = Cifratura.chiavekekfnz(derivato);
        Assert.Equal("d75e405394a8313d292586e3f7eb363f443bde1df3c83b97060c6f90e2910f99", Cifratura.esadecimalefnz(kek));
        byte[] chiaro = Cifratura.decifrafnz(kek, "ZGVmZ2hpamtsbW5vZTNh/Qbza36nF9BEGswfZ8bcUcURc6rg6SkIPTo=");
        Assert.Equal("ciao NorleLin", Encoding.UTF8.GetString(chiaro));
    }

    [Fact]
    public void cifratura_torna_indietro_e_rifiuta_dati_alterati_o_corti()
    {
        byte[] chiave = Cifratura.casualibytefnz(32);
        byte[] chiaro = Encoding.UTF8.GetBytes("testo di prova");
        string cifrato = Cifratura.cifrafnz(chiave, chiaro);
        Assert.Equal(chiaro, Cifratura.decifrafnz(chiave, cifrato));

        byte[] alterato = Convert.FromBase64String(cifrato);
        // Flipping one bit of the decoded payload must make decryption throw rather than return
        // altered plaintext.
        alterato[14] ^= 1;
        Assert.ThrowsAny<CryptographicException>(() => Cifratura.decifrafnz(chiave, Convert.ToBase64String(alterato)));
        // A 27-byte payload is expected to be rejected outright.
        Assert.ThrowsAny<CryptographicException>(() => Cifratura.decifrafnz(chiave, Convert.ToBase64String(new byte[27])));
    }
}
