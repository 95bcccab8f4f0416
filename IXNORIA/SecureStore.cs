using System;
using System.Security.Cryptography;
using System.Text;

namespace IXNORIA
{
    /// <summary>
    /// Wrapper de DPAPI (Windows Data Protection API) para guardar dados sensíveis
    /// (ex.: sessão, chaves) cifrados no perfil do utilizador atual.
    /// Os blobs têm prefixo "DPAPI:" para distinguir de texto plano.
    /// </summary>
    public static class SecureStore
    {
        private const String kDpapiPrefix = "DPAPI:";

        public static String Encrypt(String plain)
        {
            if (String.IsNullOrEmpty(plain))
                return plain;

            try
            {
                Byte[] data = Encoding.UTF8.GetBytes(plain);
                Byte[] protectedBytes = ProtectedData.Protect(data, null, DataProtectionScope.CurrentUser);
                return kDpapiPrefix + Convert.ToBase64String(protectedBytes);
            }
            catch
            {
                return plain;
            }
        }

        public static String Decrypt(String stored)
        {
            if (String.IsNullOrEmpty(stored))
                return stored;

            if (!stored.StartsWith(kDpapiPrefix, StringComparison.Ordinal))
                return stored;

            try
            {
                Byte[] protectedBytes = Convert.FromBase64String(stored.Substring(kDpapiPrefix.Length));
                Byte[] data = ProtectedData.Unprotect(protectedBytes, null, DataProtectionScope.CurrentUser);
                return Encoding.UTF8.GetString(data);
            }
            catch
            {
                return String.Empty;
            }
        }
    }
}
