/*
 * Parses a JSON array of named colors into a lookup from name to integer, converting each color
 * with Utils.ColorToBGRInt.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

using Microsoft.Extensions.Logging;
using SelvaLin.Client.AddIn.Common.AddIn;

namespace SelvaLin.Client.AddIn.Common.Models
{
    public class ColorTheme
    {
        public ColorTheme(string jsonStr, ILogger logger)
        {
            this.Accent = new Dictionary<string, Int32>();

            List<ColorThemeObject> colorThemeArray = JsonConvert.DeserializeObject<List<ColorThemeObject>>(jsonStr);
            // The array must hold exactly 10 entries; a JSON null or any other count throws
            // ArgumentException, and malformed JSON fails inside the deserializer.
            if (colorThemeArray == null || colorThemeArray.Count != 10)
            {
                throw new ArgumentException("jsonStr");
            }
            foreach (ColorThemeObject colorThemeObj in colorThemeArray)
            {
                // A repeated name overwrites the earlier entry, so Accent can end up with fewer
                // than 10 keys.
                this.Accent[colorThemeObj.Name] = Utils.ColorToBGRInt(colorThemeObj);
            }
        }

        public Dictionary<string, Int32> Accent { get; }
    }
}
