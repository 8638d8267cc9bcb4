/*
 * Gives each test its own empty directory under the system temp path, named by GetRandomFileName
 * and created at once; dispose deletes it recursively and ignores IO errors such as files still in
 * use.
 */
using System;
using System.IO;

namespace SelvaLin.Client.AddIn.Common.Tests
{
    /// <summary>
    /// A fresh folder under the temp path, deleted on dispose.
    /// </summary>
    internal sealed class TempFolder : IDisposable
    {
        public TempFolder()
        {
            Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), System.IO.Path.GetRandomFileName());
            Directory.CreateDirectory(Path);
        }

        public string Path { get; }

        public void Dispose()
        {
            try
            {
                Directory.Delete(Path, true);
            }
            catch (IOException)
            {
            }
        }
    }
}
