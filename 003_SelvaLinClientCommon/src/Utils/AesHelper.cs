using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace SelvaLin.Client.Common.Utils
{
    /// <summary>
    /// AES-256-CBC with PKCS7 padding; the key is the UTF-8 bytes of a 32-character key and the
    /// cipher text is Base64 of the 16-byte IV followed by the encrypted bytes.
    /// </summary>
    public static class AesHelper
    {
        private const int IvLength = 16;

        public static string EncryptData(string plainText, string key)
        {
            using (var aes = Aes.Create())
            {
                aes.Key = Encoding.UTF8.GetBytes(key);
                aes.GenerateIV();
                using (var encryptor = aes.CreateEncryptor())
                using (var stream = new MemoryStream())
                {
                    stream.Write(aes.IV, 0, IvLength);
                    var plain = Encoding.UTF8.GetBytes(plainText);
                    var cipher = encryptor.TransformFinalBlock(plain, 0, plain.Length);
                    stream.Write(cipher, 0, cipher.Length);
                    return Convert.ToBase64String(stream.ToArray());
                }
            }
        }

        /// <summary>
        /// Returns null when the text is not cipher text made with this key.
        /// </summary>
        public static string DecryptData(string cipherText, string key)
        {
            try
            {
                var data = Convert.FromBase64String(cipherText.Trim());
                if (data.Length <= IvLength)
                {
                    return null;
                }

                using (var aes = Aes.Create())
                {
                    aes.Key = Encoding.UTF8.GetBytes(key);
                    var iv = new byte[IvLength];
                    Array.Copy(data, iv, IvLength);
                    aes.IV = iv;
                    using (var decryptor = aes.CreateDecryptor())
                    {
                        var plain = decryptor.TransformFinalBlock(data, IvLength, data.Length - IvLength);
                        return Encoding.UTF8.GetString(plain);
                    }
                }
            }
            catch
            {
                return null;
            }
        }
    }
}
