/*
 * Passes text messages between client processes through files in a shared sync directory.
 * SendMessage writes a file named from the client type, message type and a new GUID, and a
 * receiver acts only on files whose client type equals its own appInfo.ClientType. When the
 * service is constructed, matching files already in the directory are read into a list and
 * deleted. Each subscriber to MessageReceived is replayed that list. Files created afterwards are
 * picked up by a FileSystemWatcher and processed on a background task that reads the file, raises
 * MessageReceived and deletes it, retrying while the file is locked. Dispose stops the watcher.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Extensions.Logging;
using SelvaLin.Client.AddIn.Common.Models;
using SelvaLin.Client.Common.Models.Enums;
using Polly;

namespace SelvaLin.Client.AddIn.Common.Services
{
    public class ClientSyncService : IDisposable
    {
        private readonly SelvaLin.Client.Common.Services.IDirectoryService directoryService;
        private readonly SelvaLin.Client.Common.Models.IAppInfo appInfo;
        private readonly ILogger<ClientSyncService> logger;
        private readonly string basePath;
        /// <summary>
        /// Filled once by SetupMessageQueue; entries are only added, never removed.
        /// </summary>
        private readonly List<IClientSyncMessage> messages;

        private FileSystemWatcher fileSystemWatcher;
        /// <summary>
        /// Backing delegate for MessageReceived. OnCreated invokes it on a thread-pool thread, not
        /// on the subscriber's thread.
        /// </summary>
        private ClientSyncStatusChangeHandler statusChanged;
        public ClientSyncService(SelvaLin.Client.Common.Services.IDirectoryService directoryService, ILogger<ClientSyncService> logger, SelvaLin.Client.Common.Models.IAppInfo appInfo)
        {
            this.directoryService = directoryService ?? throw new System.ArgumentNullException(nameof(directoryService));
            this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
            this.appInfo = appInfo ?? throw new ArgumentNullException(nameof(appInfo));
            // Failures here are only logged, so the instance may exist with no watcher and an
            // empty message list; subscribers are then taken but receive nothing.
            try
            {
                this.messages = new List<IClientSyncMessage>();
                // Both the sync directory path and its creation come from the directory service.
                this.basePath = directoryService.CreateClientMessageSyncDirectoryIfNotExist();
                this.SetupFileSystemWatcher();
                this.SetupMessageQueue();
            }
            catch (Exception ex)
            {
                this.logger.LogError("Fail to create ClientSyncService, ex: {ex}", ex);
                this.logger.LogError(ex, "Fail to create ClientSyncService");
            }
        }

        public event ClientSyncStatusChangeHandler MessageReceived
        {
            // The replay runs synchronously on the subscribing thread before add returns.
            add
            {
                this.statusChanged += value;
                // Only the new subscriber is replayed every message found at startup; the list is
                // never cleared, so each later subscriber gets them too.
                for (int i = 0; i < this.messages.Count; i++)
                {
                    IClientSyncMessage message = this.messages[i];
                    value.Invoke(message);
                }
            }

            remove
            {
                this.statusChanged -= value;
            }
        }

        public void SendMessage(IClientSyncMessage message)
        {
            ClientType type = message.ClientType;
            ClientSyncMessageType messageType = message.MessageType;
            string compAppType = message.Message;
            Guid g = Guid.NewGuid();

            string messageId = g.ToString();
            // The GUID itself contains hyphens, so the name splits into seven parts, as in
            // "T-ClientStatus-" followed by the GUID's five groups. Readers check only that there
            // are more than two parts and parse the first two.
            string file = $"{type}-{messageType}-{messageId}";
            string filePath = Path.Combine(basePath, file);
            // A message named with type T is consumed by any instance whose ClientType is T,
            // including the sender itself when it has that type.
            if (!File.Exists(filePath))
            {
                SelvaLin.Client.Common.Utils.FileHelper.WriteAllText(filePath, compAppType);
            }
        }

        public void SetupMessageQueue()
        {
            string[] fileNames = Directory.GetFiles(this.basePath);
            for (int i = 0; i < fileNames.Length; i++)
            {
                string fileName = Path.GetFileName(fileNames[i]);
                // ReadFile deletes each file it reads, so a startup message is consumed by the
                // first matching instance. If a read or delete throws, the loop stops and the
                // constructor only logs the error.
                IClientSyncMessage message = this.ReadFile(fileName);
                if (message != null)
                {
                    this.messages.Add(message);
                }
            }
        }

        public void Dispose()
        {
            this.DisposeFileSystemWatcher();
        }

        /// <summary>
        /// The HResult that UpdateClientSyncFile's retry filter matches.
        /// </summary>
        const int FileIsNotReadyHResult = unchecked((int)0x80070020);
        private void DisposeFileSystemWatcher()
        {
            if (this.fileSystemWatcher != null)
            {
                this.fileSystemWatcher.Dispose();
                this.fileSystemWatcher = null;
            }
        }

        private void SetupFileSystemWatcher()
        {
            try
            {
                this.fileSystemWatcher = new FileSystemWatcher(this.basePath);
                // Both LastWrite and FileName changes are watched, but only the Created event is
                // handled.
                this.fileSystemWatcher.NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.FileName;
                this.fileSystemWatcher.IncludeSubdirectories = false;
                try
                {
                    this.fileSystemWatcher.EnableRaisingEvents = true;
                }
                catch (FileNotFoundException)
                {
                    // Recreates the directory if it is missing when watching starts, then tries
                    // once more. A second failure reaches the outer catch, which only logs it.
                    this.directoryService.CreateClientMessageSyncDirectoryIfNotExist();
                    this.fileSystemWatcher.EnableRaisingEvents = true;
                }

                this.fileSystemWatcher.Created += this.OnCreated;
                this.fileSystemWatcher.Error += this.OnError;
            }
            catch (Exception ex)
            {
                this.logger.LogError("Fail to setup file system watcher for clientSync Folder, userName:{userName} ex: {ex}", Environment.UserName, ex);
                this.logger.LogError(ex, "Fail to setup file system watcher for clientSync Folder, {userName}", Environment.UserName);
            }
        }

        private IClientSyncMessage ReadFile(string fileName)
        {
            // Names with fewer than three parts, unparseable enum names, or another client type
            // are left in place and return null. Files for another client type remain for their
            // owner to read.
            string[] c = fileName.Split('-');
            IClientSyncMessage message = null;
            if (c.Length > 2 && Enum.TryParse(c[0], out ClientType busyingAppType) && Enum.TryParse(c[1], out ClientSyncMessageType msgType))
            {
                if (busyingAppType != this.appInfo.ClientType)
                {
                    return message;
                }

                string path = Path.Combine(basePath, fileName);
                using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read))
                using (StreamReader sr = new StreamReader(fs))
                {
                    message = new ClientSyncMessage(sr.ReadToEnd(), msgType, busyingAppType);
                }

                File.Delete(path);
            }

            return message;
        }

        private void OnCreated(object sender, FileSystemEventArgs e)
        {
            // Guards the handler so it acts only on creation events.
            if (e.ChangeType != WatcherChangeTypes.Created)
            {
                return;
            }

            string[] c = e.Name.Split('-');
            if (c.Length > 2 && Enum.TryParse(c[0], out ClientType busyingAppType) && Enum.TryParse(c[1], out ClientSyncMessageType msgType))
            {
                if (busyingAppType != this.appInfo.ClientType)
                {
                    return;
                }

                // Skip startup messages.
                if (msgType == ClientSyncMessageType.ClientStatus && c[2].Contains("startup"))
                {
                    return;
                }

                // The work runs off the watcher's event thread and is not awaited; its exceptions
                // are caught and logged inside the task.
                System.Threading.Tasks.Task.Run(async () =>
                {
                    try
                    {
                        // wait for 100 ms as this is a workaround to fix the issue that sometimes there will be 109/0x80070020 which is caused by desktop antivirus
                        await System.Threading.Tasks.Task.Delay(100);

                        // The read and delete run inside the retry so each is retried while the
                        // file is still locked; once read, a retry only deletes, so subscribers
                        // get the message once.
                        ClientSyncMessage msg = null;
                        this.UpdateClientSyncFile(() =>
                        {
                            // Read File...
                            if (msg == null)
                            {
                                using (FileStream fs = new FileStream(e.FullPath, FileMode.Open, FileAccess.Read))
                                using (StreamReader sr = new StreamReader(fs))
                                {
                                    msg = new ClientSyncMessage(sr.ReadToEnd(), msgType, busyingAppType);
                                    // msg is set before the invoke, so a retry after a locked-file
                                    // error does not raise the event again. If a subscriber
                                    // throws, the error is not retried, the file is kept, and the
                                    // exception is logged.
                                    this.statusChanged?.Invoke(msg);
                                    this.logger.LogInformation($"Succeed to Read FileName {e.Name} at {DateTime.Now}");
                                }
                            }

                            // Delete File
                            string file = e.FullPath;
                            if (File.Exists(file))
                            {
                                File.Delete(file);
                            }
                        });
                    }
                    catch (Exception ex)
                    {
                        this.logger.LogError("Fail to action for client sync folder changes, ex: {ex}", ex);
                        this.logger.LogError(ex, "Fail to action for client sync folder changes");
                    }
                });
            }
        }

        /// <summary>
        /// WaitAndRetry with 3 retries at 500 ms allows up to four attempts, adding about 1.5 s
        /// after the initial 100 ms delay. Only IOException with FileIsNotReadyHResult is retried.
        /// </summary>
        private void UpdateClientSyncFile(Action action) // If client sync folder is too full, it will cause access issue, use Retry policy to solve it.
        {
            this.logger.LogInformation("Start to update client sync folder file.");
            Polly.Policy
                .Handle<IOException>(ex => ex.HResult == FileIsNotReadyHResult)// 0x80070020: The process cannot access the file because it is being used by another process
                .WaitAndRetry(
                    retryCount: 3,
                    sleepDurationProvider: x => TimeSpan.FromMilliseconds(500),
                    onRetry: (ex, timeSpan, attemptNumber, context) =>
                    {
                        this.logger.LogWarning($"Fail to read client sync folder file after {attemptNumber} attempts, ex: {{ex}}", ex);
                        this.logger.LogWarning(ex, $"Fail to read client sync folder file after {attemptNumber} attempts");
                    })
                .Execute(action);

            // Reached only when the action succeeds; a failure skips this log and propagates to
            // the caller.
            this.logger.LogInformation("Succeed to read client sync folder files.");
        }

        /// <summary>
        /// The watcher is not restarted here. Files whose events were missed stay in the folder
        /// until a later instance reads them at startup.
        /// </summary>
        private void OnError(object sender, ErrorEventArgs e)
        {
            string path = this.basePath ?? string.Empty;
            this.logger.LogError("Fail to watch client sync folder, basePath:{basePath}, userName:{userName}, ex:{ex}", path, Environment.UserName, e.GetException());
            this.logger.LogError(e.GetException(), "Fail to watch client sync folder, {basePath}, {userName}", path, Environment.UserName);
        }
    }
}
