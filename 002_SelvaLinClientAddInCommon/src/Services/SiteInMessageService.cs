/*
 * The constructor creates a System.Timers.Timer, subscribes to the user service's StatusChanged
 * and runs that handler once, so a user already logged in starts polling at once. Timer ticks and
 * logins both call CheckMessagesAsync, and the checking flag lets only one check run at a time.
 * Server calls stay off the UI thread, and only the window lookup and display go through
 * SynchronizationContextService. Dispose unsubscribes and disposes the timer.
 */
using Microsoft.Extensions.Logging;
using SelvaLin.Client.AddIn.Common.Models;
using SelvaLin.Client.AddIn.Common.Models.Enums;
using SelvaLin.Client.Common.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Timer = System.Timers.Timer;

namespace SelvaLin.Client.AddIn.Common.Services
{
    /// <summary>
    /// Polls the signed-in user's site messages every timerInterval seconds while logged in. When
    /// the server holds undisplayed messages and the user takes notifications, the next one is
    /// fetched, shown in the SiteInMessage window and announced through NewMessage.
    /// </summary>
    public class SiteInMessageService : ISiteInMessageService, IDisposable
    {
        private readonly ILogger<ISiteInMessageService> logger;
        private readonly IApiService apiService;
        private readonly IApplicationService applicationService;
        private readonly SynchronizationContextService synchronizationContextService;
        private readonly IPluginInfoService pluginInfoService;
        private readonly IFormFactory formFactory;
        private readonly UserService userService;
        private readonly IUserContextReader userContextReader;
        private readonly DeviceContextReader deviceContextReader;
        /// <summary>
        /// AutoReset stays at its default of true, so the timer repeats, and its Elapsed handler
        /// runs on a thread-pool thread.
        /// </summary>
        private readonly Timer timer;
        /// <summary>
        /// The flag is 0 when idle and 1 while a check runs. It is set atomically in
        /// CheckMessagesAsync and cleared in its finally.
        /// </summary>
        private int checking;

        public SiteInMessageService(
            ILogger<ISiteInMessageService> logger,
            IApiService apiService,
            IApplicationService applicationService,
            SynchronizationContextService synchronizationContextService,
            IPluginInfoService pluginInfoService,
            IFormFactory formFactory,
            UserService userService,
            IUserContextReader userContextReader,
            DeviceContextReader deviceContextReader,
            double timerInterval)
        {
            this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
            this.apiService = apiService ?? throw new ArgumentNullException(nameof(apiService));
            this.applicationService = applicationService ?? throw new ArgumentNullException(nameof(applicationService));
            this.synchronizationContextService = synchronizationContextService ?? throw new ArgumentNullException(nameof(synchronizationContextService));
            this.pluginInfoService = pluginInfoService ?? throw new ArgumentNullException(nameof(pluginInfoService));
            this.formFactory = formFactory ?? throw new ArgumentNullException(nameof(formFactory));
            this.userService = userService ?? throw new ArgumentNullException(nameof(userService));
            this.userContextReader = userContextReader ?? throw new ArgumentNullException(nameof(userContextReader));
            this.deviceContextReader = deviceContextReader ?? throw new ArgumentNullException(nameof(deviceContextReader));
            // AppConfig.SiteInMessageTimerInterval (600) is in seconds.
            this.timer = new Timer(timerInterval * 1000);
            // The task is discarded because CheckMessagesAsync catches and logs its own failures.
            this.timer.Elapsed += (sender, e) => _ = this.CheckMessagesAsync();
            this.userService.StatusChanged += this.UserService_StatusChanged;
            // This syncs the timer with the current login state: if the user is already logged in,
            // it starts the timer and checks once.
            this.UserService_StatusChanged(nameof(OPUserContext.IsLogined));
        }

        /// <summary>
        /// Raised with the id of each message fetched for display, before its window shows.
        /// </summary>
        public event NewMessageHandler NewMessage;

        public void Dispose()
        {
            // The handler is unsubscribed first so a later status change can no longer reach the
            // timer being disposed.
            this.userService.StatusChanged -= this.UserService_StatusChanged;
            this.timer.Dispose();
        }

        /// <summary>
        /// Polling runs only while logged in; a login checks at once.
        /// </summary>
        private void UserService_StatusChanged(string key)
        {
            if (key != nameof(OPUserContext.IsLogined))
            {
                return;
            }

            if (!this.userContextReader.IsLogined)
            {
                // Stop only halts future ticks, so a check already running still completes.
                this.timer.Stop();
            }
            else if (!this.timer.Enabled)
            {
                // The Enabled check keeps repeated login notices from adding an extra immediate
                // check while polling already runs.
                this.timer.Start();
                _ = this.CheckMessagesAsync();
            }
        }

        private async Task CheckMessagesAsync()
        {
            // Exchange stores 1 and returns the old value. A tick during a running check returns
            // here, before the try, so its finally cannot clear the flag the running check holds.
            if (Interlocked.Exchange(ref this.checking, 1) == 1)
            {
                return;
            }

            try
            {
                var accessToken = this.userContextReader.IsLogined ? this.userContextReader.AccessToken : null;
                var status = await this.apiService.GetSiteInMessageUnreadStatusAsync(accessToken).ConfigureAwait(false);
                // The check ends before any message is fetched when there is no unread info, the
                // undisplayed count is zero or less, or notifications are switched off.
                if (status?.UnreadInfo == null || status.UnreadInfo.UnDisplayedCount <= 0 || !this.pluginInfoService.GetInfo().EnableUserReceiveNotification)
                {
                    return;
                }

                // Only the first returned item is used, so each check shows at most one message.
                var message = (await this.apiService.GetUndisplayedSiteInMessageAsync(accessToken).ConfigureAwait(false))?.Items?.FirstOrDefault();
                if (message == null)
                {
                    return;
                }

                // The event is raised on a background thread, not the UI thread, since the awaits
                // above do not return to the caller's context.
                this.NewMessage?.Invoke(message.Id);
                // FormFactory is meant for the UI thread, so the window work is marshalled there.
                await this.synchronizationContextService.RunAsync(async () =>
                {
                    var form = this.formFactory.GetForm((int)CommonSelvaLinFormType.SiteInMessage);
                    if (form == null || form.IsDisposed)
                    {
                        // With no open SiteInMessage window, a new one is created, owned by the
                        // host application's window.
                        form = this.formFactory.CreateForm((int)CommonSelvaLinFormType.SiteInMessage, this.applicationService.ApplicationHWnd);
                    }

                    // The message id is passed to Show under the key messageId, for a reused
                    // window as well as a new one.
                    await form.Show(new Dictionary<string, string> { { "messageId", message.Id } });
                }).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // A failure is only logged; the timer keeps running and the next tick tries again.
                this.logger.LogWarning(ex, "Fail to check site messages, device: {deviceId}", this.deviceContextReader.GetDeviceId());
            }
            finally
            {
                // This runs on every path, early returns included, so the next tick can check
                // again.
                this.checking = 0;
            }
        }
    }
}
