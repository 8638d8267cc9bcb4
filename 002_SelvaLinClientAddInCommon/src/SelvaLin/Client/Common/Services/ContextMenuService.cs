/*
 * Turns context-menu requests that arrive as client sync messages into the PDF conversion form.
 * The JSON body gives a file path and a tab index. The form is then either sent the new details or
 * created and shown. Nothing is handled until RegisterContextMenuServiceToClientSyncEvents
 * attaches the handler, and the isRegistered flag keeps that to one subscription. Form work is
 * queued on the synchronization context, while parsing, checks and telemetry run on the thread
 * that raised the message. For the Internal release channel, the constructor also sets a marker
 * value under a Debug registry key for the current user.
 */
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using SelvaLin.Client.AddIn.Common.Form;
using SelvaLin.Client.AddIn.Common.Models;
using SelvaLin.Client.AddIn.Common.Models.Enums;
using SelvaLin.Client.AddIn.Common.Services;
using SelvaLin.Client.Common.Models;
using SelvaLin.Client.Common.Utils;
using System;
using System.Collections.Generic;
using System.IO;

namespace SelvaLin.Client.Common.Services
{
    /// <summary>
    /// Class ContextMenuService.
    /// </summary>
    public class ContextMenuService
    {
        private readonly ILogger<ContextMenuService> logger;
        private readonly ITelemetryLogger telemetryLogger;
        private readonly IApplicationService applicationService;
        private readonly ClientSyncService clientSyncService;
        private readonly SynchronizationContextService synchronizationContextService;
        private readonly IFormFactory formFactory;
        /// <summary>
        /// Set once the handler is attached and never cleared, so the service stays subscribed for
        /// its lifetime.
        /// </summary>
        private bool isRegistered = false;
        /// <summary>
        /// Name of the WindowsContextMenu action origin, sent both as a telemetry property and in
        /// the data handed to the form.
        /// </summary>
        private readonly string origin = SelvaLin.Client.AddIn.Common.Models.Enums.ActionOrigin.WindowsContextMenu.ToString();

        /// <summary>
        /// Initializes a new instance of the <see cref="ContextMenuService" /> class.
        /// </summary>
        /// <param name="logger">The logger.</param>
        /// <param name="telemetryLogger">The telemetry logger.</param>
        /// <param name="applicationService">The application service.</param>
        /// <param name="clientSyncService">The client sync service.</param>
        /// <param name="synchronizationContextService">The synchronization context service.</param>
        /// <param name="appInfo">The application information.</param>
        public ContextMenuService(ILogger<ContextMenuService> logger, ITelemetryLogger telemetryLogger, IApplicationService applicationService, ClientSyncService clientSyncService, SynchronizationContextService synchronizationContextService,
            IAppInfo appInfo, IFormFactory formFactory)
        {
            this.synchronizationContextService = synchronizationContextService ?? throw new ArgumentNullException(nameof(synchronizationContextService));
            this.logger = logger ?? throw new System.ArgumentNullException(nameof(logger));
            this.telemetryLogger = telemetryLogger ?? throw new System.ArgumentNullException(nameof(telemetryLogger));
            this.applicationService = applicationService ?? throw new System.ArgumentNullException(nameof(applicationService));
            this.clientSyncService = clientSyncService ?? throw new System.ArgumentNullException(nameof(clientSyncService));
            this.formFactory = formFactory ?? throw new System.ArgumentNullException(nameof(formFactory));
            // Case-insensitive comparison, so "internal" or "INTERNAL" also match; any other
            // channel leaves the registry untouched.
            if (string.Compare(appInfo.ReleaseChannel, "Internal", true) == 0)
            {
                // Opens the 64-bit view of HKEY_CURRENT_USER. CreateSubKey opens the Debug key, or
                // creates it when absent, so the read and write below always have a key.
                using (var key = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.CurrentUser, Microsoft.Win32.RegistryView.Registry64))
                using (var reg = key.CreateSubKey("Software\\Microsoft\\MSSelvaLin\\RightClickExtension\\Debug"))
                {
                    // Reads the key's unnamed default value, with "Default" as the fallback when
                    // it is unset, so a freshly created key always gets the marker written.
                    var allvalue = (string)reg.GetValue(null, "Default");
                    if (allvalue != "SelvaLin-Internal")
                    {
                        reg.SetValue(null, "SelvaLin-Internal");
                    }
                }
            }
        }

        /// <summary>
        /// Registers the context menu service to client synchronize events.
        /// </summary>
        public void RegisterContextMenuServiceToClientSyncEvents()
        {
            // Repeat calls return here; without this guard each call would add the handler again,
            // and every message would open the form once per subscription.
            if (isRegistered)
            {
                return;
            }
            clientSyncService.MessageReceived += ClientSyncMessageReceived;
            isRegistered = true;
        }

        /// <summary>
        /// Handles the MessageReceived event of the clientSyncService control.
        /// </summary>
        /// <param name="message">The message.</param>
        public void ClientSyncMessageReceived(IClientSyncMessage message)
        {
            var messageType = message.MessageType;
            var body = message.Message;
            // Only ContextMenu messages are acted on; every other type falls through to the empty
            // default.
            switch (messageType)
            {
                case ClientSyncMessageType.ContextMenu:
                    {
                        // The handle read here is not used to create the form, because the
                        // creation path reads ApplicationHWnd again, so a host window not yet
                        // known does not stop the request.
                        var handle = applicationService.ApplicationHWnd.GetValueOrDefault();
                        InnerInvokePDFToolBoxFromContextMenu(body, handle);
                        break;
                    }
                default:
                    break;
            }
        }

        private void InnerInvokePDFToolBoxFromContextMenu(string rightClickContext, int handle)
        {
            // An empty or whitespace body is dropped without logging.
            if (!string.IsNullOrWhiteSpace(rightClickContext))
            {
                try
                {

                    // The body must be JSON for OPRightClickContext. Malformed text throws here,
                    // and a literal null gives a null object whose Path read throws; both end in
                    // the catch below.
                    var rightClickContextObj = JsonConvert.DeserializeObject<OPRightClickContext>(rightClickContext);
                    var filePath = rightClickContextObj.Path;
                    var tabId = rightClickContextObj.Tab;

                    // The request goes on only for an existing file and a tab from 0 to 4. For
                    // example, tab 5 or a missing file ends the method silently, with no
                    // telemetry.
                    if (File.Exists(filePath) && tabId < 5 && tabId >= 0)
                    {
                        var pdfConvertTab = (PDFConvertTab)tabId;
                        // The click is logged before either form branch runs, so it is counted
                        // whichever branch is taken.
                        telemetryLogger.LogEvent("OP_PDF_Button_Click", new Dictionary<string, string> { { "origin", origin }, { "Type", pdfConvertTab.ToString() } });
                        var form = formFactory.GetForm((int)CommonSelvaLinFormType.ConvertPDF);
                        // A live form is reused: it gets the new file and tab by message instead
                        // of being recreated.
                        if (form != null && !form.IsDisposed)
                        {
                            var pdfInfo = new
                            {
                                tab = tabId,
                                filePath = filePath,
                                origin = origin
                            };
                            // The UI work is queued and its task is not awaited, so this method
                            // returns before the form changes. The catch below covers only the
                            // parsing, checks and telemetry.
                            synchronizationContextService.RunAsync(() =>
                              {
                                  // The message is routed through the factory by form type, not
                                  // through the captured instance; the captured form is used only
                                  // for activation.
                                  this.formFactory.PostMessage((int)CommonSelvaLinFormType.ConvertPDF, MessageType.PDFInfo, pdfInfo);
                                  this.applicationService.MinimizeApplicationWindow();
                                  form.Activate();
                              });
                        }
                        else
                        {
                            synchronizationContextService.RunAsync(() =>
                             {
                                 // Assigns the captured variable, replacing the null or disposed
                                 // form; the owner is the nullable ApplicationHWnd as read at this
                                 // moment.
                                 form = formFactory.CreateForm((int)CommonSelvaLinFormType.ConvertPDF, applicationService.ApplicationHWnd);
                                 // The new form gets its tab, origin and file path as string query
                                 // values; for example, tab 2 becomes "2".
                                 form.Show(new Dictionary<string, string> { { "tab", tabId.ToString() }, { "origin", origin }, { "filePath", filePath } });
                                 this.applicationService.MinimizeApplicationWindow();
                             });
                        }
                    }
                }
                catch (Exception ex)
                {
                    // The failure is logged twice: once with the exception in the message text and
                    // once as a structured exception.
                    this.logger.LogError($"Fail to load user context, exception:{ex}");
                    this.logger.LogError(ex, "Fail to load user context");
                }
            }
        }
    }
}
