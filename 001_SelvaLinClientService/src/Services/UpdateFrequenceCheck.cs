/*
 * Throttles repeated updates to one version by keeping that version, a first-attempt time and an
 * attempt count in a JSON profile under the high-privilege common config folder. RecordUpdate
 * reads the profile without loading it, so it sees the stored record only after
 * IsUpdateFrequenceAllow has loaded the file on the same instance.
 */
using Microsoft.Extensions.Logging;
using SelvaLin.Client.Service.Extensions;
using SelvaLin.Client.Service.Models;
using System;
using System.IO;

namespace SelvaLin.Client.Service.Services
{
    /// <summary>
    /// 检查文件项目的刷新频率
    /// </summary>
    public class UpdateFrequenceCheck
    {
        private readonly string _profliePath = string.Empty;
        /// <summary>
        /// One profile object serves the whole lifetime of this instance; each check reloads it
        /// from disk, merging the file's entries over what it already holds.
        /// </summary>
        private readonly JsonProfile _profileJson = new JsonProfile();
        private readonly ILogger<UpdateFrequenceCheck> _logger;

        /// <summary>
        /// ctor
        /// </summary>
        public UpdateFrequenceCheck(ILogger<UpdateFrequenceCheck> logger)
        {
            _logger = logger;
            _profliePath = Path.Combine(CommonExtension.GetCommonHighPrivilegeConfigPath(), "PrivacySetting.json");
        }

        /// <summary>
        /// 是否允许刷新
        /// </summary>
        /// <param name="version">版本</param>
        /// <param name="frequencyMinute">判断时间范围（分钟）</param>
        /// <param name="timesInFrequency">时间范围内允许刷新次数</param>
        /// <returns></returns>
        public bool IsUpdateFrequenceAllow(string version, double frequencyMinute, int timesInFrequency)
        {
            // Limiting is off for an empty version, a window of 60 minutes or less, or fewer than
            // two allowed attempts, e.g. ("1.2", 30, 5) always returns true.
            if (string.IsNullOrEmpty(version) || frequencyMinute <= 60 || timesInFrequency <= 1)
            {
                return true;
            }

            try
            {
                _profileJson.Load<UpdateFrequenceConfig>(_profliePath);
            }
            catch (Exception e)
            {
                _logger.LogError("[Update][IsUpdateFrequenceAllow] Exception={Exception}.", e);
                _logger.LogError(e, "[Update][IsUpdateFrequenceAllow] Failed");
                return true;
            }

            try
            {
                var config = _profileJson.Get<UpdateFrequenceConfig>();
                if (!version.Equals(config.Version, StringComparison.OrdinalIgnoreCase))
                {
                    //不同版本不做限制
                    return true;
                }

                if (config.TryTimes < timesInFrequency)
                {
                    //不到次数
                    return true;
                }

                // Example: window 120, limit 3, same version, TryTimes 3 and a first attempt 30
                // minutes ago give diff 30, so the update is refused; once diff exceeds 120 it is
                // allowed again.
                var diff = (DateTime.UtcNow - config.FirstTime).TotalMinutes;
                if (diff > frequencyMinute)
                {
                    //超过频率
                    return true;
                }

                return false;
            }
            catch (Exception e)
            {
                _logger.LogError("[update][IsUpdateFrequenceAllow] Read file error, Exception={Exception}.", e);
                _logger.LogError(e, "[update][IsUpdateFrequenceAllow] Read file error");
                return true;
            }
        }

        public void RecordUpdate(string version)
        {
            if (string.IsNullOrEmpty(version))
            {
                return;
            }

            try
            {
                var config = _profileJson.Get<UpdateFrequenceConfig>();
                if (!version.Equals(config.Version, StringComparison.OrdinalIgnoreCase))
                {
                    config.Version = version;
                    config.TryTimes = 1;
                    // FirstTime is set only when the version changes or the count is not positive;
                    // a repeat of the same version only increments the count, so the window keeps
                    // counting from the first attempt.
                    config.FirstTime = DateTime.UtcNow;
                }
                else if (config.TryTimes <= 0)
                {
                    config.TryTimes = 1;
                    config.FirstTime = DateTime.UtcNow;
                }
                else
                {
                    config.TryTimes++;
                }

                _profileJson.AddOrUpdate(config);
            }
            catch (Exception e)
            {
                _logger.LogError("[update][RecordUpdate] Write file error, Exception={Exception}.", e);
                _logger.LogError(e, "[update][RecordUpdate] Write file error");
            }
        }
    }
}
