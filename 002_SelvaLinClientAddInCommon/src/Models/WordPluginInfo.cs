/*
 * Plugin settings mapped to JSON. The feature toggles default to true, so keys missing from the
 * JSON leave them on; IsWelcomeFormClosed defaults to false and RecentUsedFonts to an empty list.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace SelvaLin.Client.AddIn.Common.Models
{
    public class WordPluginInfo
    {
        [JsonProperty("firstStartTime")]
        public DateTimeOffset? FirstStartTime { get; set; }

        [JsonProperty("isWelcomeFormClosed")]
        public bool IsWelcomeFormClosed { get; set; } = false;

        [JsonProperty("version")]
        public string Version { get; set; }

        /// <summary>
        /// The JSON key differs from the property name, so renaming either one breaks reading
        /// existing JSON.
        /// </summary>
        [JsonProperty("isTaskPaneAutoOpen")]
        public bool EnableTaskPaneRecommendTemplate { get; set; } = true;

        [JsonProperty("isEditorToolsTaskPaneAutoOpen")]
        public bool EnableTaskPaneEditorTools { get; set; } = true;

        [JsonProperty("enableNavigationBarAutoOpen")]
        public bool EnableNavigationBarAutoOpen { get; set; } = true;

        [JsonProperty("enableBeautifyTableFloatButtonShow")]
        public bool EnableBeautifyTableFloatButtonShow { get; set; } = true;

        [JsonProperty("enableBeautifyChartFloatButtonShow")]
        public bool EnableBeautifyChartFloatButtonShow { get; set; } = true;

        [JsonProperty("enableRecognitionFloatButtonShow")]
        public bool EnableRecognitionFloatButtonShow { get; set; } = true;

        /// <summary>
        /// Without a JsonProperty attribute, this property is serialized under its own name,
        /// EnableFormTopMost.
        /// </summary>
        public bool EnableFormTopMost { get; set; } = true;

        [JsonProperty("RecentUsedFonts")]
        public List<OPBaseFontInfo> RecentUsedFonts { get; set; } = new();
    }
}
