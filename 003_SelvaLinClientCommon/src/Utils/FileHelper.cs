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
            CreateFolderOf(path);
            File.WriteAllText(path, contents, encoding ?? Encoding.UTF8);
        }

        /// <summary>
        /// Opens the file, creating its folder first.
        /// </summary>
        public static FileStream GetFileStream(string path, FileMode mode, FileAccess access, FileShare share)
        {
            CreateFolderOf(path);
            return new FileStream(path, mode, access, share);
        }

        private static void CreateFolderOf(string path)
        {
            var directory = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }
        }
    }
}
