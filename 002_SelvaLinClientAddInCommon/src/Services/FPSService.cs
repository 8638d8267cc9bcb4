using Microsoft.Extensions.Logging;
using SelvaLin.Client.AddIn.Common.Models;
using System;

namespace SelvaLin.Client.AddIn.Common.Services
{
    /// <summary>
    /// Decides whether the FPS prompt may show, from the server's FPS config (fetched once per
    /// process) and the date it last showed.
    /// </summary>
    public class FPSService : IFPSService
    {
        private readonly IApiService apiService;
        private readonly IPluginInfoService pluginInfoService;
        private readonly ILogger<FPSService> logger;
        private FPSConfigModel config;

        public FPSService(IApiService apiService, IPluginInfoService pluginInfoService, ILogger<FPSService> logger)
        {
            this.apiService = apiService ?? throw new ArgumentNullException(nameof(apiService));
            this.pluginInfoService = pluginInfoService ?? throw new ArgumentNullException(nameof(pluginInfoService));
            this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        /// <summary>
        /// True when FPS is enabled, the category has a display probability, IntervalInHours have
        /// passed since it last showed, and a random draw falls below that probability (0 to 1).
        /// </summary>
        public bool IfShowFPS(string contentCategory)
        {
            try
            {
                // ApiService never resumes on the caller's context, so waiting here is safe.
                this.config = this.config ?? this.apiService.GetFPSConfigAsync().GetAwaiter().GetResult();
                if (this.config == null || !this.config.IsEnabled || this.config.DisplayProbability == null || contentCategory == null ||
                    !this.config.DisplayProbability.TryGetValue(contentCategory, out var probability))
                {
                    return false;
                }

                var lastDate = this.pluginInfoService.GetLastFPSDate();
                if (lastDate.HasValue && DateTimeOffset.UtcNow - lastDate.Value < TimeSpan.FromHours(this.config.IntervalInHours))
                {
                    return false;
                }

                return AddIn.Utils.GenerateRandomFloatNumber() < probability;
            }
            catch (Exception ex)
            {
                this.logger.LogWarning(ex, "Fail to decide FPS display, category: {category}", contentCategory);
                return false;
            }
        }

        public void UpdateFPSDate()
        {
            this.pluginInfoService.UpdateLastFPSDate(DateTimeOffset.UtcNow);
        }
    }
}
