/*
 * Hosts the client as a Windows service: Main builds a generic host from the registrations made in
 * CreateHostBuilder and runs it until shutdown. Registration adds the feature singletons and the
 * Worker hosted service, which the host starts when it runs.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using SelvaLin.Client.Common.Services;
using SelvaLin.Client.Service.Configuration;
using SelvaLin.Client.Service.Extensions;
using SelvaLin.Client.Service.Services;

namespace SelvaLin.Client.Service
{
    public class Program
    {
        public static void Main(string[] args)
        {
            // Build fixes the registrations made in CreateHostBuilder; Run blocks the calling
            // thread until the host stops.
            IHost host = CreateHostBuilder(args).Build();
            host.Run();
        }

        public static IHostBuilder CreateHostBuilder(string[] args) =>
            Host.CreateDefaultBuilder(args)
                .UseWindowsService(options =>
                {
                    // Name under which the host registers itself when it runs as a Windows
                    // service.
                    options.ServiceName = "Microsoft SelvaLin Service";
                })
                .ConfigureServices((hostContext, services) =>
                {
                    // The collection registers itself as a singleton so later code can resolve
                    // IServiceCollection; in this chain only DeviceIdFlightRuleService is
                    // registered behind an interface.
                    services.AddSingleton<IServiceCollection>(services)
                            .AddCommonServices()
                            .AddSingleton<AutoUpdateService>()
                            .AddSingleton<RightClickControlService>()
                            .AddSingleton<LogSamplingConfigService>()
                            .AddSingleton<IConfigRuleService, DeviceIdFlightRuleService>()
                            .AddSingleton<UpdateRuleService>()
                            .AddSingleton<UpdateService>()
                            .AddSingleton<PostEventViewService>()
                            .AddSingleton<UserBehaviorService>()
                            .AddHostedService<Worker>();

                    // A provider is built from the registrations so far and handed to the
                    // ConfigureServices extension during host configuration, apart from the
                    // provider the host builds itself.
                    var serviceProvider = services.BuildServiceProvider();
                    serviceProvider.ConfigureServices();
                });
    }
}
