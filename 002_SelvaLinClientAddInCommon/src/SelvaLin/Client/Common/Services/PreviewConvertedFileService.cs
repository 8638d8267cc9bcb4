/*
 * Shows a preview form for Office files converted from PDFs, and opens the PDF conversion form for
 * the current client. SetPreivewFileInfo maps the converted file's extension to Word, Excel or
 * PowerPoint and sends a sync message tagged with that client. ClientSyncMessageReceived, attached
 * in the constructor, stores each such message in convertedFileMessageMap under its converted
 * path. HandleOfficeFileOpenAsync later consumes the stored entry for an opened file and shows the
 * PDFPreview form; failing that, it checks two custom properties naming a user and an origin PDF.
 * Form work is queued on the synchronization context, and the map is shared between threads under
 * a lock.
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
using System.Threading.Tasks;
using System.Windows.Forms;
using SelvaLin.Client.Common.Models.Enums;

namespace SelvaLin.Client.Common.Services
{
    /// <summary>
    /// Class PreviewConvertFileService.
    /// </summary>
    public class PreviewConvertedFileService
    {
        /// <summary>
        /// Custom property names read in the fallback of HandleOfficeFileOpenAsync: this one holds
        /// the origin PDF path and the next a user id. Both are removed once used.
        /// </summary>
        private const string OriginPDFPathKey = "OP-OPP";
        private const string OPUserIdKey = "OP-WUI";
        private readonly ILogger<PreviewConvertedFileService> logger;
        private readonly ITelemetryLogger telemetryLogger;
        private readonly IFormFactory formFactory;
        private readonly IApplicationService applicationService;
        private readonly ClientSyncService clientSyncService;
        private readonly SynchronizationContextService synchronizationContextService;
        private readonly IAppInfo appInfo;
        private readonly IUserContextReader userContextReader;
        /// <summary>
        /// Keyed by the exact converted path using the default ordinal, case-sensitive string
        /// comparison, so a path that differs only in case does not match.
        /// </summary>
        private readonly Dictionary<string, PreviewConvertedFileMessage> convertedFileMessageMap = new Dictionary<string, PreviewConvertedFileMessage>();
        /// <summary>
        /// Only these three client types have a tab. In OpenPdfConvertForm, any other ClientType
        /// makes the indexer throw KeyNotFoundException, which is caught and logged.
        /// </summary>
        private readonly Dictionary<ClientType, PDFConvertTab> clientTabMap = new Dictionary<ClientType, PDFConvertTab>
        {
            {ClientType.PowerPoint, PDFConvertTab.PowerPoint },
            {ClientType.Word, PDFConvertTab.Word },
            {ClientType.Excel, PDFConvertTab.Excel },
        };

        /// <summary>
        /// Keys are lowercase because the extension is lowercased before lookup; .doc, .pdf and
        /// every other extension have no entry, so nothing is sent.
        /// </summary>
        private readonly Dictionary<string, ClientType> extensionClientMap = new Dictionary<string, ClientType>
        {
            {".pptx", ClientType.PowerPoint},
            {".docx", ClientType.Word},
            {".xlsx", ClientType.Excel}
        };

        /// <summary>
        /// Initializes a new instance of the <see cref="PreviewConvertedFileService" /> class.
        /// </summary>
        /// <param name="logger">The logger.</param>
        /// <param name="telemetryLogger">The telemetry logger.</param>
        /// <param name="formFactory">The form factory.</param>
        /// <param name="applicationService">the applicationService</param>
        public PreviewConvertedFileService(ILogger<PreviewConvertedFileService> logger, ITelemetryLogger telemetryLogger, IFormFactory formFactory, IApplicationService applicationService, ClientSyncService clientSyncService,
            SynchronizationContextService synchronizationContextService, IAppInfo appInfo, IUserContextReader userContextReader)
        {
            this.synchronizationContextService = synchronizationContextService ?? throw new ArgumentNullException(nameof(synchronizationContextService));
            this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
            this.telemetryLogger = telemetryLogger ?? throw new ArgumentNullException(nameof(telemetryLogger));
            this.formFactory = formFactory ?? throw new ArgumentNullException(nameof(formFactory));
            this.applicationService = applicationService ?? throw new ArgumentNullException(nameof(applicationService));
            this.clientSyncService = clientSyncService ?? throw new ArgumentNullException(nameof(clientSyncService));
            this.appInfo = appInfo ?? throw new ArgumentNullException(nameof(appInfo));
            this.userContextReader = userContextReader ?? throw new ArgumentNullException(nameof(userContextReader));
            // Subscribing here means messages are stored from the moment the service exists, with
            // no separate register step.
            this.clientSyncService.MessageReceived += ClientSyncMessageReceived;
        }

        /// <summary>
        /// set path from edge plugin
        /// </summary>
        /// <param name="convertedFilePath"></param>
        /// <param name="originPDFFilePath"></param>
        public void SetPreivewFileInfo(string convertedFilePath, string originPDFFilePath, string eventLogJson)
        {
            try
            {
                // For example, "C:\out\Report.DOCX" gives ".docx" and therefore Word. A null path
                // makes ToLower throw, which the catch logs.
                var extension = Path.GetExtension(convertedFilePath).ToLower();
                var body = JsonConvert.SerializeObject(new PreviewConvertedFileMessage { ConvertedFilePath = convertedFilePath, OriginPDFFilePath = originPDFFilePath, EventLogJson = eventLogJson });
                if (extensionClientMap.TryGetValue(extension, out var clientType))
                {
                    // The message carries the serialized paths and event log, tagged with the
                    // client type found above.
                    clientSyncService.SendMessage(new ClientSyncMessage(body, ClientSyncMessageType.PDFConvertedFileNotifactionShown, clientType));
                }
            }
            catch (Exception e)
            {
                logger.LogError("Fail to SetPreivewFileInfo, ex:{ex}", e);
                logger.LogError(e, "Fail to SetPreivewFileInfo");
            }
        }

        /// <summary>
        /// Open pdf convert form.
        /// </summary>
        /// <param name="originPDFFilePath">origin pdf file path.</param>
        public void OpenPdfConvertForm(string originPDFFilePath, string eventLogJson)
        {
            // All steps run inside one queued async delegate, so the try below also covers form
            // creation, Show, the delay and activation.
            synchronizationContextService.RunAsync(async () =>
            {
                try
                {
                    var form = formFactory.GetForm((int)CommonSelvaLinFormType.ConvertPDF);
                    if (form == null || form.IsDisposed)
                    {
                        form = formFactory.CreateForm((int)CommonSelvaLinFormType.ConvertPDF, applicationService.ApplicationHWnd);
                        // The tab is the numeric value of the client's PDFConvertTab, as text.
                        // AddEventLogJsonToQuery then adds origin, position and source taken from
                        // eventLogJson.
                        var queryForPDFToolBox = this.AddEventLogJsonToQuery(new Dictionary<string, string> { { "tab", ((int)this.clientTabMap[this.appInfo.ClientType]).ToString() }, { "filePath", originPDFFilePath }, { "type", "0" } } , eventLogJson);
                        await form.Show(queryForPDFToolBox);
                    }
                    else
                    {
                        // Restores the form if it was minimized or maximized before it gets the
                        // new details.
                        form.WindowState = FormWindowState.Normal;

                        var pdfInfo = new
                        {
                            tab = this.clientTabMap[this.appInfo.ClientType],
                            filePath = originPDFFilePath,
                            origin = JsonConvert.DeserializeObject<EventLogBaseModel>(eventLogJson).Origin
                        };
                        form.PostMessage(MessageType.PDFInfo, pdfInfo);
                        // Awaiting the one-second delay yields the synchronization context, so
                        // other queued work can run before the form is activated.
                        await Task.Delay(1000);
                        form.Activate();
                    }
                }
                catch (Exception ex)
                {
                    logger.LogError("Fail to OpenPdfConvertForm, ex:{ex}", ex);
                    logger.LogError(ex, "Fail to OpenPdfConvertForm");
                }
            });
        }

        /// <summary>
        /// handle office opened file.
        /// </summary>
        /// <param name="convertedFilePath">converted file path.</param>
        /// <returns>task</returns>
        public Task HandleOfficeFileOpenAsync(string convertedFilePath)
        {
            // The first path handles a file announced by sync message. The entry is removed so
            // that reopening the same file does not show the preview again. The map is locked,
            // as sync messages fill it from another thread.
            lock (convertedFileMessageMap)
            {
                if (convertedFileMessageMap.ContainsKey(convertedFilePath))
                {
                    // Both values are read before the entry is removed; the queued lambda captures
                    // these locals, not the map.
                    var originPDFFilePath = convertedFileMessageMap[convertedFilePath].OriginPDFFilePath;
                    var eventLogJson = convertedFileMessageMap[convertedFilePath].EventLogJson;
                    convertedFileMessageMap.Remove(convertedFilePath);
                    // The preview is queued while the lock is still held, and the task from
                    // RunAsync is handed back to the caller.
                    return synchronizationContextService.RunAsync(() => { ShowForm(originPDFFilePath, eventLogJson); });
                }
            }
            // The fallback below runs only for a logged-in user who is not VIP; otherwise the
            // method completes at once.
            if (!userContextReader.IsLogined || userContextReader.IsVip)
            {
                return Task.CompletedTask;
            }
            return synchronizationContextService.RunAsync(() =>
            {
                var userId = applicationService.GetCustomProperty(OPUserIdKey);
                var originPDFPath = applicationService.GetCustomProperty(OriginPDFPathKey);
                // Both properties must be non-empty, and the stored user id must equal the current
                // SelvaLinUserId; otherwise nothing changes and the properties stay.
                if (!string.IsNullOrEmpty(userId) && !string.IsNullOrEmpty(originPDFPath) && userId == userContextReader.SelvaLinUserId)
                {
                    // The properties are removed before the form is shown, and Save(true) is
                    // called after it.
                    applicationService.RemoveCustomProperty(OPUserIdKey);
                    applicationService.RemoveCustomProperty(OriginPDFPathKey);
                    // Only Source is set, so the preview query gets source "EdgePDFToolBox" and
                    // null origin and position.
                    var eventLogJson = JsonConvert.SerializeObject(new EventLogBaseModel { Source = "EdgePDFToolBox" });
                    ShowForm(originPDFPath, eventLogJson);
                    applicationService.Save(true);
                }
            });
        }

        /// <summary>
        /// client sync message received.
        /// </summary>
        /// <param name="message">The message.</param>
        private void ClientSyncMessageReceived(IClientSyncMessage message)
        {
            // Every message is logged, whatever its type, before the switch filters it.
            logger.LogInformation("ClientSyncMessageReceived, message: {message}", message);
            var messageType = message.MessageType;
            var body = message.Message;

            switch (messageType)
            {
                case ClientSyncMessageType.PDFConvertedFileNotifactionShown:
                    var previewConvertedFileMessage = JsonConvert.DeserializeObject<PreviewConvertedFileMessage>(body);
                    lock (convertedFileMessageMap)
                    {
                        // A later message for the same converted path overwrites the earlier
                        // entry.
                        convertedFileMessageMap[previewConvertedFileMessage.ConvertedFilePath] = previewConvertedFileMessage;
                    }
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Adds the event log json to query.
        /// </summary>
        /// <param name="query">The query.</param>
        /// <param name="json">The json.</param>
        /// <returns>The query.</returns>
        private Dictionary<string, string> AddEventLogJsonToQuery(Dictionary<string, string> query, string json)
        {
            // The same dictionary is changed and returned. On failure it comes back with whatever
            // keys were set before the throw. For example, {"Origin":"X"} sets origin to X and
            // leaves position and source null.
            try
            {
                var eventBaseModel = JsonConvert.DeserializeObject<EventLogBaseModel>(json);
                query["origin"] = eventBaseModel.Origin;
                query["position"] = eventBaseModel.Position;
                query["source"] = eventBaseModel.Source;
                return query;
            }
            catch (Exception ex)
            {
                logger.LogError("Fail to AddEventLogJsonToQuery, ex:{ex}", ex);
                logger.LogError(ex, "Fail to AddEventLogJsonToQuery");
                return query;
            }
        }

        /// <summary>
        /// show form.
        /// </summary>
        /// <param name="originPDFPath">origin pdf path.</param>
        private void ShowForm(string originPDFPath, string eventLogJson)
        {
            // With no known host window, GetValueOrDefault gives 0; that value is passed to
            // CreateForm and also sent as hwnd "0".
            var hwnd = applicationService.ApplicationHWnd.GetValueOrDefault();
            var form = formFactory.CreateForm((int)CommonSelvaLinFormType.PDFPreview, hwnd);
            var query = AddEventLogJsonToQuery(new Dictionary<string, string> { { "originPDFFilePath", originPDFPath }, { "hwnd", hwnd.ToString() }, { "type", "0" } }, eventLogJson);
            // When CreateForm returns null, no preview is shown and nothing is logged.
            if (form == null)
            {
                return;
            }

            // Show's task is not awaited, so the task from HandleOfficeFileOpenAsync does not wait
            // for it.
            form.Show(query);
        }
    }
}
