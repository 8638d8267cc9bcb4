/*
 * Shared plugin settings and state stored as JSON. It holds feature toggles, usage records, and
 * nested info objects for PPT, Word and Excel. Several of its properties are read from JSON but
 * never written back, using Json.NET's ShouldSerialize convention.
 */
using System;
using Newtonsoft.Json;


namespace SelvaLin.Client.AddIn.Common.Models
{
    /// <summary>
    /// FirstStartTime uses the JSON key "installedTime". IsFontPermissionClosed has no
    /// JsonProperty, so its key is its property name. The Enable toggles default to true whenever
    /// the JSON leaves them out.
    /// </summary>
    public class PluginInfo
    {
        /// <summary>
        /// 首次启动时间，注意！仅更新一次，用于统计新安装用户数
        /// </summary>
        [JsonProperty("installedTime")]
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
        /// 页面显示频控相关信息，用于接口设置频控上限
        /// </summary>
        [JsonProperty("lastFPSDate")]
        public DateTimeOffset? LastFPSDate { get; set; }

        /// <summary>
        /// M365 相关窗体使用记录
        /// </summary>
        [JsonProperty("m365FormCountAndTime")]
        public M365FormCountAndTime M365FormCountAndTime { get; set; }

        /// <summary>
        /// 填写且经校验通过的作者信息
        /// </summary>
        [JsonProperty("officeAuthor")]
        public string OfficeAuthor { get; set; }

        /// <summary>
        /// 将该字体面板提供给  PPT、Word 使用
        /// </summary>
        public bool IsFontPermissionClosed { get; set; }

        /// <summary>
        /// PPT相关的配置
        /// </summary>
        [JsonProperty("powerPNTPluginInfo")]
        public PowerPNTPluginInfo PowerPNTPluginInfo { get; set; }

        /// <summary>
        /// Word相关的配置
        /// </summary>
        [JsonProperty("wordPluginInfo")]
        public WordPluginInfo WordPluginInfo { get; set; }

        /// <summary>
        /// Excel相关的配置
        /// </summary>
        [JsonProperty("excelPluginInfo")]
        public ExcelPluginInfo ExcelPluginInfo { get; set; }

        /// <summary>
        /// 任务侧边栏打开
        /// </summary>
        [JsonProperty("isTaskPaneAutoOpen")]
        public bool EnableTaskPaneAutoOpen { get; set; } = true;

        /// <summary>
        /// 允许上传用户数据
        /// </summary>
        [JsonProperty("enableUserUploadData")]
        public bool EnableUserUploadData { get; set; } = true;

        /// <summary>
        /// 接收更新或兑换通知
        /// </summary>
        [JsonProperty("enableUserReceiveNotification")]
        public bool EnableUserReceiveNotification { get; set; } = true;

        /// <summary>
        /// 允许有效期文件预览功能上传相关文件
        /// </summary>
        [JsonProperty("enableUserUploadFileInPDFFeature")]
        public bool EnableUserUploadFileInPDFFeature { get; set; } = true;

        /// <summary>
        /// 以下内容均不上传
        /// </summary>
        public bool ShouldSerializeEnableTaskPaneAutoOpen() { return false; }
        /// <summary>
        /// Json.NET calls ShouldSerializeX before writing property X. Returning false drops X from
        /// the output, but deserialization still fills it from stored JSON.
        /// </summary>
        public bool ShouldSerializeFirstStartTime() { return false; }
        /// <summary>
        /// These rules apply only to this object. The nested info objects decide for themselves;
        /// for example, ExcelPluginInfo still writes its own isWelcomeFormClosed and
        /// firstStartTime.
        /// </summary>
        public bool ShouldSerializeIsWelcomeFormClosed() { return false; }
        public bool ShouldSerializeIsCreateFromTemplateUsed() { return false; }
        public bool ShouldSerializeIsTopic2PPTUsed() { return false; }
        /// <summary>
        /// Version is also dropped from the output, so JSON written from this object carries no
        /// top-level version.
        /// </summary>
        public bool ShouldSerializeVersion() { return false; }
    }
}
