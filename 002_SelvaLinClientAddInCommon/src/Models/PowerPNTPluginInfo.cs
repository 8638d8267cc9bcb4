/*
 * PPT-specific plugin preferences and state stored as JSON. It holds toggles for the task pane,
 * the navigation bar and the floating buttons, which mostly default to true, plus a first-start
 * time, template and welcome flags, and a version. EnableTaskPaneRecommendSlide is the exception
 * and defaults to false.
 */
using System;
using Newtonsoft.Json;


namespace SelvaLin.Client.AddIn.Common.Models
{
    /// <summary>
    /// EnableTaskPaneRecommendSlide is read from "isTaskPaneRecommendSlide" but never written, so a
    /// saved and reloaded instance returns to false unless that key comes from elsewhere.
    /// EnableFormTopMost has no JsonProperty and is keyed by its property name.
    /// EnableTaskPaneAutoOpen uses the same "isTaskPaneAutoOpen" key as PluginInfo and
    /// ExcelPluginInfo.
    /// </summary>
    public class PowerPNTPluginInfo
    {
        /// <summary>
        /// 覆盖任务窗格
        /// </summary>
        [JsonProperty("isTaskPaneRecommendSlide")]
        public bool EnableTaskPaneRecommendSlide { get; set; } = false;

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
        /// 是否使用过“使用模板创建”
        /// </summary>
        [JsonProperty("isCreateFromTemplateUsed")]
        public bool IsCreateFromTemplateUsed { get; set; }

        /// <summary>
        /// 版本信息
        /// </summary>
        [JsonProperty("version")]
        public string Version { get; set; }

        /// <summary>
        /// 启动任务窗格
        /// </summary>
        [JsonProperty("isTaskPaneAutoOpen")]
        public bool EnableTaskPaneAutoOpen { get; set; } = true;

        /// <summary>
        /// 自动打开右侧功能栏
        /// </summary>
        [JsonProperty("enableNavigationBarAutoOpen")]
        public bool EnableNavigationBarAutoOpen { get; set; } = true;


        /// <summary>
        /// 工具箱浮动按钮显示
        /// </summary>
        [JsonProperty("enableToRelationComponentFloatButtonShow ")]
        public bool EnableToRelationComponentFloatButtonShow { get; set; } = true;

        /// <summary>
        /// 美化表格浮动按钮显示
        /// </summary>
        [JsonProperty("enableBeautifyTableFloatButtonShow")]
        public bool EnableBeautifyTableFloatButtonShow { get; set; } = true;
        /// <summary>
        /// 美化图表浮动按钮显示
        /// </summary>
        [JsonProperty("enableBeautifyChartFloatButtonShow")]
        public bool EnableBeautifyChartFloatButtonShow { get; set; } = true;

        /// <summary>
        /// 内容识别浮动按钮显示
        /// </summary>
        [JsonProperty("enableRecognitionFloatButtonShow")]
        public bool EnableRecognitionFloatButtonShow { get; set; } = true;

        /// <summary>
        /// 置顶表单窗口
        /// </summary>
        public bool EnableFormTopMost { get; set; } = true;

        /// <summary>
        /// 以下内容均不上传
        /// </summary>
        public bool ShouldSerializeEnableTaskPaneRecommendSlide() { return false; }
    }
}
