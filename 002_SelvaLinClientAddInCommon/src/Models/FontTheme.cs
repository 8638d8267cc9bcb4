/*
 * Pairs a major FontTemplate with a minor one.
 */
namespace SelvaLin.Client.AddIn.Common.Models
{
    public class FontTheme
    {
        public FontTemplate Major { get; set; }

        public FontTemplate Minor { get; set; }

    }
}
