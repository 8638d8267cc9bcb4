/*
 * Downloads an update installer into the temp folder, verifies its signature and runs it elevated,
 * while a named mutex keeps update runs from overlapping. The constructor prepares a WebClient,
 * whose events are re-raised as this class's events, and obtains the mutex. It creates the mutex
 * with an allow-Everyone ACL when it is absent, rewrites the ACL when access is denied, and
 * otherwise falls back to a session-local mutex. Download or DownloadAsync sets
 * installPackagePath, which Install reads, so one of them must run on the same instance before
 * Install.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using SelvaLin.Client.Common.Models.Enums;
using SelvaLin.Client.Common.Models.Responses;
using SelvaLin.Client.Common.Utils;
using SelvaLin.Client.Service.Utils;

namespace SelvaLin.Client.Common.Services
{
    public class UpdateService : IDisposable
    {
        /// <summary>
        /// The Global\ prefix puts the name in the namespace shared by all sessions, so processes
        /// in different user sessions see the same mutex.
        /// </summary>
        private const string CROSSPROCESSLOCKNAME = @"Global\MSSelvaLin-UpdateMutex";
        /// <summary>
        /// Without a prefix the name lives in the caller's session namespace, so this fallback only
        /// serializes processes within one session.
        /// </summary>
        private const string INNERPROCESSLOCKNAME = @"MSSelvaLin-UpdateMutex";
        /// <summary>
        /// The Everyone account, used in the mutex ACL rules; it stays null if the SID translation
        /// throws.
        /// </summary>
        private readonly IdentityReference everyOne;
        private readonly ILogger<UpdateService> logger;
        private readonly ITelemetryLogger telemetryLogger;
        private readonly IProcessService processService;
        private readonly Mutex processLock;
        /// <summary>
        /// Set by the locking task once the outcome of the lock attempt is known; Lock blocks on
        /// it.
        /// </summary>
        private readonly ManualResetEvent lockSignal;
        /// <summary>
        /// Set by Unlock to make the task that holds the mutex release it.
        /// </summary>
        private readonly ManualResetEvent unlockSignal;
        private readonly WebClient client;
        /// <summary>
        /// Written by ConstructInstallPackagePathName and read by Install and CheckSignature, so
        /// the last download attempt decides which file gets installed.
        /// </summary>
        private string installPackagePath = string.Empty;

        public UpdateService(ILogger<UpdateService> logger, ITelemetryLogger telemetryLogger, IProcessService processSercice)
        {
            this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
            this.telemetryLogger = telemetryLogger ?? throw new ArgumentNullException(nameof(telemetryLogger));
            this.processService = processSercice ?? throw new ArgumentNullException(nameof(processSercice));
            this.lockSignal = new ManualResetEvent(false);
            this.unlockSignal = new ManualResetEvent(false);

            try
            {
                var sid = new SecurityIdentifier(WellKnownSidType.WorldSid, null);
                this.everyOne = sid.Translate(typeof(NTAccount));
            }
            catch (Exception ex)
            {
                this.logger.LogError("[update][UpdateService] Get everyone user caught an exception={exception}", ex);
                this.logger.LogError(ex, "[update][UpdateService] Get everyone user caught an exception");
            }

            try
            {
                // This is a process-wide static, so it affects every HTTPS connection in the
                // process, not only this client.
                ServicePointManager.CheckCertificateRevocationList = true;
                this.client = new WebClient();
                // The lambdas re-raise the WebClient events with the WebClient as sender; the
                // null-conditional calls let them fire with no subscribers.
                this.client.DownloadFileCompleted += (sender, e) => this.DownloadFileCompleted?.Invoke(sender, e);
                this.client.DownloadProgressChanged += (sender, e) => this.DownloadProgressChanged?.Invoke(sender, e);
            }
            catch (Exception ex)
            {
                this.client = null;
                this.logger.LogError("[update][UpdateService] New WebClient exception={exception}", ex);
                this.logger.LogError(ex, "[update][UpdateService] New WebClient exception");
            }

            // These flags carry which open failure happened, so the recovery runs outside the
            // catch blocks.
            bool isNotExisting = false;
            bool unauthorized = false;

            try
            {
                // This overload asks for synchronize and modify rights, so a mutex whose ACL
                // denies them throws UnauthorizedAccessException instead of opening.
                this.processLock = Mutex.OpenExisting(CROSSPROCESSLOCKNAME);
            }
            catch (WaitHandleCannotBeOpenedException)
            {
                this.logger.LogInformation("[update][UpdateService] Cross-Process lock does not exist.");
                isNotExisting = true;
            }
            catch (UnauthorizedAccessException ex)
            {
                this.logger.LogInformation("[update][UpdateService] Unauthorized access, exception={exception}", ex.Message);
                unauthorized = true;
            }

            if (isNotExisting)
            {
                MutexSecurity mutexSecurity;
                try
                {
                    mutexSecurity = new MutexSecurity();
                    var rule = new MutexAccessRule(this.everyOne, MutexRights.FullControl, AccessControlType.Allow);
                    mutexSecurity.AddAccessRule(rule);
                }
                catch (Exception ex)
                {
                    this.logger.LogError("[update][UpdateService] AddAccessRule failed, exception={exception}.", ex);
                    this.logger.LogError(ex, "[update][UpdateService] AddAccessRule failed");
                    // Returning here leaves processLock null, and Lock then reports success
                    // without taking any lock.
                    return;
                }

                // Another process can create the mutex between the failed open and this call. In
                // that race createdNew is false and processLock refers to the shared mutex, which
                // is kept.
                this.processLock = MutexAcl.Create(false, CROSSPROCESSLOCKNAME, out var createdNew, mutexSecurity);
                if (createdNew)
                {
                    this.logger.LogInformation("[update][UpdateService] Created the cross-process lock success.");
                    return;
                }

                this.logger.LogInformation("[update][UpdateService] Open existing cross-process lock sucess.");
                return;
            }

            if (unauthorized)
            {
                try
                {
                    // Asking only for read and change-permission rights can succeed where the
                    // default rights are denied, and these rights are enough to rewrite the ACL.
                    this.processLock = MutexAcl.OpenExisting(CROSSPROCESSLOCKNAME, MutexRights.ReadPermissions | MutexRights.ChangePermissions);

                    var mutexSecurity = this.processLock.GetAccessControl();
                    var denyRule = new MutexAccessRule(this.everyOne, MutexRights.Modify | MutexRights.Synchronize, AccessControlType.Deny);
                    // The Everyone deny entry for modify and synchronize is removed, and a
                    // full-control allow entry is added. The result is written back to the mutex.
                    mutexSecurity.RemoveAccessRule(denyRule);

                    var allowRule = new MutexAccessRule(this.everyOne, MutexRights.FullControl, AccessControlType.Allow);
                    mutexSecurity.AddAccessRule(allowRule);
                    this.processLock.SetAccessControl(mutexSecurity);

                    this.logger.LogInformation("[update][UpdateService] Updated cross-process lock security.");

                    // The limited handle cannot be waited on or released, so it is replaced by one
                    // opened with the default rights now that the ACL grants them.
                    this.processLock.Dispose();
                    this.processLock = Mutex.OpenExisting(CROSSPROCESSLOCKNAME);
                }
                catch (UnauthorizedAccessException ex)
                {
                    this.logger.LogError("[update][UpdateService] Unable to change cross-process permissions: exception={exception}", ex.Message);
                    this.logger.LogError(ex, "[update][UpdateService] Unable to change cross-process permissions");
                    this.processLock = null;
                }

                if (this.processLock == null)
                {
                    try
                    {
                        // Initially owned is false, so the mutex is only created or opened here
                        // and is taken later in Lock.
                        this.processLock = new Mutex(false, INNERPROCESSLOCKNAME);
                        this.logger.LogInformation("[update][UpdateService] Create inner-process lock sucess.");
                    }
                    catch (Exception ex)
                    {
                        this.logger.LogError("[update][UpdateService] Create inner-process lock failed, exception={exception}.", ex);
                        this.logger.LogError(ex, "[update][UpdateService] Create inner-process lock failed");
                    }
                }

                return;
            }

            this.logger.LogInformation("[update][UpdateService] Open existing cross-process lock sucess.");
        }

        public event AsyncCompletedEventHandler DownloadFileCompleted;

        public event DownloadProgressChangedEventHandler DownloadProgressChanged;

        /// <summary>
        /// Only logs. The WebClient, the mutex and both events stay undisposed.
        /// </summary>
        public void Dispose()
        {
            this.logger.LogInformation("[update][Dispose] Do nothing.");
        }

        /// <summary>
        /// Returns whether this instance got the update lock. A mutex is owned by the thread that
        /// acquired it and must be released on that same thread. So a pool task takes it, reports
        /// through lockSignal, and then keeps its thread parked on unlockSignal until Unlock. Each
        /// failure path returns true, so the caller proceeds as if locked.
        /// </summary>
        public bool Lock()
        {
            if (this.processLock == null)
            {
                this.logger.LogWarning("[update][Lock] this.processLock is null, but return true.");
                return true;
            }

            try
            {
                // Clearing a signal left set by the previous call keeps the wait below from
                // returning before this attempt finishes.
                this.lockSignal.Reset();
            }
            catch (Exception ex)
            {
                this.logger.LogError("[update][Lock] this.lockSignal.Reset() throws an exception={exception}, but return true.", ex);
                this.logger.LogError(ex, "[update][Lock] this.lockSignal.Reset() throws an exception");
                return true;
            }

            bool isLocked = false;
            // The task writes isLocked before setting lockSignal, and the caller reads it only
            // after that wait returns.
            _ = Task.Run(() =>
            {
                try
                {
                    // A zero timeout makes this a try-lock: it returns false at once if another
                    // thread or process holds the mutex.
                    isLocked = this.processLock.WaitOne(0);
                }
                catch (AbandonedMutexException ex)
                {
                    // The previous owner ended without releasing; the wait still grants ownership,
                    // so this counts as locked.
                    isLocked = true;
                    this.logger.LogWarning("[update][Lock][Task.Run] AbandonedMutexException, exception={exception}.", ex.Message);
                    this.logger.LogWarning(ex, "[update][Lock][Task.Run] AbandonedMutexException, {exception}.", ex.Message);
                }
                catch (Exception ex)
                {
                    this.logger.LogError("[update][Lock][Task.Run] Exception={exception}", ex.Message);
                    this.logger.LogError(ex, "[update][Lock][Task.Run], {exception}.", ex.Message);
                    this.lockSignal.Set();
                    return;
                }

                try
                {
                    if (isLocked)
                    {
                        this.logger.LogInformation("[update][Lock][Task.Run] Lock update success.");

                        // Reset before announcing success, so an Unlock called while nothing was
                        // held does not release this hold at once. Example: Lock fails, the caller
                        // calls Unlock and the signal stays set; the next successful Lock clears
                        // it here and keeps holding.
                        this.unlockSignal.Reset();
                        this.lockSignal.Set();

                        this.logger.LogInformation("[update][Lock][Task.Run] Wait unlock signal to unlock the update process lock.");
                        // Blocks this pool thread with no timeout until Unlock is called.
                        this.unlockSignal.WaitOne();
                        this.logger.LogInformation("[update][Lock][Task.Run] Waited unlock signal, unlock the update process lock.");

                        // This runs on the thread that acquired the mutex, as ReleaseMutex
                        // requires.
                        this.processLock.ReleaseMutex();
                    }
                    else
                    {
                        this.logger.LogInformation("[update][Lock][Task.Run] Lock update failure, it is already locked by others.");
                        this.lockSignal.Set();
                    }
                }
                catch (Exception ex)
                {
                    this.logger.LogError("[update][Lock][Task.Run] Exception={expcetion}.", ex);
                    this.logger.LogError(ex, "[update][Lock][Task.Run] Failed");
                    this.lockSignal.Set();
                }
            });

            try
            {
                this.logger.LogInformation("[update][Lock] Wait for lock signal to get lock state.");
                this.lockSignal.WaitOne();
                this.logger.LogInformation("[update][Lock] Waited lock signal, is get lock={this.isLocked}.", isLocked.ToString());

                return isLocked;
            }
            catch (Exception ex)
            {
                this.logger.LogError("[update][Lock] this.lockSignal.WaitOne throws an exception={exception}, but return true.", ex);
                this.logger.LogError(ex, "[update][Lock] this.lockSignal.WaitOne throws an exception");
                return true;
            }
        }

        /// <summary>
        /// Wakes the task holding the mutex so it releases it. If nothing holds it, the signal
        /// stays set until the next successful Lock resets it.
        /// </summary>
        public void Unlock()
        {
            try
            {
                this.unlockSignal.Set();
            }
            catch (Exception ex)
            {
                this.logger.LogError("[update][Unlock] this.unlockSignal.Set() throws an exception={exception}.", ex);
                this.logger.LogError(ex, "[update][Unlock] this.unlockSignal.Set() throws an exception");
            }
        }

        /// <summary>
        /// Returns true once the transfer has started. Completion, cancellation and errors arrive
        /// only through DownloadFileCompleted, and no signature check runs here; Install checks the
        /// file before running it.
        /// </summary>
        public bool DownloadAsync(UpdateResponse updateResponse)
        {
            this.logger.LogInformation(
                "[update][DownloadAsync] Input param UpdateResponse.Version={Version};.DownloadLink={DownloadLink}.",
                updateResponse.Version,
                updateResponse.DownloadLink);

            var uri = this.GetUriFromResponse(updateResponse);
            if (uri == null)
            {
                this.logger.LogError("[update][DownloadAsync] Response={Response} is invalid.", updateResponse.ToString());
                this.telemetryLogger.LogEvent(
                    "DownloadPackage",
                    new Dictionary<string, string>
                    {
                        { "Result", "Fail" },
                        { "Reason", "BadResponse" },
                        { "Response", JsonConvert.SerializeObject(updateResponse) },
                    });
                return false;
            }

            // This also deletes any earlier file at the chosen path, and fails if that delete
            // cannot succeed.
            if (!this.ConstructInstallPackagePathName(uri))
            {
                this.logger.LogError("[update][DownloadAsync] Construct install package failed.");
                return false;
            }

            try
            {
                if (this.client != null)
                {
                    // If the client is null, the method falls through to return false with no
                    // telemetry.
                    this.client.DownloadFileAsync(uri, this.installPackagePath);
                    return true;
                }
            }
            catch (Exception ex)
            {
                this.logger.LogError("[update][DownloadAsync] Call WebClient.DownloadFileTaskAsync exception={exception}.", ex);
                this.logger.LogError(ex, "[update][DownloadAsync] Call WebClient.DownloadFileTaskAsync exception");
                this.telemetryLogger.LogEvent(
                    "DownloadPackage",
                    new Dictionary<string, string>
                    {
                        { "Result", "Fail" },
                        { "Reason", $"DownloadAsync installer failed, uri: {uri}, path: {this.installPackagePath}" },
                        { "Exception", ex.Message },
                    });
            }

            return false;
        }

        public void CancelDownload()
        {
            // The cancelled download still raises DownloadFileCompleted, with its Cancelled flag
            // set.
            this.client?.CancelAsync();
        }

        /// <summary>
        /// Blocking download with a new WebClient, so the instance's progress and completion events
        /// do not fire. A bad link or path gives NotAvailable; a transfer or signature failure
        /// gives DownloadFail.
        /// </summary>
        public UpdateResult Download(UpdateResponse response)
        {
            this.logger.LogInformation(
                "[update][Download] Input param UpdateResponse.Version={Version};.DownloadLink={DownloadLink}.",
                response.Version,
                response.DownloadLink);

            var uri = this.GetUriFromResponse(response);
            if (uri == null)
            {
                this.logger.LogError("[update][Download] Response={Response} is invalid.", response.ToString());
                this.telemetryLogger.LogEvent(
                    "DownloadPackage",
                    new Dictionary<string, string>
                    {
                        { "Result", "Fail" },
                        { "Reason", "BadResponse" },
                        { "Response", JsonConvert.SerializeObject(response)},
                    });
                return UpdateResult.NotAvailable;
            }

            if (!this.ConstructInstallPackagePathName(uri))
            {
                this.logger.LogError("[update][Download] Construct install package failed.");
                return UpdateResult.NotAvailable;
            }

            ServicePointManager.CheckCertificateRevocationList = true;
            using (var client = new WebClient())
            {
                this.logger.LogInformation("[update][Download]Downloading to {Path}", this.installPackagePath);

                try
                {
                    client.DownloadFile(uri, this.installPackagePath);
                }
                catch (Exception ex)
                {
                    this.logger.LogError(ex, "[update][Download]Download caught exception={exception}.", ex);
                    this.logger.LogError(ex, "[update][Download]Download caught exception");
                    this.telemetryLogger.LogEvent(
                        "DownloadPackage",
                        new Dictionary<string, string>
                        {
                            { "Result", "Fail" },
                            { "Reason", $"Download installer failed, uri: {uri}, path: {this.installPackagePath}" },
                            { "Exception", ex.Message },
                        });
                    return UpdateResult.DownloadFail;
                }
            }

            // A file that fails the check stays on disk; Install checks it again and would refuse
            // it.
            if (!this.CheckSignature())
            {
                this.logger.LogError("[update][Download] Check signature failed.");
                return UpdateResult.DownloadFail;
            }

            return UpdateResult.DownloadSucess;
        }

        /// <summary>
        /// Runs the package from the last download with the given arguments. A missing file gives
        /// FileNotFound, and a failed signature or launch gives InstallFail.
        /// </summary>
        public UpdateResult Install(string arguments)
        {
            if (!File.Exists(this.installPackagePath))
            {
                this.logger.LogInformation("[update][Install]Not found install package={this.installPackagePath}.", this.installPackagePath);
                return UpdateResult.FileNotFound;
            }

            // Checked again right before execution, because the file in the shared temp folder may
            // have been replaced after download. The file is held open, for others to read only,
            // from this check until the installer has run, so it cannot be replaced in between.
            var installPackageLock = File.Open(this.installPackagePath, FileMode.Open, FileAccess.Read, FileShare.Read);
            if (!this.CheckSignature())
            {
                // Disposed here because the finally below covers only the launch.
                installPackageLock.Dispose();
                this.logger.LogError("[update][Install] Check signature failed.");
                return UpdateResult.InstallFail;
            }

            this.logger.LogInformation("[update][Install]Starting install package={this.installPackagePath}", this.installPackagePath);
            try
            {
                // The exit code is only logged and sent to telemetry, so any exit code, zero or
                // not, ends in Success.
                var exitCode = this.processService.StartProcessWithElevation(this.installPackagePath, arguments);
                this.logger.LogInformation("[update][Install]Setup exited {ExitCode}", exitCode);

                this.telemetryLogger.LogEvent(
                    "InstallPackage",
                    new Dictionary<string, string>
                    {
                        { "ExitCode", exitCode.ToString() },
                    });
            }
            catch (Exception ex)
            {
                // An exception with this HResult is logged and reported as a cancelled setup; any
                // other exception reports its message. Both return InstallFail.
                if (ex.HResult == -2147467259)
                {
                    this.logger.LogError(ex, "[update][Install]Setup canceled by user");
                    this.telemetryLogger.LogEvent(
                        "InstallPackage",
                        new Dictionary<string, string>
                        {
                            { "Result", "Fail" },
                            { "Reason", "SetupCanceled: " + ex.Message },
                        });
                }
                else
                {
                    this.logger.LogError(ex, "[update][Install]Install caught exception={exception}.", ex);
                    this.telemetryLogger.LogEvent(
                        "InstallPackage",
                        new Dictionary<string, string>
                        {
                            { "Result", "Fail" },
                            { "Reason", ex.Message },
                        });
                }
                return UpdateResult.InstallFail;
            }
            finally
            {
                installPackageLock.Dispose();
            }

            return UpdateResult.Success;
        }

        /// <summary>
        /// Two checks must both pass: the embedded signature must pass WinTrust, and
        /// RootCert.ThumbprintVerify must return Success. Each other ThumbprintVerify result is
        /// logged and reported as RootCertError. The log prefix says Download even when Install
        /// calls this.
        /// </summary>
        private bool CheckSignature()
        {
            if (!WinTrust.VerifyEmbeddedSignature(this.installPackagePath))
            {
                this.logger.LogError("[update][CheckSignature] WinTrust Verify Failed");
                this.telemetryLogger.LogEvent(
                    "CheckPackageSignature",
                    new Dictionary<string, string>
                    {
                        { "Result", "Fail" },
                        { "Reason", "WinTrustError" },
                    });
                return false;
            }

            switch (RootCert.ThumbprintVerify(this.installPackagePath))
            {
                case RootCert.CertVerifyResult.FileNotFound:
                    this.logger.LogError("[update][Download]Verify file not found");
                    break;
                case RootCert.CertVerifyResult.SignatureNotFound:
                    this.logger.LogError("[update][Download]Get signature from file Failed");
                    break;
                case RootCert.CertVerifyResult.GetFileSignatureFailed:
                    this.logger.LogError("[update][Download]Get signature from file Failed");
                    break;
                case RootCert.CertVerifyResult.CeritificateInvalid:
                    this.logger.LogError("[update][Download]Ceritificate Invalid");
                    break;
                case RootCert.CertVerifyResult.CertificateRootNotTrust:
                    this.logger.LogError("[update][Download]Root Cert not in trusted list");
                    break;
                case RootCert.CertVerifyResult.Success:
                    return true;
                default:
                    break;
            }

            this.telemetryLogger.LogEvent(
                    "CheckPackageSignature",
                    new Dictionary<string, string>
                    {
                        { "Result", "Fail" },
                        { "Reason", "RootCertError" },
                    });
            return false;
        }

        /// <summary>
        /// Returns null for an empty link, an unparsable one, or one that does not parse as
        /// absolute. Only a parse exception sends telemetry here; the callers report the null
        /// result.
        /// </summary>
        private Uri GetUriFromResponse(UpdateResponse response)
        {
            if (string.IsNullOrEmpty(response.DownloadLink))
            {
                return null;
            }

            try
            {
                var uri = new Uri(response.DownloadLink);
                if (uri.IsAbsoluteUri)
                {
                    return uri;
                }
            }
            catch (Exception ex)
            {
                this.logger.LogError("[update][GetUriFromResponse]Uri={DownloadLink} check caught exception={exception}", response.DownloadLink, ex);
                this.logger.LogError(ex, "[update][GetUriFromResponse]Uri check caught exception,{DownloadLink}", response.DownloadLink);
                this.telemetryLogger.LogEvent(
                    "GetPackageUri",
                    new Dictionary<string, string>
                    {
                        { "Result", "Fail" },
                        { "Reason", ex.Message },
                    });
            }

            return null;
        }

        private bool ConstructInstallPackagePathName(Uri uri)
        {
            var directory = Path.GetTempPath();

            this.installPackagePath = Path.Combine(directory, Path.GetFileName(uri.LocalPath));
            if (string.IsNullOrEmpty(Path.GetExtension(this.installPackagePath)))
            {
                this.installPackagePath += ".exe";
            }

            // First delete already downloaded installed package.
            if (!this.TryDeleteInstallPackage())
            {
                // If the old file cannot be deleted, a second name is tried, such as
                // setup.exe.exe; a failure there too makes the whole download fail.
                this.installPackagePath += ".exe";
                if (!this.TryDeleteInstallPackage())
                {
                    return false;
                }
            }

            this.logger.LogInformation("[update][ConstructInstallPackagePathName]Construct install package path={this.installPackagePath}.", this.installPackagePath);
            return true;
        }

        /// <summary>
        /// Returns true when no file is at the path or it was deleted, and false only when the
        /// delete throws.
        /// </summary>
        private bool TryDeleteInstallPackage()
        {
            if (File.Exists(this.installPackagePath))
            {
                try
                {
                    File.Delete(this.installPackagePath);
                }
                catch (Exception ex)
                {
                    this.logger.LogError("[update][TryDeleteInstallPackage] Catch exception={exception}, when delete file={this.installPackagePath}.", ex, this.installPackagePath);
                    this.logger.LogError(ex, "[update][TryDeleteInstallPackage], when delete file, {this.installPackagePath}.", this.installPackagePath);
                    return false;
                }
            }

            return true;
        }
    }
}
