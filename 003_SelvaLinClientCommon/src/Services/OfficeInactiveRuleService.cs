/*
 * Keeps a machine-wide heartbeat that Office add-ins write and other code reads to judge whether
 * Office is busy. Both the write and the read run inside RunLocked under one named mutex, so
 * through this class they never overlap. Both public methods swallow and log every failure. The
 * reader falls back to reporting Office inactive whenever the heartbeat is missing, empty or
 * unreadable.
 */
using System;
using System.Globalization;
using System.IO;
using System.Threading;
using Microsoft.Extensions.Logging;
using SelvaLin.Client.Common.Utils;

namespace SelvaLin.Client.Common.Services
{
    /// <summary>
    /// The heartbeat is the UTC time, round-trip format, in the common config folder that every
    /// user may write, guarded by a machine-wide mutex.
    /// </summary>
    public class OfficeInactiveRuleService : IOfficeInactiveRuleService
    {
        /// <summary>
        /// The "Global\" prefix makes the mutex visible across all sessions, so processes of
        /// different users wait on the same lock.
        /// </summary>
        private const string HeartBeatMutexName = "Global\\IxraDex-HeartBeatMutex";
        private readonly string heartbeatPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Contoso SelvaLin", "Common", "IxraDex-HeartBeat");
        private readonly ILogger<OfficeInactiveRuleService> logger;

        public OfficeInactiveRuleService(ILogger<OfficeInactiveRuleService> logger)
        {
            this.logger = logger;
        }

        public void WriteHeartbeatFile()
        {
            try
            {
                // The lambda returns true only because RunLocked needs a value to return.
                RunLocked(() =>
                {
                    FileHelper.WriteAllText(heartbeatPath, DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture));
                    return true;
                });
            }
            catch (Exception ex)
            {
                // Failures are logged and not rethrown, so an add-in calling this never sees an
                // exception.
                logger.LogWarning(ex, "[OfficeInactiveRuleService:WriteHeartbeatFile] Write heartbeat failed.");
            }
        }

        public bool IsOfficeInactive(double busyStatusTimeoutMinute)
        {
            try
            {
                var text = RunLocked(() => File.Exists(heartbeatPath) ? File.ReadAllText(heartbeatPath) : null);
                if (string.IsNullOrEmpty(text))
                {
                    // No heartbeat yet counts as inactive.
                    return true;
                }

                // RoundtripKind keeps the UTC kind that the "o" format wrote. Example: last beat
                // 10:00Z, now 10:20Z, timeout 15 gives 20 > 15, which is inactive. At exactly 15
                // minutes Office still counts as busy.
                var lastBeat = DateTime.Parse(text.Trim(), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
                return (DateTime.UtcNow - lastBeat).TotalMinutes > busyStatusTimeoutMinute;
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "[OfficeInactiveRuleService:IsOfficeInactive] Read heartbeat failed.");
                // Any read or parse failure also answers inactive.
                return true;
            }
        }

        private T RunLocked<T>(Func<T> action)
        {
            using (var mutex = new Mutex(false, HeartBeatMutexName))
            {
                try
                {
                    // AbandonedMutexException still hands the mutex to this thread, so the code
                    // goes on and later releases it.
                    mutex.WaitOne();
                }
                catch (AbandonedMutexException)
                {
                }

                try
                {
                    return action();
                }
                finally
                {
                    // Released in finally so an exception from the action cannot leave other
                    // processes blocked.
                    mutex.ReleaseMutex();
                }
            }
        }
    }
}
