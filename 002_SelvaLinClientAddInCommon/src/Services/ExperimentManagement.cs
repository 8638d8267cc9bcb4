/*
 * Keeps a device experiment and a user experiment in step with a JSON file and the service API.
 * The constructor loads the file into cache, publishes both ids to the context writer and works on
 * a clone, res. The first read of either id through the context writer raises an event whose
 * handler starts one delayed background fetch that replaces that part of res. Dispose unhooks the
 * handlers, then deletes or rewrites the file depending on how res compares with cache.
 */
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using SelvaLin.Client.AddIn.Common.Models;
using SelvaLin.Client.Common.Utils;
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace SelvaLin.Client.AddIn.Common.Services
{
    public class ExperimentManagement : IDisposable
    {
        private readonly IApiService apiService;
        private readonly ILogger<ExperimentManagement> logger;
        private readonly IExperimentContextWriter contextWriter;
        private readonly string filePath;
        private readonly int refreshWaitingTimeInMs;
        private readonly int retryWaitingTimeInMs;
        /// <summary>
        /// Snapshot read from the file at construction and never replaced, so Dispose can compare
        /// res against it to decide whether the file needs writing.
        /// </summary>
        private readonly ExperimentEntity cache;
        /// <summary>
        /// Start-once flags for RefreshAsync: each goes from 0 to 1 on its first refresh and is
        /// never reset, so each experiment is fetched at most once per instance.
        /// </summary>
        private int deviceExperimentCounter;
        private int userExperimentCounter;
        private ExperimentEntity res;

        public ExperimentManagement(
            IApiService apiService,
            ILogger<ExperimentManagement> logger,
            IExperimentContextWriter contextWriter,
            string filePath,
            int refreshWaitingTimeInMs = 5000,
            int retryWaitingTimeInMs = 1000)
        {
            this.apiService = apiService ?? throw new ArgumentNullException(nameof(apiService));
            this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
            this.refreshWaitingTimeInMs = refreshWaitingTimeInMs;
            this.retryWaitingTimeInMs = retryWaitingTimeInMs;
            this.contextWriter = contextWriter ?? throw new ArgumentNullException(nameof(contextWriter));
            this.contextWriter.BeforeDeviceExperimentIdAccess += BeforeDeviceExperimentIdAccess;
            this.contextWriter.BeforeUserExperimentIdAccess += BeforeUserExperimentIdAccess;
            if (string.IsNullOrWhiteSpace(filePath))
            {
                throw new ArgumentException(nameof(filePath));
            }
            this.filePath = filePath;
            if (File.Exists(filePath))
            {
                try
                {
                    cache = JsonConvert.DeserializeObject<ExperimentEntity>(File.ReadAllText(filePath));
                }
                catch (Exception ex)
                {
                    logger.LogWarning(ex, "Failed to read experiment file: " + filePath, Array.Empty<object>());
                }
            }
            // Reached with a null cache when the file is missing, fails to parse (the error is
            // only logged) or holds the JSON literal null; a default entity is used instead.
            if (cache == null)
            {
                cache = new ExperimentEntity();
            }
            this.contextWriter.DeviceExperimentId = cache.DeviceExperiment.Id;
            this.contextWriter.UserExperimentId = cache.UserExperiment.Id;
            // Refreshes write into res, not cache, so the two can diverge and Dispose can see the
            // change.
            res = cache.Clone() as ExperimentEntity;
        }

        public void Dispose()
        {
            try
            {
                contextWriter.BeforeDeviceExperimentIdAccess -= BeforeDeviceExperimentIdAccess;
                contextWriter.BeforeUserExperimentIdAccess -= BeforeUserExperimentIdAccess;
                // An expired refresh token drops the user experiment back to "default" before the
                // file decision below.
                if (contextWriter.RefreshTokenExpiresOn < DateTimeOffset.UtcNow)
                {
                    res.UserExperiment.Id = "default";
                }
                // With both ids at "default" nothing is kept on disk; otherwise the file is
                // rewritten only when an id differs from the loaded one. Example: cache holds
                // device "a" and user "b", and a refresh sets user "c", so the file is rewritten;
                // had the token expired with device at "default", the file would be deleted
                // instead.
                if (res.DeviceExperiment.Id == "default" && res.UserExperiment.Id == "default")
                {
                    if (File.Exists(filePath))
                    {
                        File.Delete(filePath);
                    }
                }
                else if (res.DeviceExperiment.Id != cache.DeviceExperiment.Id ||
                    res.UserExperiment.Id != cache.UserExperiment.Id)
                {
                    FileHelper.WriteAllText(filePath, JsonConvert.SerializeObject(res));
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and swallowed, so Dispose does not throw.
                logger.LogError(ex, "Dispose", Array.Empty<object>());
            }
        }

        /// <summary>
        /// The handler unsubscribes after its first call, so only the first id read triggers a
        /// refresh; the counter in RefreshAsync guards the same thing if the event is raised
        /// concurrently.
        /// </summary>
        private void BeforeDeviceExperimentIdAccess(object sender, EventArgs e)
        {
            RefreshDeviceExperiment();
            contextWriter.BeforeDeviceExperimentIdAccess -= BeforeDeviceExperimentIdAccess;
        }

        private void BeforeUserExperimentIdAccess(object sender, EventArgs e)
        {
            RefreshUserExperiment();
            contextWriter.BeforeUserExperimentIdAccess -= BeforeUserExperimentIdAccess;
        }

        private void RefreshDeviceExperiment()
        {
            RefreshAsync(ref deviceExperimentCounter, async () =>
            {
                res.DeviceExperiment = await apiService.GetDeviceExperimentAsync().ConfigureAwait(false);
            });
        }

        private void RefreshUserExperiment()
        {
            RefreshAsync(ref userExperimentCounter, async () =>
            {
                // Without a non-blank access token, including when reading it fails, the user
                // experiment is left unchanged.
                string empty = string.Empty;
                try
                {
                    empty = contextWriter.AccessToken;
                }
                catch (Exception ex)
                {
                    logger.LogWarning(ex, "Failed to get access token.", Array.Empty<object>());
                }
                if (!string.IsNullOrWhiteSpace(empty))
                {
                    res.UserExperiment = await apiService.GetUserExperimentAsync(empty).ConfigureAwait(false);
                }
            });
        }

        /// <summary>
        /// Only the caller that moves counter from 0 to 1 starts the work, and neither refresh
        /// method awaits the returned task. Timing with the defaults: wait 5000 ms, then make up to
        /// three attempts with 1000 ms after each failure, so three failures end the task after
        /// about 8000 ms and res keeps its earlier value.
        /// </summary>
        private Task RefreshAsync(ref int counter, Func<Task> func)
        {
            if (counter == 0 && Interlocked.Increment(ref counter) == 1)
            {
                return Task.Run(async () =>
                {
                    await Task.Delay(refreshWaitingTimeInMs).ConfigureAwait(false);
                    for (int i = 0; i != 3; i++)
                    {
                        try
                        {
                            await func().ConfigureAwait(false);
                            break;
                        }
                        catch
                        {
                            await Task.Delay(retryWaitingTimeInMs).ConfigureAwait(false);
                        }
                    }
                });
            }
            return Task.CompletedTask;
        }
    }
}
