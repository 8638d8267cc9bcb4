/*
 * Runs once when the host starts the background service. It makes sure the config path exists,
 * then resolves each job from the dependency-injection container and calls its Start, one after
 * another on the calling thread. Start<T> puts resolution and start in one try, so a missing
 * registration and a throwing Start both end as a log entry, and the next job still starts.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using SelvaLin.Client.Service.Extensions;
using SelvaLin.Client.Service.Services;

namespace SelvaLin.Client.Service
{
    /// <summary>
    /// Starts the service's jobs: first those that act on config changes, then the app-config
    /// refresh that raises them. A job that can't be built or started is logged and skipped.
    /// </summary>
    public class Worker : BackgroundService
    {
        private readonly IServiceProvider serviceProvider;
        private readonly ILogger<Worker> logger;

        public Worker(IServiceProvider serviceProvider, ILogger<Worker> logger)
        {
            this.serviceProvider = serviceProvider;
            this.logger = logger;
        }

        protected override Task ExecuteAsync(CancellationToken stoppingToken)
        {
            // Runs before any job starts, so each job finds the config path in place.
            CommonExtension.CreateConfigPath();
            Start<RightClickControlService>(service => service.Start());
            Start<LogSamplingConfigService>(service => service.Start());
            Start<AutoUpdateService>(service => service.Start());
            Start<UserBehaviorService>(service => service.Start());
            Start<PostEventViewService>(service => service.Start());
            Start<AppConfigAutoRefreshService>(service => service.Start());
            // Nothing is awaited: ExecuteAsync finishes as soon as every Start call has returned.
            return Task.CompletedTask;
        }

        private void Start<T>(Action<T> start)
        {
            try
            {
                // GetRequiredService throws when T is not registered, and the catch below logs
                // that as a failed start.
                start(serviceProvider.GetRequiredService<T>());
                logger.LogInformation("[Worker] {service} started.", typeof(T).Name);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "[Worker] {service} could not start: {reason}", typeof(T).Name, ex.Message);
            }
        }
    }
}
