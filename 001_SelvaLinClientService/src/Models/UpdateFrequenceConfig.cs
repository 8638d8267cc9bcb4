using System;

namespace SelvaLin.Client.Service.Models
{
    /// <summary>
    /// 更新频率限制
    /// </summary>
    public class UpdateFrequenceConfig
    {
        /// <summary>
        /// 版本
        /// </summary>
        public string Version { get; set; } = string.Empty;

        /// <summary>
        /// 首次刷新时间
        /// </summary>
        public DateTime FirstTime { get; set; } = DateTime.Now;

        /// <summary>
        /// 刷新次数
        /// </summary>
        public int TryTimes { get; set; } = 0;
    }
}
