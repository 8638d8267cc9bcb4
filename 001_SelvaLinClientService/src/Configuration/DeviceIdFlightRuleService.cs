using Microsoft.Extensions.Logging;
using SelvaLin.Client.Common.Utils;
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace SelvaLin.Client.Service.Configuration
{
    /// <summary>
    /// Flight service by device id.
    /// </summary>
    public class DeviceIdFlightRuleService : IConfigRuleService
    {
        /// <summary>
        /// Current device id, which uses to do flight is SHA256 algorithm.
        /// </summary>
        private readonly string _deviceId;

        /// <summary>
        /// Logger to save service log.
        /// </summary>
        private readonly ILogger<DeviceIdFlightRuleService> _logger;

        /// <summary>
        /// Construct flight service from _deviceId and logger.
        /// </summary>
        /// <param name="logger">Logger of flight rule service.</param>
        /// <param name="deviceContextReader">Reader used to get the device unique id.</param>
        public DeviceIdFlightRuleService(ILogger<DeviceIdFlightRuleService> logger, DeviceContextReader deviceContextReader)
        {
            try
            {
                _deviceId = deviceContextReader.GetDeviceUniqueId();
            }
            catch
            {
                // An unreadable id is kept as empty rather than failing construction, which makes
                // OnFlight return false for any non-empty range.
                _deviceId = string.Empty;
            }

            _logger = logger;
        }

        /// <summary>
        /// Try execute flight service using configuration model.
        /// </summary>
        /// <param name="config">Configuration model with a ValidRange property.</param>
        /// <returns>Return true if this computer is in flight range of the model.</returns>
        public bool Execute(object config)
        {
            var output = false;
            try
            {
                var configValue = config.GetType().GetProperty("ValidRange").GetValue(config, null);
                var tempString = configValue.ToString();
                // A missing ValidRange property or a null value throws here and is caught below,
                // so such configs are never on flight. An empty ValidRange puts every device on
                // flight.
                output = OnFlight(tempString);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "[FlightRuleService]: Exception caught when execute OnFlight method. {result}", output);
            }

            return output;
        }

        /// <summary>
        /// Try execute flight service using encrypted config string.
        /// </summary>
        /// <param name="encrypted">Encrypted configuration string.</param>
        /// <param name="output">Decrypted configuration string.</param>
        /// <returns>Return true if this computer is in flight range from encrypted string.</returns>
        public bool TryExecute(string encrypted, out string output)
        {
            if (!string.IsNullOrEmpty(encrypted))
            {
                try
                {
                    var encryptedLines = encrypted.Split('\n');
                    // Only the first line carries the range. Lines after it are the payload.
                    var encryptedRange = TrimData(encryptedLines[0]);

                    if (!HasValidRange(encryptedRange))
                    {
                        // If the first line is not a plain "digits,digits" range, the whole text
                        // is treated as payload with no flight header. It is returned unchanged
                        // and the device counts as on flight.
                        output = encrypted;
                        return true;
                    }

                    var isOnFlight = OnFlight(encryptedRange);
                    // On flight, the range line is stripped and the remaining lines are returned.
                    // Off flight, no payload is exposed.
                    output = isOnFlight
                        ? string.Join("\n", encryptedLines.Skip(1))
                        : string.Empty;
                    return isOnFlight;
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "[FlightRuleService]: Exception caught when trying to get valid flight from encrypted data method.");
                }
            }

            // Empty or null input, or any exception, yields no payload and not on flight.
            output = string.Empty;
            return false;
        }

        /// <summary>
        /// Calculate if this computer is on flight.
        /// </summary>
        /// <param name="setValue">Configuration string with flight range split by comma, e.g. 0,50.</param>
        /// <returns>Return true is on given flight range.</returns>
        private bool OnFlight(string setValue)
        {
            // If empty, then continue.
            if (string.IsNullOrEmpty(setValue))
            {
                // No range configured means the rule does not restrict anyone.
                return true;
            }

            // If cannot get device id, then return false
            if (string.IsNullOrEmpty(_deviceId))
            {
                // A device whose id could not be read is excluded from every non-empty range.
                return false;
            }

            var flightRange = setValue.Split(',');

            // When configuration has only one value, it must be invalid flight configuration.
            if (flightRange.Length != 2)
            {
                return false;
            }

            // Calculate device unique id with flight range, and make it between 0 to 99.
            var result = Math.Abs(GetHashFromString()) % 100;

            // Convert string flight range boundaries to integer.
            int from, to;

            try
            {
                from = Convert.ToInt32(flightRange[0]);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "[FlightRuleService]: FlightRange's left value caught an exception, set value to 0.");
                // A left bound that cannot be parsed starts the range at the lowest bucket.
                from = 0;
            }

            try
            {
                to = Convert.ToInt32(flightRange[1]);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "[FlightRuleService]: FlightRange's right value caught an exception, set value to 100.");
                // A right bound that cannot be parsed ends the range past the highest bucket, 99,
                // so every bucket from the left bound up is included.
                to = 100;
            }

            // The lower bound is inclusive and the upper bound exclusive: "0,50" covers buckets 0
            // to 49 (half of devices), and "0,100" covers all of them.
            _logger.LogDebug("[FlightRuleService]: DeviceId={DeviceId}, DeviceIdMod={DeviceIdMod}, FlightRange={FlightRange}.", _deviceId, result, setValue);

            // Check if the device unique id, which is between 0~99 has in this flight range.
            return result >= from && result < to;
        }

        /// <summary>
        /// Convert the unique id of this computer to 4 bytes SHA256 encrypted hash value.
        /// </summary>
        /// <returns>Hash value of this computer device id.</returns>
        private int GetHashFromString()
        {
            // The same device id always hashes to the same bucket, so a device stays in or out of
            // a given range across runs.
            var bytes = Encoding.UTF8.GetBytes(_deviceId);
            var hash = 0;
            using (var sha256Hash = SHA256.Create())
            {
                var byteHash = sha256Hash.ComputeHash(bytes);
                var length = byteHash.Length;

                // Use last 4 bytes hash value if has.
                if (length >= 4)
                {
                    // Bytes are combined big-endian, so the top bit of the fourth-from-last byte
                    // becomes the sign bit and the result may be negative.
                    hash = byteHash[length - 1] | byteHash[length - 2] << 8 | byteHash[length - 3] << 16 | byteHash[length - 4] << 24;
                }
            }

            return hash;
        }

        /// <summary>
        /// Whether encrypted hash table has a valid hash value for this computer.
        /// </summary>
        /// <param name="setValue">Flight range of this computer, which is a two digit number string split by comma, e.g. 0,50.</param>
        /// <returns>Return true if hash table has a valid flight range for this computer.</returns>
        private static bool HasValidRange(string setValue)
        {
            if (!string.IsNullOrEmpty(setValue))
            {
                var range = setValue.Split(',');
                if (range.Length == 2)
                {
                    foreach (var it in range)
                    {
                        // An empty part passes this check, so ",50" counts as valid. Its empty
                        // bound then fails conversion in OnFlight and falls back to a default.
                        if (!it.All(char.IsDigit))
                        {
                            return false;
                        }
                    }

                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Trim a string returned by GetRawConfig function.
        /// </summary>
        /// <param name="data">Data to be trimmed.</param>
        /// <returns>Cleaned string without carriage returns and line feeds, and remove all spaces together with tabs.</returns>
        private static string TrimData(string data)
        {
            if (!string.IsNullOrEmpty(data))
            {
                // Every whitespace character is removed, not only the ends. For example, " 0,
                // 50\r" becomes "0,50", which is what HasValidRange expects.
                return data.Replace("\r", string.Empty)
                    .Replace("\n", string.Empty)
                    .Replace(" ", string.Empty)
                    .Replace("\t", string.Empty);
            }

            return data;
        }
    }
}
