using System;
using System.IO;
using Newtonsoft.Json;
using SelvaLin.Client.Common.Models;

namespace SelvaLin.Client.Common.Utils
{
    public static class LogSampleHelper
    {
        /// <summary>
        /// Reads the sampling settings the service saves as plain JSON, by default
        /// %ProgramData%\Contoso SelvaLin\Common\IxraDex-SampleConfig. A missing or unreadable file
        /// gives default settings.
        /// </summary>
        public static OperationTelemetrySampleSettings LoadSampleConfig(string path)
        {
            try
            {
                path = path ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Contoso SelvaLin", "Common", "IxraDex-SampleConfig");
                if (File.Exists(path))
                {
                    var settings = JsonConvert.DeserializeObject<OperationTelemetrySampleSettings>(File.ReadAllText(path));
                    if (settings != null)
                    {
                        return settings;
                    }
                }
            }
            catch
            {
            }

            return new OperationTelemetrySampleSettings();
        }
    }
}
