using System;
using System.Security.Cryptography;
using System.Text;

namespace RalroNor.Common
{
    public static class AesEncryption
    {
        /// <summary>
        /// AES-CBC (PKCS7) of the UTF-8 text with a fresh IV; returns Base64 of IV followed by the
        /// cipher text. The key text's UTF-8 bytes are padded with zeros or cut to 16, 24 or 32
        /// bytes.
        /// </summary>
        public static string Encrypt(string text, string key)
        {
            byte[] keyBytes = Encoding.UTF8.GetBytes(key);
            Array.Resize(ref keyBytes, keyBytes.Length <= 16 ? 16 : keyBytes.Length <= 24 ? 24 : 32);
            byte[] plain = Encoding.UTF8.GetBytes(text);
            using (Aes aes = Aes.Create())
            {
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.PKCS7;
                aes.Key = keyBytes;
                aes.GenerateIV();
                using (ICryptoTransform encryptor = aes.CreateEncryptor())
                {
                    byte[] cipher = encryptor.TransformFinalBlock(plain, 0, plain.Length);
                    byte[] output = new byte[aes.IV.Length + cipher.Length];
                    Buffer.BlockCopy(aes.IV, 0, output, 0, aes.IV.Length);
                    Buffer.BlockCopy(cipher, 0, output, aes.IV.Length, cipher.Length);
                    return Convert.ToBase64String(output);
                }
            }
        }
    }
}
