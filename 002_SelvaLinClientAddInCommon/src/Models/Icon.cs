/*
 * Chooses a color suffix from the requested theme and loads the bitmap resource named
 * iconName_suffix.
 */
using System.Drawing;
using SelvaLin.Client.AddIn.Common.Properties;

namespace SelvaLin.Client.AddIn.Common.Models
{
    public class Icon
    {
        private string theme;

        public enum Themes
        {
            Gray = 3,
            Black = 4,
            White = 5,
            System = 6,
            Colorful = 7,
        }

        public Icon(Themes theme)
        {
            // Only Black, and System in one case, give "gray"; Gray, White and Colorful all fall
            // through to "white".
            if (theme == Themes.Black)
            {
                this.theme = "gray";
            }
            else if (theme == Themes.System)
            {
                // System follows Utils.GetSystemMode(): a result of 1 picks "white", and any other
                // result picks "gray".
                this.theme = AddIn.Utils.GetSystemMode() == 1 ? "white" : "gray";
            }
            else
            {
                this.theme = "white";
            }
        }

        public string Theme => this.theme;

        public Bitmap GetIcon(string iconName)
        {
            // For example, GetIcon("save") with the theme "gray" looks up "save_gray".
            // ResourceManager.GetObject returns null for a missing name, so the result can be
            // null.
            return (Bitmap)Resources.ResourceManager.GetObject(iconName + "_" + this.theme);
        }
    }
}
