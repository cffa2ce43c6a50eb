using System.Security.Cryptography;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Parameters;

namespace NorleLin;

// Quello che .NET Framework 4.8 non ha e nessun pacchetto porta: AES-GCM (da BouncyCastle)
// e la Pbkdf2 statica, con le stesse forme che usa Cifratura.
internal sealed class AesGcm : IDisposable
{
    private readonly byte[] glochiave;
    private readonly int glotagbit;

    public AesGcm(byte[] chiave, int tagbyte)
    {
        glochiave = (byte[])chiave.Clone();
        glotagbit = tagbyte * 8;
    }

    // Il cifrato ha la lunghezza del chiaro; il tag va a parte, come nel tipo di .NET.
    public void Encrypt(byte[] nonce, byte[] chiaro, byte[] cifrato, byte[] tag)
    {
        byte[] uscita = eseguifnz(true, nonce, chiaro);
        Buffer.BlockCopy(uscita, 0, cifrato, 0, chiaro.Length);
        Buffer.BlockCopy(uscita, chiaro.Length, tag, 0, tag.Length);
    }

    // Il tag sbagliato (chiave diversa o dati alterati) da' CryptographicException.
    public void Decrypt(byte[] nonce, byte[] cifrato, byte[] tag, byte[] chiaro)
    {
        byte[] ingresso = new byte[cifrato.Length + tag.Length];
        Buffer.BlockCopy(cifrato, 0, ingresso, 0, cifrato.Length);
        Buffer.BlockCopy(tag, 0, ingresso, cifrato.Length, tag.Length);
        byte[] uscita;
        try
        {
            uscita = eseguifnz(false, nonce, ingresso);
        }
        catch (InvalidCipherTextException ecc)
        {
            throw new CryptographicException("Il tag non corrisponde.", ecc);
        }
        Buffer.BlockCopy(uscita, 0, chiaro, 0, uscita.Length);
    }

    private byte[] eseguifnz(bool cifra, byte[] nonce, byte[] ingresso)
    {
        GcmBlockCipher gcm = new GcmBlockCipher(new AesEngine());
        gcm.Init(cifra, new AeadParameters(new KeyParameter(glochiave), glotagbit, nonce));
        byte[] uscita = new byte[gcm.GetOutputSize(ingresso.Length)];
        int scritti = gcm.ProcessBytes(ingresso, 0, ingresso.Length, uscita, 0);
        gcm.DoFinal(uscita, scritti);
        return uscita;
    }

    public void Dispose()
    {
        Array.Clear(glochiave, 0, glochiave.Length);
    }
}

internal static class Compatibilita
{
    extension(Rfc2898DeriveBytes)
    {
        public static byte[] Pbkdf2(byte[] password, byte[] sale, int iterazioni, HashAlgorithmName hash, int lunghezza)
        {
            using (Rfc2898DeriveBytes derivatore = new Rfc2898DeriveBytes(password, sale, iterazioni, hash))
            {
                return derivatore.GetBytes(lunghezza);
            }
        }
    }
}
