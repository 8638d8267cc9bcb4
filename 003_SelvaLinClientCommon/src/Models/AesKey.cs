namespace SelvaLin.Client.Common.Models
{
    /// <summary>
    /// Class AesKey.
    /// </summary>
    public class AesKey
    {
        /// <summary>
        /// Exposed unchanged through GetKey.
        /// </summary>
        private const string Key = "YOUR-AES-KEY-PLACEHOLDER-32CHARS";

        /// <summary>
        /// Gets Key.
        /// </summary>
        public static string GetKey => Key;
    }
}
