using System.IO;
using Microsoft.Extensions.Logging.Abstractions;
using SelvaLin.Client.Common.Models;
using SelvaLin.Client.Common.Utils;
using SelvaLin.Client.Service.Configuration;
using Xunit;

namespace SelvaLin.Client.Service.Tests
{
    public class CommonUtilsTests
    {
        [Fact]
        public void AesHelperRoundTripsAndRefusesWrongKeyOrGarbage()
        {
            var cipher = AesHelper.EncryptData("{\"RightClickDisabled\":true}", AesKey.GetKey);

            Assert.Equal("{\"RightClickDisabled\":true}", AesHelper.DecryptData(cipher + "\r\n", AesKey.GetKey));
            Assert.NotEqual(cipher, AesHelper.EncryptData("{\"RightClickDisabled\":true}", AesKey.GetKey));
            Assert.Null(AesHelper.DecryptData(cipher, "0123456789abcdef0123456789ABCDEF"));
            Assert.Null(AesHelper.DecryptData("not base64 at all", AesKey.GetKey));
            Assert.Null(AesHelper.DecryptData("c2hvcnQ=", AesKey.GetKey));
        }

        [Theory]
        [InlineData("6f9619ff-8b86-d011-b42d-00c04fc964ff")]
        [InlineData("machine-b")]
        public void FlightHelperGivesTheFlightRuleServiceBucket(string deviceId)
        {
            var bucket = System.Math.Abs(FlightHelper.GetHashFromString(deviceId)) % 100;
            var rule = new DeviceIdFlightRuleService(NullLogger<DeviceIdFlightRuleService>.Instance, new FixedDeviceReader(deviceId));

            Assert.True(rule.Execute(new { ValidRange = $"{bucket},{bucket + 1}" }));
            Assert.False(rule.Execute(new { ValidRange = $"{bucket + 1},{bucket + 2}" }));
        }

        [Fact]
        public void FlightRuleStripsTheRangeLineOnlyOnFlight()
        {
            var bucket = System.Math.Abs(FlightHelper.GetHashFromString("machine-b")) % 100;
            var rule = new DeviceIdFlightRuleService(NullLogger<DeviceIdFlightRuleService>.Instance, new FixedDeviceReader("machine-b"));

            Assert.True(rule.TryExecute($" {bucket}, {bucket + 1}\r\n{{\"a\":1}}\nb", out var payload));
            Assert.Equal("{\"a\":1}\nb", payload);
            Assert.False(rule.TryExecute($"{bucket + 1},{bucket + 2}\n{{\"a\":1}}", out payload));
            Assert.Equal(string.Empty, payload);
            Assert.True(rule.TryExecute("{\"a\":1}", out payload));
            Assert.Equal("{\"a\":1}", payload);
            Assert.False(rule.TryExecute(string.Empty, out payload));

            Assert.True(rule.Execute(new { ValidRange = string.Empty }));
            Assert.False(rule.Execute(new { Range = "0,100" }));
            Assert.False(new DeviceIdFlightRuleService(NullLogger<DeviceIdFlightRuleService>.Instance, new FixedDeviceReader(string.Empty)).Execute(new { ValidRange = "0,100" }));
        }

        [Fact]
        public void LogSampleHelperFallsBackToDefaultsOnMissingOrBrokenFile()
        {
            var path = Path.GetTempFileName();
            File.WriteAllText(path, "{ not json");
            Assert.Empty(LogSampleHelper.LoadSampleConfig(path).SamplingPercentages);
            Assert.Empty(LogSampleHelper.LoadSampleConfig(path + ".missing").SamplingPercentages);

            File.WriteAllText(path, "{\"SamplingPercentages\":{\"CheckUpdate\":25}}");
            Assert.Equal(25, LogSampleHelper.LoadSampleConfig(path).SamplingPercentages["CheckUpdate"]);
            File.Delete(path);
        }
    }
}
