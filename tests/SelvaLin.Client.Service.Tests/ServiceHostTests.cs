/*
 * Starts and stops the shared host, then reads only the part of the service's log file written
 * during that run, checking that the worker reported five of its services as started and one as
 * unable to start.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using SelvaLin.Client.Service;
using SelvaLin.Client.Service.Extensions;
using Xunit;

namespace SelvaLin.Client.Service.Tests
{
    [Collection("Service host")]
    public class ServiceHostTests
    {
        private readonly ServiceHostFixture fixture;

        public ServiceHostTests(ServiceHostFixture fixture)
        {
            this.fixture = fixture;
        }

        [Fact]
        public async Task HostStartsWorkerAndItsServices()
        {
            var logPath = Path.Combine(CommonExtension.GetCommonConfigPath(), System.Diagnostics.Process.GetCurrentProcess().ProcessName + ".log");
            // The log's current length, so lines from earlier runs are skipped.
            var logStart = File.Exists(logPath) ? new FileInfo(logPath).Length : 0;

            await fixture.Host.StartAsync();
            await fixture.Host.StopAsync();

            string log;
            // ReadWrite sharing lets the file open while another handle still has it open for
            // writing.
            using (var stream = new FileStream(logPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                stream.Seek(logStart, SeekOrigin.Begin);
                log = new StreamReader(stream).ReadToEnd();
            }

            // Each of these five services must have logged its start line.
            foreach (var service in new[] { "RightClickControlService", "LogSamplingConfigService", "AutoUpdateService", "UserBehaviorService", "AppConfigAutoRefreshService" })
            {
                Assert.Contains($"[Worker] {service} started.", log);
            }

            // Its App Insights client is built from the hidden connection string, which is left empty.
            Assert.Contains("[Worker] PostEventViewService could not start", log);
        }
    }
}
