using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using SelvaLin.Client.Common.Models;
using SelvaLin.Client.Common.Utils;
using SelvaLin.Client.Service.Extensions;
using Xunit;

namespace SelvaLin.Client.Service.Tests
{
    /// <summary>
    /// The service's host, built once per test run: building it sets the static provider the
    /// service's classes read, which can be set only once per process.
    /// </summary>
    public sealed class ServiceHostFixture : IDisposable
    {
        public IHost Host { get; } = Program.CreateHostBuilder(Array.Empty<string>()).Build();

        public T Get<T>() => Host.Services.GetRequiredService<T>();

        public void Dispose() => Host.Dispose();
    }

    /// <summary>
    /// Tests that use the host or the service's config folder run one after another.
    /// </summary>
    [CollectionDefinition("Service host")]
    public class ServiceHostCollection : ICollectionFixture<ServiceHostFixture>
    {
    }

    internal class FixedDeviceReader : DeviceContextReader
    {
        private readonly string id;

        public FixedDeviceReader(string id)
        {
            this.id = id;
        }

        public override string GetDeviceUniqueId() => id;
    }

    /// <summary>
    /// Keeps each message logged, in order; logging a message that holds ThrowOn throws once it is kept.
    /// </summary>
    internal sealed class RecordingLogger<T> : ILogger<T>
    {
        public BlockingCollection<string> Messages { get; } = new BlockingCollection<string>();

        public string ThrowOn { get; set; }

        public IDisposable BeginScope<TState>(TState state) => null;

        public bool IsEnabled(LogLevel logLevel) => true;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter)
        {
            var message = formatter(state, exception);
            Messages.Add(message);
            if (ThrowOn != null && message.Contains(ThrowOn))
            {
                throw new InvalidOperationException(message);
            }
        }
    }

    /// <summary>
    /// Installed version 2.0.0.0 (no registry here), with the given app-config server.
    /// </summary>
    internal class TestAppInfo : AppInfo
    {
        private readonly string serverEndpoint;

        public TestAppInfo(string serverEndpoint = null)
        {
            this.serverEndpoint = serverEndpoint;
        }

        public override string RunningVersion => "2.0.0.0";

        public override string ServerEndpoint => serverEndpoint;
    }

    /// <summary>
    /// An HTTP server on 127.0.0.1 that answers each request with the handler's bytes (404 for null).
    /// </summary>
    internal sealed class LocalHttpServer : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();

        public LocalHttpServer(Func<HttpListenerRequest, byte[]> answer)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
            probe.Stop();
            listener.Prefixes.Add(Url);
            listener.Start();
            Task.Run(async () =>
            {
                while (listener.IsListening)
                {
                    var context = await listener.GetContextAsync();
                    var body = answer(context.Request);
                    context.Response.StatusCode = body == null ? 404 : 200;
                    if (body != null)
                    {
                        await context.Response.OutputStream.WriteAsync(body);
                    }

                    context.Response.Close();
                }
            });
        }

        public string Url { get; }

        public void Dispose() => listener.Close();
    }

    /// <summary>
    /// Files in the service's config folder that a test changes; Dispose puts them back as they were.
    /// </summary>
    internal sealed class ConfigFolderFiles : IDisposable
    {
        private readonly Dictionary<string, byte[]> saved = new Dictionary<string, byte[]>();

        public ConfigFolderFiles(params string[] names)
        {
            foreach (var name in names)
            {
                var path = Path(name);
                saved[path] = File.Exists(path) ? File.ReadAllBytes(path) : null;
                File.Delete(path);
            }
        }

        public static string Path(string name) => System.IO.Path.Combine(CommonExtension.GetCommonHighPrivilegeConfigPath(), name);

        public void Dispose()
        {
            foreach (var file in saved)
            {
                if (file.Value == null)
                {
                    File.Delete(file.Key);
                }
                else
                {
                    File.WriteAllBytes(file.Key, file.Value);
                }
            }
        }
    }
}
