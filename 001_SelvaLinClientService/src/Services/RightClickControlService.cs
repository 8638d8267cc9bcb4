/*
 * Mirrors the RightClickConfigSettings.RightClickDisabled config value into a DWORD named Disabled
 * under a machine-wide registry key. Start only subscribes to config changes, so the registry is
 * written only when a change event for that key arrives. The value is written as 1 for disabled
 * and 0 otherwise, and a telemetry event records it. A missing config object leaves the registry
 * untouched.
 */
using System;
using System.Collections.Generic;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using SelvaLin.Client.Common.Utils;
using SelvaLin.Client.Service.Configuration;
using SelvaLin.Client.Service.Models.Options;

namespace SelvaLin.Client.Service.Services
{
    public class RightClickControlService
    {
        private readonly IConfigManager configManager;
        private readonly ILogger<RightClickControlService> logger;
        private readonly ITelemetryLogger telemetryLogger;

        public RightClickControlService(IConfigManager configManager, ITelemetryLogger telemetryLogger, ILogger<RightClickControlService> logger)
        {
            this.configManager = configManager;
            this.telemetryLogger = telemetryLogger;
            this.logger = logger;
        }

        public void Start()
        {
            logger.LogInformation("[update][Start]RightClickControlService is running");
            configManager.ConfigChanged += OnConfigChanged;
        }

        private void OnConfigChanged(string key)
        {
            logger.LogInformation("[update][OnConfigChanged] RightClickControlUpdate, key={key}.", key);
            if (key == nameof(RightClickConfigSettings))
            {
                RightClickManagement();
            }
        }

        private void RightClickManagement()
        {
            try
            {
                var rightClickConfigSettings = configManager.GetConfig<RightClickConfigSettings>();
                if (rightClickConfigSettings == null)
                {
                    return;
                }

                var newValue = rightClickConfigSettings.RightClickDisabled;
                // CreateSubKey opens the key or creates it if absent, under LocalMachine, so the
                // process needs write access to that hive; the using block closes the key handle.
                using (var publicKey = Registry.LocalMachine.CreateSubKey("SOFTWARE\\Microsoft\\IxraDex\\RightClickExtension"))
                {
                    // Written on every matching change, even when the stored value is already the
                    // same.
                    publicKey.SetValue("Disabled", newValue ? 1 : 0, RegistryValueKind.DWord);
                    logger.LogInformation("[update][RightClickManagement] RightClickDisabled={newValue}.", newValue);
                    telemetryLogger.LogEvent("OP_ContextMenu_Config_Update", new Dictionary<string, string>() { { "RightClickDisabled", newValue.ToString() } });
                }
            }
            catch (Exception ex)
            {
                // Failures such as denied registry access are logged at Information level and
                // swallowed, and no telemetry event is sent in that case.
                logger.LogInformation("[update][RightClickManagement] RightClickDisabledFailed={Exception}", ex);
                logger.LogInformation(ex, "[update][RightClickManagement] Failed");
            }
        }
    }
}
