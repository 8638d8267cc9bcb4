using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using SelvaLin.Client.AddIn.Common.AddIn;
using SelvaLin.Client.AddIn.Common.Extensions;
using SelvaLin.Client.AddIn.Common.Models.Enums;
using SelvaLin.Client.AddIn.Common.Services;
using SelvaLin.Client.Common.Models;
using SelvaLin.Client.Common.Services;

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
            services.AddSingleton<IBaseTaskPaneFactory>(new TestTaskPanes());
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
        private readonly Dictionary<string, string> properties = new Dictionary<string, string>();

        public bool ApplicationActive => true;

        public int? ApplicationHWnd { get; set; }

        public string ApplicationVersion => "16.0.17531.20000";

        public string ApplicationPath => AppDomain.CurrentDomain.BaseDirectory;

        public string FolderPath { get; set; }

        public string FileName { get; set; }

        public void ActivateApplication()
        {
        }

        public void MinimizeApplicationWindow()
        {
        }

        public string GetCustomProperty(string key) => properties.TryGetValue(key, out var value) ? value : null;

        public void RemoveCustomProperty(string key) => properties.Remove(key);

        public void Save(bool isForce = false)
        {
        }
    }

    internal class TestTaskPanes : IBaseTaskPaneFactory
    {
        public List<KeyValuePair<MessageType, object>> Messages { get; } = new List<KeyValuePair<MessageType, object>>();

        public IBaseTaskPane GetBaseTaskPane(int hwnd) => null;

        public void BroadcastMessage(MessageType type, object data = null) => Messages.Add(new KeyValuePair<MessageType, object>(type, data));
    }

    /// <summary>
    /// A file server on 127.0.0.1: GET /files/&lt;name&gt; answers the bytes put under that name
    /// (404 for others), once its gate, if any, is opened; POST /appconfig answers Answer(body).
    /// </summary>
    internal sealed class TestFileServer : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();

        public TestFileServer()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Endpoint = $"http://127.0.0.1:{port}/";
            listener.Prefixes.Add(Endpoint);
            listener.Start();
            Task.Run(Serve);
        }

        public string Endpoint { get; }

        public Dictionary<string, byte[]> Files { get; } = new Dictionary<string, byte[]>();

        public Dictionary<string, TaskCompletionSource<bool>> Gates { get; } = new Dictionary<string, TaskCompletionSource<bool>>();

        public Func<string, string> Answer { get; set; }

        public void Dispose()
        {
            foreach (var gate in Gates.Values)
            {
                gate.TrySetResult(true);
            }

            listener.Close();
        }

        private async Task Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await listener.GetContextAsync();
                }
                catch (Exception)
                {
                    return;
                }

                _ = Task.Run(() => Reply(context));
            }
        }

        private async Task Reply(HttpListenerContext context)
        {
            var path = context.Request.Url.AbsolutePath;
            byte[] body = null;
            if (path == "/appconfig" && Answer != null)
            {
                using (var reader = new StreamReader(context.Request.InputStream))
                {
                    body = System.Text.Encoding.UTF8.GetBytes(Answer(await reader.ReadToEndAsync()));
                }
            }
            else if (path.StartsWith("/files/") && Files.TryGetValue(path.Substring(7), out body) && Gates.TryGetValue(path.Substring(7), out var gate))
            {
                await gate.Task;
            }

            context.Response.StatusCode = body == null ? 404 : 200;
            if (body != null)
            {
                await context.Response.OutputStream.WriteAsync(body, 0, body.Length);
            }

            context.Response.Close();
        }
    }
}
