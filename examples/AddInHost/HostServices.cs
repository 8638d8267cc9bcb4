using System;
using System.IO;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Office.Core;
using SelvaLin.Client.AddIn.Common.AddIn;
using SelvaLin.Client.AddIn.Common.Models.FormConfigs;
using SelvaLin.Client.AddIn.Common.Services;
using SelvaLin.Client.Common.Services;

namespace SelvaLin.Client.AddInHost
{
    public static class HostServices
    {
        /// <summary>
        /// The add-in's own part besides its app info and Office application: its task panes, its
        /// windows' configs and its ribbon.
        /// </summary>
        public static IServiceCollection AddHostServices(this IServiceCollection services)
        {
            return services
                .AddSingleton<IBaseTaskPaneFactory, TaskPaneFactory>()
                .AddSingleton<IBaseFormConfig, HostContentPaneFormConfig>()
                .AddSingleton<IBaseFormConfig, HostPersonalCenterFormConfig>()
                .AddSingleton<IBaseFormConfig, HostMemberFormConfig>()
                .AddSingleton<IBaseFormConfig, HostClaimFormConfig>()
                .AddSingleton<IBaseFormConfig, HostRedeemFormConfig>()
                .AddSingleton<BaseRibbonXML>();
        }

        /// <summary>
        /// What the add-in does when Office loads it, on Office's UI thread: its ribbon, Explorer's
        /// right-click requests, the site messages, the converted-file preview on each document opened, the WebView2
        /// runtime check and the start-up prompt (welcome, what's new or M365), which the task
        /// ends with.
        /// </summary>
        public static Task StartAsync(this IServiceProvider provider, OfficeWindow office)
        {
            using (var ribbonXml = new StreamReader(typeof(HostServices).Assembly.GetManifestResourceStream("Ribbon.xml")))
            {
                office.Ribbon.Load(ribbonXml.ReadToEnd(), provider.GetRequiredService<BaseRibbonXML>());
            }

            provider.GetRequiredService<ContextMenuService>().RegisterContextMenuServiceToClientSyncEvents();
            // Polls the signed-in user's site messages from here on.
            provider.GetRequiredService<ISiteInMessageService>();
            var previewConvertedFileService = provider.GetRequiredService<PreviewConvertedFileService>();
            office.DocumentOpen += document => previewConvertedFileService.HandleOfficeFileOpenAsync(document.FullName);

            var logger = provider.GetRequiredService<ILoggerFactory>().CreateLogger(nameof(HostServices));
            var webView2Runtime = provider.GetRequiredService<IWebView2RuntimeService>();
            var version = webView2Runtime.GetWebView2RuntimeVersion();
            logger.LogInformation("WebView2 runtime: {Version}", string.IsNullOrEmpty(version) ? "none" : version);
            if (string.IsNullOrEmpty(version))
            {
                try
                {
                    logger.LogInformation("WebView2 runtime installer exit code: {Code}", webView2Runtime.InstallWebView2Runtime(true));
                }
                catch (Exception ex)
                {
                    logger.LogWarning(ex, "WebView2 runtime not installed");
                }
            }

            return provider.GetRequiredService<NotificationService>().ShowNotificationFormAsync((int)office.Handle);
        }
    }
}
