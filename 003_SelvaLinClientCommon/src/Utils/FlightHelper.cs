using System.Security.Cryptography;
using System.Text;

namespace SelvaLin.Client.Common.Utils
{
    public static class FlightHelper
    {
        /// <summary>
        /// The last four bytes, big-endian, of the SHA-256 of the UTF-8 text; the same hash the
        /// flight rule service buckets devices by, so client and server agree on a device's bucket.
        /// </summary>
        public static int GetHashFromString(string value)
        {
            var bytes = Encoding.UTF8.GetBytes(value ?? string.Empty);
            using (var sha256Hash = SHA256.Create())
            {
                var byteHash = sha256Hash.ComputeHash(bytes);
                var length = byteHash.Length;
                return byteHash[length - 1] | byteHash[length - 2] << 8 | byteHash[length - 3] << 16 | byteHash[length - 4] << 24;
            }
        }
    }
}
