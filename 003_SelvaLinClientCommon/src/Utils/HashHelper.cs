/*
 * Turns text into the lower-case hex string of its SHA-256, with null hashed as the empty string.
 */
using System.Security.Cryptography;
using System.Text;

namespace SelvaLin.Client.Common.Utils
{
    public static class HashHelper
    {
        /// <summary>
        /// Lower-case hex SHA-256 of the UTF-8 text.
        /// </summary>
        public static string GetSHA256HashString(string value)
        {
            using (var sha256 = SHA256.Create())
            {
                var hash = sha256.ComputeHash(Encoding.UTF8.GetBytes(value ?? string.Empty));
                // 32 hash bytes times two hex digits is 64 characters, the exact capacity.
                var builder = new StringBuilder(hash.Length * 2);
                foreach (var b in hash)
                {
                    // "x2" writes each byte as two lower-case digits, keeping leading zeros, e.g.
                    // 0x0a as "0a".
                    builder.Append(b.ToString("x2"));
                }

                return builder.ToString();
            }
        }
    }
}
