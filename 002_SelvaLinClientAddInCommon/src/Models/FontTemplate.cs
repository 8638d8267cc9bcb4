/*
 * East Asian and Latin font names for one font slot.
 */
namespace SelvaLin.Client.AddIn.Common.Models
{
    public class FontTemplate
    {
        public string EastAsia { get; set; }

        public string Latin { get; set; }
    }
}
