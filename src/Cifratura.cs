/*
 * Derives 64 bytes from a password and splits them into a 32-byte data key (chiavekekfnz) and a
 * base64 access credential (authfnz). cifrafnz and decifrafnz share one base64 layout of nonce,
 * ciphertext and tag, so output from one is input to the other with the same key. The remaining
 * helpers produce random bytes, lowercase hex and 32-character random identifiers.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace NorleLin;

// Funzioni di cifratura
internal static class Cifratura
{
    // Deriva 64 byte dalla password
    public static byte[] derivafnz(string password, byte[] sale, int iterazioni)
    {
        // The password is first reduced to the lowercase hex of its SHA-256, so PBKDF2 always
        // receives exactly 64 ASCII characters, whatever the password's length or characters.
        string passwordHash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(password))).ToLowerInvariant();
        // The 64 output bytes are split in half by the two methods below; a different salt or
        // iteration count changes both halves.
        return Rfc2898DeriveBytes.Pbkdf2(Encoding.ASCII.GetBytes(passwordHash), sale, iterazioni, HashAlgorithmName.SHA256, 64);
    }

    // Primi 32 byte del derivato: la chiave di cifratura
    public static byte[] chiavekekfnz(byte[] derivato)
    {
        byte[] kek = new byte[32];
        // The input must hold at least 32 bytes, or Array.Copy throws.
        Array.Copy(derivato, 0, kek, 0, 32);
        return kek;
    }

    // Secondi 32 byte del derivato: l'autenticazione di accesso
    public static string authfnz(byte[] derivato)
    {
        // Bytes 32 to 63 give 32 bytes, which always encode as 44 base64 characters.
        return Convert.ToBase64String(derivato, 32, 32);
    }

    // Cifra con AES-256-GCM: risultato base64 di nonce12|cifrato|tag16
    public static string cifrafnz(byte[] chiave, byte[] chiaro)
    {
        // A fresh random nonce on each call means the same plaintext encrypts differently every
        // time.
        byte[] nonce = RandomNumberGenerator.GetBytes(12);
        byte[] cifrato = new byte[chiaro.Length];
        byte[] tag = new byte[16];
        // AesGcm accepts 16, 24 or 32-byte keys; the 32 bytes from chiavekekfnz make this AES-256,
        // with a 16-byte tag.
        using (AesGcm gcm = new AesGcm(chiave, 16))
        {
            gcm.Encrypt(nonce, chiaro, cifrato, tag);
        }
        // For example, a 5-byte plaintext gives 12 + 5 + 16 = 33 bytes, or 44 base64 characters.
        byte[] risultato = new byte[12 + cifrato.Length + 16];
        Buffer.BlockCopy(nonce, 0, risultato, 0, 12);
        Buffer.BlockCopy(cifrato, 0, risultato, 12, cifrato.Length);
        Buffer.BlockCopy(tag, 0, risultato, 12 + cifrato.Length, 16);
        return Convert.ToBase64String(risultato);
    }

    // Decifra dati nel formato nonce12|cifrato|tag16 in base64
    public static byte[] decifrafnz(byte[] chiave, string datib64)
    {
        byte[] dati = Convert.FromBase64String(datib64);
        // 28 is the 12-byte nonce plus the 16-byte tag, the size of an empty plaintext; invalid
        // base64 has already thrown FormatException above.
        if (dati.Length < 28)
        {
            throw new CryptographicException("Dati non validi.");
        }
        byte[] nonce = new byte[12];
        byte[] tag = new byte[16];
        byte[] cifrato = new byte[dati.Length - 28];
        Buffer.BlockCopy(dati, 0, nonce, 0, 12);
        Buffer.BlockCopy(dati, 12, cifrato, 0, cifrato.Length);
        Buffer.BlockCopy(dati, dati.Length - 16, tag, 0, 16);
        byte[] chiaro = new byte[cifrato.Length];
        using (AesGcm gcm = new AesGcm(chiave, 16))
        {
            // Throws a CryptographicException when the key, nonce, ciphertext or tag do not match,
            // so no plaintext is returned.
            gcm.Decrypt(nonce, cifrato, tag, chiaro);
        }
        return chiaro;
    }

    // Esadecimale minuscolo
    public static string esadecimalefnz(byte[] dati)
    {
        return Convert.ToHexString(dati).ToLowerInvariant();
    }

    // Byte casuali
    public static byte[] casualibytefnz(int quanti)
    {
        return RandomNumberGenerator.GetBytes(quanti);
    }

    // Identificativo univoco delle voci
    public static string nuovoidfnz()
    {
        return esadecimalefnz(RandomNumberGenerator.GetBytes(16));
    }
}
