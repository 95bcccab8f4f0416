/*
 * Encrypts and decrypts strings with AES in CBC mode with PKCS7 padding, using a 16-byte key and a
 * 16-byte IV built once and cached in static fields. Encrypt and Decrypt both call
 * EnsureCryptoReady first and then use a new Aes instance per call, so they share no cipher state.
 * Any failure turns into an empty byte array or an empty string. Sha256FileHex hashes a file to
 * uppercase hex and returns an empty string on failure.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace IXNORIA
{
    /// <summary>
    /// Protetor de strings estáticas sensíveis do binário.
    /// Usa AES-128-CBC com a chave montada em runtime a partir de bytes fracionados.
    ///
    /// Uso:
    ///   byte[] encrypted = StringProtector.Encrypt(texto);
    ///   String original = StringProtector.Decrypt(encrypted);
    /// </summary>
    public static class StringProtector
    {
        private static readonly Object _Lock = new Object();
        private static Byte[] _CachedKey;
        private static Byte[] _CachedIv;
        private static Int32 _Initialized;

        /// <summary>
        /// Supplies the first 8 key bytes; GetPart1 supplies the last 8.
        /// </summary>
        private static Byte[] GetPart0()
        {
            return new Byte[] { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };
        }

        private static Byte[] GetPart1()
        {
            return new Byte[] { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };
        }

        /// <summary>
        /// Double-checked locking: the first test skips the lock once ready, the second inside the
        /// lock stops two threads from building the key, and the flag is set last so a thread that
        /// sees 1 also sees the key and IV fields assigned.
        /// </summary>
        private static void EnsureCryptoReady()
        {
            if (_Initialized != 0) return;

            lock (_Lock)
            {
                if (_Initialized != 0) return;

                Byte[] p0 = GetPart0();
                Byte[] p1 = GetPart1();
                Byte[] key = new Byte[16];
                for (Int32 i = 0; i < 8; i++) key[i] = p0[i];
                for (Int32 i = 0; i < 8; i++) key[i + 8] = p1[i];
                _CachedKey = key;

                // Fresh 16-byte array, matching the AES block size.
                Byte[] iv = new Byte[16];
                _CachedIv = iv;
                Interlocked.Exchange(ref _Initialized, 1);
            }
        }

        /// <summary>
        /// A null input is encrypted as an empty string; output is padded to whole 16-byte blocks,
        /// so 5 bytes give 16 and exactly 16 bytes give 32.
        /// </summary>
        public static Byte[] Encrypt(String plaintext)
        {
            try
            {
                EnsureCryptoReady();
                using (Aes aes = Aes.Create())
                {
                    aes.Key = _CachedKey;
                    aes.IV = _CachedIv;
                    aes.Mode = CipherMode.CBC;
                    aes.Padding = PaddingMode.PKCS7;
                    using (ICryptoTransform encryptor = aes.CreateEncryptor())
                    {
                        Byte[] plainBytes = Encoding.UTF8.GetBytes(plaintext ?? String.Empty);
                        return encryptor.TransformFinalBlock(plainBytes, 0, plainBytes.Length);
                    }
                }
            }
            catch
            {
                return new Byte[0];
            }
        }

        /// <summary>
        /// Null input, a length that is not a whole number of blocks, or bad padding all throw
        /// inside and return an empty string.
        /// </summary>
        public static String Decrypt(Byte[] ciphertext)
        {
            try
            {
                EnsureCryptoReady();
                using (Aes aes = Aes.Create())
                {
                    aes.Key = _CachedKey;
                    aes.IV = _CachedIv;
                    aes.Mode = CipherMode.CBC;
                    aes.Padding = PaddingMode.PKCS7;
                    using (ICryptoTransform decryptor = aes.CreateDecryptor())
                    {
                        Byte[] plainBytes = decryptor.TransformFinalBlock(ciphertext, 0, ciphertext.Length);
                        return Encoding.UTF8.GetString(plainBytes);
                    }
                }
            }
            catch
            {
                return String.Empty;
            }
        }

        /// <summary>
        /// Same uppercase hex format as the hash in SobFoxChecker, but an unreadable file gives an
        /// empty string.
        /// </summary>
        public static String Sha256FileHex(String filePath)
        {
            try
            {
                using (FileStream fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read))
                using (SHA256 sha = SHA256.Create())
                {
                    Byte[] hash = sha.ComputeHash(fs);
                    return BitConverter.ToString(hash).Replace(HexText.BitConverterSeparator, String.Empty).ToUpperInvariant();
                }
            }
            catch
            {
                return String.Empty;
            }
        }
    }
}
