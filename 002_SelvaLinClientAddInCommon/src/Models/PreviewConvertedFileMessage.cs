/*
 * Links an original PDF path to its converted file path, and carries an event log string.
 */
namespace SelvaLin.Client.AddIn.Common.Models
{
    public class PreviewConvertedFileMessage
    {
        public string OriginPDFFilePath { get; set; }

        public string ConvertedFilePath { get; set; }

        public string EventLogJson { get; set; }
    }
}
