/*
 * Persists the CampaignSource of the injected OfficeContext to a JSON file named by CacheFileName
 * in the user directory. The constructor loads it and falls back to InitDefault when reading fails
 * for any reason. CreateOfficeContextFile sets the source and overwrites the file. Both file
 * operations run through UpdateOfficeContextFile, which retries only IOExceptions carrying the
 * HResult in FileIsNotReadyHResult.
 */
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using SelvaLin.Client.AddIn.Common.Models;
using SelvaLin.Client.Common.Services;
using SelvaLin.Client.Common.Utils;
using Polly;
using System;
using System.IO;

namespace SelvaLin.Client.AddIn.Common.Services
{
    public class OfficeService
    {
        private const string CacheFileName = "office";

        /// <summary>
        /// With Polly's WaitAndRetry this means up to 6 attempts, one initial and 5 retries, with
        /// about 2.5 s of waiting in total before the last exception propagates.
        /// </summary>
        private const int RetryTimes = 5;
        private const int RetryDelay = 500; //ms
        private const int FileIsNotReadyHResult = unchecked((int)0x80070020);
        private readonly OfficeContext officeContext;
        private readonly IDirectoryService directoryService;
        private readonly ILogger<OfficeService> logger;

        public OfficeService(
            OfficeContext officeContext,
            IDirectoryService directoryService,
            ILogger<OfficeService> logger)
        {
            this.officeContext = officeContext ?? throw new ArgumentNullException(nameof(officeContext));
            this.directoryService = directoryService ?? throw new ArgumentNullException(nameof(directoryService));
            this.logger = logger ?? throw new ArgumentNullException(nameof(logger));

            this.LoadOfficeContextFile();
        }

        /// <summary>
        /// Create new office context file, and write content
        /// </summary>
        /// <param name="campaignSource"></param>
        public void CreateOfficeContextFile(string campaignSource)
        {
            if (string.IsNullOrWhiteSpace(campaignSource))
            {
                // Thrown before the try block, so a blank source reaches the caller instead of
                // being logged.
                throw new ArgumentException(nameof(campaignSource));
            }

            try
            {
                this.UpdateOfficeContextFile(() =>
                {
                    // FileMode.Create truncates any existing file, and FileShare.Read lets others
                    // read while it is being written.
                    using (var fileStream = FileHelper.GetFileStream(GetOfficeContextFilePath(), FileMode.Create, FileAccess.ReadWrite, FileShare.Read))
                    {
                        this.officeContext.CampaignSource = campaignSource;
                        using (var writer = new StreamWriter(fileStream))
                        {
                            writer.Write(JsonConvert.SerializeObject(this.officeContext));
                            writer.Flush();
                        }
                    }
                });
            }
            catch (Exception e)
            {
                // Failures, including exhausted retries, are logged and swallowed, so callers
                // cannot tell whether the file was written.
                this.logger.LogError("Fail to create office context, ex:{ex}", e);
                this.logger.LogError(e, "Fail to create office context");
            }

        }

        private void UpdateOfficeContextFile(Action action)
        {
            // Only the matching HResult is retried. Other IOExceptions and any other exception
            // propagate on the first attempt, and the callback logs before each wait.
            Policy
            .Handle<IOException>(ex => ex.HResult == FileIsNotReadyHResult)
            .WaitAndRetry(
                RetryTimes, _ => TimeSpan.FromMilliseconds(RetryDelay), (ex, timeSpan, attemptNumber, context) =>
                {
                    this.logger.LogWarning($"Fail to update office context file after {attemptNumber} attempts, ex: {{ex}}", ex);
                    this.logger.LogWarning(ex, $"Fail to update office context file after {attemptNumber} attempts");
                }).Execute(action);
        }

        private string GetOfficeContextFilePath()
        {
            // Ensures the directory exists before a stream is opened on the combined path.
            var directory = this.directoryService.CreateUserDirectoryIfNotExist();
            var filePath = Path.Combine(directory, CacheFileName);
            return filePath;
        }


        /// <summary>
        /// Load office context from file, or init default when it can not be read
        /// </summary>
        private void LoadOfficeContextFile()
        {
            string filePath = this.GetOfficeContextFilePath();
            try
            {
                this.UpdateOfficeContextFile(() =>
                {
                    // A missing file or bad JSON throws here and, not matching the retry filter,
                    // goes straight to the catch and InitDefault. Only CampaignSource is copied
                    // from the file.
                    using (var fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read))
                    {
                        using (var reader = new StreamReader(fileStream))
                        {
                            var officeContext = JsonConvert.DeserializeObject<OfficeContext>(reader.ReadToEnd());
                            this.officeContext.CampaignSource = officeContext.CampaignSource;
                        }
                    }
                }
                );
            }
            catch
            {
                this.officeContext.InitDefault();
            }
        }
    }
}
