/*
 * Plain settings for one activity entry: a version, enable and button-visibility flags, group and
 * button labels, an icon name, and a refresh interval that defaults to 10 minutes.
 */
using System;

namespace SelvaLin.Client.AddIn.Common.Models
{
    public class ActivityManifest
    {
        public Version Version { get; set; }

        public bool Enable { get; set; }

        public bool ButtonVisible { get; set; }

        public string GroupLabel { get; set; }

        public string ButtonLabel { get; set; }

        public string IconName { get; set; }

        public int RefreshIntervalMinutes { get; set; } = 10;
    }
}
