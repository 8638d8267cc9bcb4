using System;
using Microsoft.Extensions.DependencyInjection;
using SelvaLin.Client.AddIn.Common.AddIn;
using SelvaLin.Client.AddIn.Common.Extensions;
using SelvaLin.Client.AddIn.Common.Services;
using SelvaLin.Client.AddInHost;
using SelvaLin.Client.Common.Models;
using SelvaLin.Client.Common.Services;
using SelvaLin.Client.Common.Utils;

namespace SelvaLin.Client.AddIn.Common.Tests
{
    /// <summary>
    /// The add-in's part of the composition: its app info, Office application and task panes,
    /// then the library's three DI calls. The user folders live in a temp folder.
    /// </summary>
    internal static class TestHost
    {
        public static ServiceCollection Services(string folder, string serverEndpoint, TestApplication application = null)
        {
            var services = new ServiceCollection();
            var appInfo = new TestAppInfo(serverEndpoint: serverEndpoint, pageEndpoint: "https://addin.selvalin.local");
            services.AddSingleton<IAppInfo>(appInfo);
            services.AddSingleton<IApplicationService>(application ?? new TestApplication());
            services.AddSingleton<IBaseTaskPaneFactory>(new TaskPaneFactory());
            services.AddSingleton<IDirectoryService>(new DirectoryService(appInfo, folder));
            // As an add-in does: the connection string from AppConfig (empty here: no app setting,
            // and the built-in one is empty). Reading it first also matters on Mono, where building
            // the telemetry configuration empties ConfigurationManager.AppSettings.
            services.AddCommonServices().AddCommonFormConfigs().AddApplicationInsightsLogging(AppConfig.ApplicationInsightsConnectionString, new OperationTelemetrySampleSettings());
            return services;
        }
    }

    /// <summary>
    /// The Office application as an add-in wraps it: a window handle and the open document.
    /// </summary>
    internal class TestApplication : IApplicationService
    {
        public bool ApplicationActive => true;

        public int? ApplicationHWnd { get; set; }

        public string ApplicationVersion => "16.0.17531.20000";

        public string ApplicationPath => AppDomain.CurrentDomain.BaseDirectory;

        public string FolderPath => null;

        public string FileName => null;

        public void ActivateApplication()
        {
        }

        public void MinimizeApplicationWindow()
        {
        }

        public string GetCustomProperty(string key) => null;

        public void RemoveCustomProperty(string key)
        {
        }

        public void Save(bool isForce = false)
        {
        }
    }

    /// <summary>
    /// Office installed as Microsoft 365 without a licence (the licence itself is read from
    /// Office's registry keys, which are empty here).
    /// </summary>
    internal class UnlicensedOffice : DeviceContextReader
    {
        public override string GetOfficeReleaseIds() => "O365ProPlusRetail";
    }
}
