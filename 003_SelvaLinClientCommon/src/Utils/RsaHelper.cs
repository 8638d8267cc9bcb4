using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace SelvaLin.Client.Common.Utils
{
    /// <summary>
    /// RSA with OAEP (SHA-1) and keys in RSA XML form. Text longer than one block is encrypted
    /// block by block and the blocks are joined, then Base64 encoded.
    /// </summary>
    public static class RsaHelper
    {
        private const int OaepSha1Overhead = 42;

        public static string EncryptData(string plainText, string publicKey, string encodingName)
        {
            using (var rsa = RSA.Create())
            {
                rsa.FromXmlString(publicKey);
                var plain = Encoding.GetEncoding(encodingName).GetBytes(plainText);
                var blockSize = (rsa.KeySize / 8) - OaepSha1Overhead;
                using (var stream = new MemoryStream())
                {
                    for (var offset = 0; offset < plain.Length; offset += blockSize)
                    {
                        var block = new byte[Math.Min(blockSize, plain.Length - offset)];
                        Array.Copy(plain, offset, block, 0, block.Length);
                        var cipher = rsa.Encrypt(block, RSAEncryptionPadding.OaepSHA1);
                        stream.Write(cipher, 0, cipher.Length);
                    }

                    return Convert.ToBase64String(stream.ToArray());
                }
            }
        }

        public static string DecryptData(string cipherText, string privateKey)
        {
            using (var rsa = RSA.Create())
            {
                rsa.FromXmlString(privateKey);
                var cipher = Convert.FromBase64String(cipherText.Trim());
                var blockSize = rsa.KeySize / 8;
                using (var stream = new MemoryStream())
                {
                    for (var offset = 0; offset < cipher.Length; offset += blockSize)
                    {
                        var block = new byte[Math.Min(blockSize, cipher.Length - offset)];
                        Array.Copy(cipher, offset, block, 0, block.Length);
                        var plain = rsa.Decrypt(block, RSAEncryptionPadding.OaepSHA1);
                        stream.Write(plain, 0, plain.Length);
                    }

                    return Encoding.UTF8.GetString(stream.ToArray());
                }
            }
        }
    }
}
