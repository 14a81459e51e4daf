/*
 * Encrypts and decrypts byte arrays with AES-GCM under a key derived from a passphrase through
 * SHA-256. Every output carries a fresh random nonce, so encrypting the same input twice gives
 * different results.
 */
using System.Security.Cryptography;
using System.Text;

namespace Rocks.Utils
{
    /// <summary>
    /// Cifratura simmetrica (AES-GCM) con la chiave del programma: i dati cifrati portano nonce e tag,
    /// un dato alterato non si decifra (CryptographicException).
    /// </summary>
    internal class Encryption
    {
        #region Current
        private static Encryption _Current;
        public static Encryption Current
        {
            get
            {
                if (_Current == null)
                {
                    _Current = new Encryption("Rocks - Registro dei siti contaminati");
                }
                return _Current;
            }
        }
        #endregion

        private const int NonceSize = 12;
        private const int TagSize = 16;
        private readonly byte[] _Key;

        public Encryption(string passphrase)
        {
            // SHA-256 yields 32 bytes, so AesGcm runs as AES-256.
            _Key = SHA256.HashData(Encoding.UTF8.GetBytes(passphrase));
        }

        #region Encrypt
        public byte[] Encrypt(byte[] data)
        {
            // The layout is nonce (12 bytes), then tag (16), then ciphertext. GCM ciphertext is as
            // long as the plaintext, so 10 bytes in give 38 bytes out.
            byte[] result = new byte[NonceSize + TagSize + data.Length];
            Span<byte> nonce = result.AsSpan(0, NonceSize);
            RandomNumberGenerator.Fill(nonce);

            using (AesGcm aes = new AesGcm(_Key, TagSize))
            {
                aes.Encrypt(nonce, data, result.AsSpan(NonceSize + TagSize), result.AsSpan(NonceSize, TagSize));
            }
            return result;
        }
        #endregion

        #region Decrypt
        public byte[] Decrypt(byte[] data)
        {
            // Anything shorter than 28 bytes cannot hold both the nonce and the tag.
            if (data == null || data.Length < NonceSize + TagSize)
            {
                throw new CryptographicException("Dati cifrati non validi");
            }

            byte[] result = new byte[data.Length - NonceSize - TagSize];
            using (AesGcm aes = new AesGcm(_Key, TagSize))
            {
                // On a tag mismatch this throws and no plaintext is returned.
                aes.Decrypt(data.AsSpan(0, NonceSize), data.AsSpan(NonceSize + TagSize), data.AsSpan(NonceSize, TagSize), result);
            }
            return result;
        }
        #endregion
    }
}
