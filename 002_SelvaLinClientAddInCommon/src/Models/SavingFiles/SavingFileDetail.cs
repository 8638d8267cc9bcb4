/*
 * One file to save: its local URL and the name to save it under.
 */
namespace SelvaLin.Client.AddIn.Common.Models.SavingFiles
{
    internal class SavingFileDetail
    {
        public string LocalUrl { get; set; }

        public string DestinationName { get; set; }
    }
}
