using Newtonsoft.Json;

namespace SelvaLin.Client.Service.Models
{
    /// <summary>
    /// 用户程序行为
    /// </summary>
    public class UserApplicationBehavior
    {
        /// <summary>
        /// 插件加载状态
        /// </summary>
        [JsonProperty("addinLoadBehavior")]
        public int AddinLoadBehavior { get; set; }

        /// <summary>
        /// 插件加载次数
        /// </summary>
        [JsonProperty("addinLoadCount")]
        public int AddinLoadCount { get; set; }

        /// <summary>
        /// 默认应用程序路径
        /// </summary>
        [JsonProperty("defaultApplication")]
        public string DefaultApplication { get; set; }
    }
}
