using System.IO;
using System.Text;

namespace SelvaLin.Client.Common.Utils
{
    public static class FileHelper
    {
        /// <summary>
        /// Writes the whole file, creating its folder first; UTF-8 when no encoding is given.
        /// </summary>
        public static void WriteAllText(string path, string contents, Encoding encoding = null)
        {
            var directory = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }

            File.WriteAllText(path, contents, encoding ?? Encoding.UTF8);
        }
    }
}
