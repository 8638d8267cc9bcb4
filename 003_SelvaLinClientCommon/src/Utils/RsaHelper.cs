/*
 * Encrypts and decrypts text of any length with an RSA key in XML form by splitting it into blocks
 * that RSA-OAEP can take. Encryption uses the key size less the OAEP overhead as the plaintext
 * block size. Decryption cuts the joined cipher into blocks of the full key size. Both directions
 * share the same block loop.
 */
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
        /// <summary>
        /// OAEP with SHA-1 costs two 20-byte hashes plus 2 bytes of each block.
        /// </summary>
        private const int OaepSha1Overhead = 42;

        public static string EncryptData(string plainText, string publicKey, string encodingName)
        {
            using (var rsa = RSA.Create())
            {
                rsa.FromXmlString(publicKey);
                var plain = Encoding.GetEncoding(encodingName).GetBytes(plainText);
                // Example: a 2048-bit key gives 256-byte blocks and 214 plaintext bytes per block,
                // so 500 bytes encrypt as 214, 214 and 72, giving 768 cipher bytes.
                var cipher = InBlocks(plain, (rsa.KeySize / 8) - OaepSha1Overhead, block => rsa.Encrypt(block, RSAEncryptionPadding.OaepSHA1));
                return Convert.ToBase64String(cipher);
            }
        }

        public static string DecryptData(string cipherText, string privateKey)
        {
            using (var rsa = RSA.Create())
            {
                rsa.FromXmlString(privateKey);
                var cipher = Convert.FromBase64String(cipherText.Trim());
                // Each encrypted block is exactly key-size bytes, so full-size cuts line up with
                // the blocks encryption produced.
                var plain = InBlocks(cipher, rsa.KeySize / 8, block => rsa.Decrypt(block, RSAEncryptionPadding.OaepSHA1));
                return Encoding.UTF8.GetString(plain);
            }
        }

        /// <summary>
        /// The last block is shorter when the data does not divide evenly. Empty input runs no
        /// transform and yields an empty array.
        /// </summary>
        private static byte[] InBlocks(byte[] data, int blockSize, Func<byte[], byte[]> transform)
        {
            using (var stream = new MemoryStream())
            {
                for (var offset = 0; offset < data.Length; offset += blockSize)
                {
                    var block = new byte[Math.Min(blockSize, data.Length - offset)];
                    Array.Copy(data, offset, block, 0, block.Length);
                    var result = transform(block);
                    stream.Write(result, 0, result.Length);
                }

                return stream.ToArray();
            }
        }
    }
}
