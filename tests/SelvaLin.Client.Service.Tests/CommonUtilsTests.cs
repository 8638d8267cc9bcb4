/*
 * Checks two helpers without the shared host. The device flight rule reads a leading "low,high"
 * line off a payload and keeps or refuses the payload by the device's hash bucket. GetSingletons
 * lists each singleton registered for an interface in a built provider.
 */
using System.Linq;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using SelvaLin.Client.Common.Models;
using IBaseOption = SelvaLin.Client.Common.Models.Options.IBaseOption;
using SelvaLin.Client.Common.Utils;
using SelvaLin.Client.Service.Configuration;
using SelvaLin.Client.Service.Extensions;
using SelvaLin.Client.Service.Models.Options;
using Xunit;

namespace SelvaLin.Client.Service.Tests
{
    public class CommonUtilsTests
    {
        [Fact]
        public void FlightRuleStripsTheRangeLineOnlyOnFlight()
        {
            // machine-b's bucket, in 0..99, so "bucket, bucket+1" covers it and the next range
            // does not.
            var bucket = System.Math.Abs(FlightHelper.GetHashFromString("machine-b")) % 100;
            var rule = new DeviceIdFlightRuleService(NullLogger<DeviceIdFlightRuleService>.Instance, new FixedDeviceReader("machine-b"));

            // Spaces around the numbers and a \r\n line end are accepted; only the range line is
            // stripped, and the rest keeps its own line breaks.
            Assert.True(rule.TryExecute($" {bucket}, {bucket + 1}\r\n{{\"a\":1}}\nb", out var payload));
            Assert.Equal("{\"a\":1}\nb", payload);
            // Out of range gives false, with the payload set to empty.
            Assert.False(rule.TryExecute($"{bucket + 1},{bucket + 2}\n{{\"a\":1}}", out payload));
            Assert.Equal(string.Empty, payload);
            // A payload with no range line passes through whole; an empty one is refused.
            Assert.True(rule.TryExecute("{\"a\":1}", out payload));
            Assert.Equal("{\"a\":1}", payload);
            Assert.False(rule.TryExecute(string.Empty, out payload));

            // Execute reads ValidRange from any object: an empty value passes, an object without
            // ValidRange fails, and a device with no id fails even for 0,100.
            Assert.True(rule.Execute(new { ValidRange = string.Empty }));
            Assert.False(rule.Execute(new { Range = "0,100" }));
            Assert.False(new DeviceIdFlightRuleService(NullLogger<DeviceIdFlightRuleService>.Instance, new FixedDeviceReader(string.Empty)).Execute(new { ValidRange = "0,100" }));
        }

        [Fact]
        public void GetSingletonsGivesEachRegisteredOptionOnce()
        {
            var services = new ServiceCollection();
            // The collection registers itself. The options under IBaseOption and one settings
            // class registered under its own type are all expected back, once each, in
            // registration order.
            services.AddSingleton<IServiceCollection>(services)
                    .AddSingleton<IBaseOption, AutoUpdateOptions>()
                    .AddSingleton<IBaseOption, RightClickConfigSettings>()
                    .AddSingleton<OperationTelemetrySampleSettings>();
            using var provider = services.BuildServiceProvider();

            Assert.Equal(new[] { nameof(AutoUpdateOptions), nameof(RightClickConfigSettings), nameof(OperationTelemetrySampleSettings) }, provider.GetSingletons<IBaseOption>().Select(option => option.GetType().Name));
        }
    }
}
