/*
 * A batch of files to save, together with the destination folder path they share.
 */
using System.Collections.Generic;

namespace SelvaLin.Client.AddIn.Common.Models.SavingFiles
{
    internal class SavingFilesDetail
    {
        public List<SavingFileDetail> Files { get; set; }

        public string DestinationFolderPath { get; set; }
    }
}
