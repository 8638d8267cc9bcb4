/*
 * Excel-specific plugin preferences and state stored as JSON. Most of it is feature toggles that
 * default to true, plus a first-start time and a version. This type defines no ShouldSerialize
 * methods, so every property is written out.
 */
using System;
using Newtonsoft.Json;

namespace SelvaLin.Client.AddIn.Common.Models
{
    /// <summary>
    /// EnableTaskPaneAutoOpen is stored under the JSON key "isTaskPaneAutoOpen". EnableFormTopMost
    /// has no JsonProperty, so its key is its own property name, and renaming the property changes
    /// the stored key.
    /// </summary>
    public class ExcelPluginInfo
    {
        /// <summary>
        /// 是否使用过“使用模板创建”
        /// </summary>
        [JsonProperty("isCreateFromTemplateUsed")]
        public bool IsCreateFromTemplateUsed { get; set; }

        /// <summary>
        /// 首次启动时间，注意！仅更新一次，用于统计新安装用户数
        /// </summary>
        [JsonProperty("firstStartTime")]
        public DateTimeOffset? FirstStartTime { get; set; }

        /// <summary>
        /// 欢迎页是否关闭
        /// </summary>
        [JsonProperty("isWelcomeFormClosed")]
        public bool IsWelcomeFormClosed { get; set; }

        /// <summary>
        /// 启动任务窗格
        /// </summary>
        [JsonProperty("isTaskPaneAutoOpen")]
        public bool EnableTaskPaneAutoOpen { get; set; } = true;

        /// <summary>
        /// 置顶表单窗口
        /// </summary>
        public bool EnableFormTopMost { get; set; } = true;

        /// <summary>
        /// 美化图表浮动按钮显示
        /// </summary>
        [JsonProperty("enableBeautifyChartFloatButtonShow")]
        public bool EnableBeautifyChartFloatButtonShow { get; set; } = true;

        /// <summary>
        /// 筛选浮动按钮显示
        /// </summary>
        [JsonProperty("enableFilterFloatButtonShow")]
        public bool EnableFilterFloatButtonShow { get; set; } = true;

        /// <summary>
        /// 工具箱浮动按钮显示
        /// </summary>
        [JsonProperty("enableToolBoxFloatButtonShow")]
        public bool EnableToolBoxFloatButtonShow { get; set; } = true;

        /// <summary>
        /// 版本信息
        /// </summary>
        [JsonProperty("version")]
        public string Version { get; set; }
    }
}
