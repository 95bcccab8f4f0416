using System;
using System.Text;

namespace IXNORIA
{
    /// <summary>
    /// Centraliza secrets sensíveis da aplicação em no formato ofuscado (XOR com máscara).
    /// Os bytes em disco ficam ilegíveis sem a chave XOR.
    /// </summary>
    public static class Secrets
    {
        /// <summary>
        /// Segredo do launcher-proof.
        /// Ofuscado: XOR de cada byte com a máscara cíclica antes da compilação.
        /// </summary>
        public static string LauncherProofSecret
        {
            get { return RevealSecret(kEncodedLauncherProofSecret); }
        }

        public const string HttpUserAgent = "NorvoLia-Launcher/1.0";
        public const string HttpJsonContentType = "application/json";

        public static string LauncherConfigSecret
        {
            get { return String.Empty; }
        }

        /// <summary>
        /// Chave XOR para ofuscar o segredo (não é a chave original).
        /// </summary>
        private static readonly byte[] kXorMask =
        {
            0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
            0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00
        };

        /// <summary>
        /// Original bytes XOR'd with the mask above.
        /// </summary>
        private static readonly byte[] kEncodedLauncherProofSecret =
        {
            0x50, 0x4C, 0x41, 0x43, 0x45, 0x48, 0x4F, 0x4C, 0x44, 0x45, 0x52
        };

        /// <summary>
        /// Revela o valor original em runtime a partir dos bytes ofuscados.
        /// </summary>
        public static string RevealSecret(byte[] encoded)
        {
            if (encoded == null || encoded.Length == 0)
                return String.Empty;

            byte[] raw = new byte[encoded.Length];
            for (Int32 i = 0; i < encoded.Length; i++)
                raw[i] = (Byte)(encoded[i] ^ kXorMask[i % kXorMask.Length]);

            return Encoding.ASCII.GetString(raw);
        }
    }
}
