using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using SelvaLin.Client.AddIn.Common.Services;
using Xunit;

// One test at a time: Mono's HttpListener and WebClient, loaded by tests running side by side,
// now and then fail a read ("would block", ReceiveFailure).
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SelvaLin.Client.AddIn.Common.Tests
{
    /// <summary>
    /// A backend for one test on 127.0.0.1: each request goes to the handler for its path (no
    /// query, no leading slash), which answers a status and a body (text or bytes); 404 otherwise.
    /// </summary>
    internal sealed class LocalApi : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();

        public LocalApi()
        {
            Url = $"http://127.0.0.1:{FreePort()}/";
            listener.Prefixes.Add(Url);
            listener.Start();
            Task.Run(async () =>
            {
                while (listener.IsListening)
                {
                    var context = await listener.GetContextAsync();
                    var path = context.Request.Url.AbsolutePath.TrimStart('/');
                    Calls.Enqueue(path);
                    var (status, body) = Routes.TryGetValue(path, out var handler) ? handler(context.Request) : (404, null);
                    context.Response.StatusCode = status;
                    var bytes = body as byte[] ?? Encoding.UTF8.GetBytes(body as string ?? string.Empty);
                    await context.Response.OutputStream.WriteAsync(bytes, 0, bytes.Length);
                    context.Response.Close();
                }
            });
        }

        public string Url { get; }

        public ConcurrentDictionary<string, Func<HttpListenerRequest, (int, object)>> Routes { get; } = new ConcurrentDictionary<string, Func<HttpListenerRequest, (int, object)>>();

        public ConcurrentQueue<string> Calls { get; } = new ConcurrentQueue<string>();

        public static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        /// <summary>
        /// The library's ApiService over a client named and set up as the add-in registers it.
        /// </summary>
        public static ApiService CreateApiService(string url, string deviceId = "device-1")
        {
            var services = new ServiceCollection();
            services.AddHttpClient("MSSelvaLin", c =>
            {
                c.BaseAddress = new Uri(url);
                c.DefaultRequestHeaders.Add("DeviceId", deviceId);
            });
            return new ApiService(services.BuildServiceProvider().GetRequiredService<IHttpClientFactory>(), NullLogger<IApiService>.Instance);
        }

        public ApiService CreateApiService() => CreateApiService(Url);

        public void Dispose() => listener.Close();
    }
}
