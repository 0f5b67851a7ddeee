using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace PrisaRo.Data
{
    /// <summary>
    /// AES-Entschlüsselung der Service-Sticker (QR-Codes): Base64 → AES-CBC (IV in den ersten 16 Byte, PKCS7) → Base64 → Text
    /// </summary>
    public static class AesEncryption
    {
        // The maker's sticker key is not in the sources: stickers for this build are encrypted with this key (README: Service stickers).
        public static string QrAesKey { get; } = "PrisaRo-Service-Sticker-Schluessel";

        /// <summary>
        /// Returns "" for empty input, undecodable text, a wrong key or bad padding, so callers
        /// cannot tell these cases apart.
        /// </summary>
        public static string DecryptBase64StringAndDecodeBase64(string base64Verschluesselt, string schluessel)
        {
            try
            {
                if (string.IsNullOrEmpty(base64Verschluesselt) || string.IsNullOrEmpty(schluessel))
                    return "";

                // Only the part before the first '&' counts. URL escapes are undone, URL-safe
                // Base64 ('-', '_') is mapped back, and spaces are read as '+'.
                string text = Uri.UnescapeDataString(base64Verschluesselt.Split('&')[0]).Replace('-', '+').Replace('_', '/').Replace(' ', '+');
                // Pads to a multiple of 4 with '='. For example, length 22 gets two '=' and length
                // 24 gets none.
                text = text.PadRight(text.Length + (4 - text.Length % 4) % 4, '=');
                byte[] daten = Convert.FromBase64String(text);
                // The first 16 bytes are the IV, so 16 bytes or fewer leave no ciphertext.
                if (daten.Length <= 16)
                    return "";

                using (var aes = Aes.Create())
                {
                    aes.Key = GetKey(schluessel);
                    aes.IV = daten.AsSpan(0, 16).ToArray();
                    aes.Mode = CipherMode.CBC;
                    aes.Padding = PaddingMode.PKCS7;
                    using (var entschluesseler = aes.CreateDecryptor())
                    {
                        byte[] klar = entschluesseler.TransformFinalBlock(daten, 16, daten.Length - 16);
                        // The decrypted text is itself Base64. It is trimmed, decoded and then
                        // read as UTF-8.
                        return Encoding.UTF8.GetString(Convert.FromBase64String(Encoding.UTF8.GetString(klar).Trim()));
                    }
                }
            }
            catch (Exception ex) when (ex is FormatException || ex is CryptographicException || ex is ArgumentException)
            {
                return "";
            }
        }

        /// <summary>
        /// Schlüssel mit 16, 24 oder 32 Byte direkt, sonst dessen SHA-256
        /// </summary>
        private static byte[] GetKey(string schluessel)
        {
            // Keys of 16, 24 or 32 UTF-8 bytes select AES-128/192/256 directly. Any other length
            // is hashed to 32 bytes, which gives AES-256.
            byte[] bytes = Encoding.UTF8.GetBytes(schluessel);
            if (bytes.Length == 16 || bytes.Length == 24 || bytes.Length == 32)
                return bytes;
            using (var sha = SHA256.Create())
                return sha.ComputeHash(bytes);
        }
    }
}
