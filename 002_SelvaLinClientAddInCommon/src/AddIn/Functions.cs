/*
 * Exposes the add-in's device, user, file, window, font, telemetry and update work to web pages
 * over COM. Each public method hands its body to Run, which turns the result or a thrown exception
 * into the page's JSON, with Failure choosing the error code. JSON and path inputs pass through
 * Parse and LocalPath, and window work moves to the UI thread through OnUiThread. StartDownload
 * turns downloads into task-management tasks. The installer goes from GetAvailableUpdate to
 * DownloadInstaller (which takes the update lock and sets installerDownload), then UpdateService
 * events fill that task, and ExecInstaller gives the lock back.
 */
using Microsoft.ApplicationInsights.DataContracts;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using SelvaLin.Client.AddIn.Common.Exceptions;
using SelvaLin.Client.AddIn.Common.Form;
using SelvaLin.Client.AddIn.Common.Models;
using SelvaLin.Client.AddIn.Common.Models.Enums;
using SelvaLin.Client.AddIn.Common.Models.ExportImage;
using SelvaLin.Client.AddIn.Common.Models.Responses;
using SelvaLin.Client.AddIn.Common.Models.SavingFiles;
using SelvaLin.Client.AddIn.Common.Services;
using SelvaLin.Client.Common.Models;
using SelvaLin.Client.Common.Models.Enums;
using SelvaLin.Client.Common.Models.Options;
using SelvaLin.Client.Common.Models.Requests;
using SelvaLin.Client.Common.Models.Responses;
using SelvaLin.Client.Common.Services;
using SelvaLin.Client.Common.Utils;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using TaskStatus = SelvaLin.Client.AddIn.Common.Models.Enums.TaskStatus;

namespace SelvaLin.Client.AddIn.Common.AddIn
{
    /// <summary>
    /// The host object every page calls (chrome.webview.hostObjects.functions), handed to each web
    /// view by WebView2Factory. Each method does its work through the library's services and
    /// answers a WebView2Response as JSON: {"isSuccess":true,"content":...} or
    /// {"isSuccess":false,"error":{"code":&lt;ErrorCode&gt;,"message":...}}; it never throws to the
    /// page. Downloads run as tasks of ITaskManagement that the page polls with GetTask.
    /// </summary>
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [ComVisible(true)]
    public class Functions : IFunctions, IWebView2HostObject
    {
        /// <summary>
        /// The switches the service's silent update also installs with.
        /// </summary>
        private const string InstallerArguments = "/S /NRC /NPPTC";
        /// <summary>
        /// Prefix of the app-config key that GetAvailableUpdate asks for, giving
        /// "MSOP:AutoUpdateOptions".
        /// </summary>
        private const string AppConfigApplicationName = "MSOP";
        /// <summary>
        /// Static, so every Functions instance shares it. Choosing a free numbered name and
        /// creating that file happen as one step, so two saves or downloads running at once cannot
        /// pick the same name.
        /// </summary>
        private static readonly object saveLock = new object();
        private readonly ILogger<Functions> logger;
        private readonly IAppInfo appInfo;
        private readonly ITaskManagement taskManagement;
        private readonly IApiService apiService;
        private readonly IDirectoryService directoryService;
        private readonly IFormFactory formFactory;
        private readonly IBaseTaskPaneFactory baseTaskPaneFactory;
        private readonly IApplicationService applicationService;
        private readonly IUserContextReader userContextReader;
        private readonly UserService userService;
        private readonly IPluginInfoService pluginInfoService;
        private readonly IFPSService fpsService;
        private readonly IFontService fontService;
        private readonly IM365ActivityService m365ActivityService;
        private readonly NotificationService notificationService;
        private readonly PreviewConvertedFileService previewConvertedFileService;
        private readonly ImgService imgService;
        private readonly UpdateService updateService;
        private readonly AppConfigHttpClient appConfigHttpClient;
        private readonly IProcessService processService;
        private readonly ITelemetryLogger telemetryLogger;
        private readonly DeviceContextReader deviceContextReader;
        private readonly SynchronizationContextService synchronizationContextService;
        /// <summary>
        /// The one installer download this object tracks. Each DownloadInstaller replaces it, and
        /// the UpdateService handlers and GetDownloadInstallerProgress read it. It stays null until
        /// the first DownloadInstaller.
        /// </summary>
        private TaskModel installerDownload;

        /// <summary>
        /// ExperimentManagement is taken so that it exists: it fills the experiment ids
        /// GetExperiment reads.
        /// </summary>
        public Functions(
            ILogger<Functions> logger,
            IAppInfo appInfo,
            ITaskManagement taskManagement,
            IApiService apiService,
            IDirectoryService directoryService,
            IFormFactory formFactory,
            IBaseTaskPaneFactory baseTaskPaneFactory,
            IApplicationService applicationService,
            IUserContextReader userContextReader,
            UserService userService,
            IPluginInfoService pluginInfoService,
            IFPSService fpsService,
            IFontService fontService,
            IM365ActivityService m365ActivityService,
            NotificationService notificationService,
            PreviewConvertedFileService previewConvertedFileService,
            ImgService imgService,
            UpdateService updateService,
            AppConfigHttpClient appConfigHttpClient,
            IProcessService processService,
            ITelemetryLogger telemetryLogger,
            DeviceContextReader deviceContextReader,
            SynchronizationContextService synchronizationContextService,
            ExperimentManagement experimentManagement)
        {
            // Every dependency is required; a null one fails construction with
            // ArgumentNullException.
            this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
            this.appInfo = appInfo ?? throw new ArgumentNullException(nameof(appInfo));
            this.taskManagement = taskManagement ?? throw new ArgumentNullException(nameof(taskManagement));
            this.apiService = apiService ?? throw new ArgumentNullException(nameof(apiService));
            this.directoryService = directoryService ?? throw new ArgumentNullException(nameof(directoryService));
            this.formFactory = formFactory ?? throw new ArgumentNullException(nameof(formFactory));
            this.baseTaskPaneFactory = baseTaskPaneFactory ?? throw new ArgumentNullException(nameof(baseTaskPaneFactory));
            this.applicationService = applicationService ?? throw new ArgumentNullException(nameof(applicationService));
            this.userContextReader = userContextReader ?? throw new ArgumentNullException(nameof(userContextReader));
            this.userService = userService ?? throw new ArgumentNullException(nameof(userService));
            this.pluginInfoService = pluginInfoService ?? throw new ArgumentNullException(nameof(pluginInfoService));
            this.fpsService = fpsService ?? throw new ArgumentNullException(nameof(fpsService));
            this.fontService = fontService ?? throw new ArgumentNullException(nameof(fontService));
            this.m365ActivityService = m365ActivityService ?? throw new ArgumentNullException(nameof(m365ActivityService));
            this.notificationService = notificationService ?? throw new ArgumentNullException(nameof(notificationService));
            this.previewConvertedFileService = previewConvertedFileService ?? throw new ArgumentNullException(nameof(previewConvertedFileService));
            this.imgService = imgService ?? throw new ArgumentNullException(nameof(imgService));
            this.updateService = updateService ?? throw new ArgumentNullException(nameof(updateService));
            this.appConfigHttpClient = appConfigHttpClient ?? throw new ArgumentNullException(nameof(appConfigHttpClient));
            this.processService = processService ?? throw new ArgumentNullException(nameof(processService));
            this.telemetryLogger = telemetryLogger ?? throw new ArgumentNullException(nameof(telemetryLogger));
            this.deviceContextReader = deviceContextReader ?? throw new ArgumentNullException(nameof(deviceContextReader));
            this.synchronizationContextService = synchronizationContextService ?? throw new ArgumentNullException(nameof(synchronizationContextService));
            _ = experimentManagement ?? throw new ArgumentNullException(nameof(experimentManagement));

            // UpdateService raises these for its WebClient's downloads.
            this.updateService.DownloadProgressChanged += (sender, e) =>
            {
                // Nothing is tracked until DownloadInstaller sets the field, so reports that
                // arrive earlier are dropped.
                if (installerDownload != null)
                {
                    // Stores the reported percentage, 0 to 100, against the LimitProgress of 100
                    // that DownloadInstaller sets.
                    installerDownload.MaxProgress = (uint)e.ProgressPercentage;
                }
            };
            this.updateService.DownloadFileCompleted += (sender, e) =>
            {
                // Read once, so the checks and updates below act on the same task even if a new
                // DownloadInstaller replaces the field meanwhile.
                var download = installerDownload;
                // A task that is no longer Processing keeps its state, for example one
                // DownloadInstaller already marked Failed, so its lock is not given back a second
                // time.
                if (download == null || download.Status != TaskStatus.Processing)
                {
                    return;
                }

                // Cancellation is tested before the error, so a cancelled download that also
                // reports an error ends Canceled.
                download.Status = e.Cancelled ? TaskStatus.Canceled : e.Error != null ? TaskStatus.Failed : TaskStatus.Completed;
                // An error becomes the same failure response a method would answer, a cancel
                // leaves no result, and success gets an empty successful response.
                download.Result = e.Error != null ? Failure(e.Error) : e.Cancelled ? null : new WebView2Response();
                if (download.Status != TaskStatus.Completed)
                {
                    // The update lock is kept from download to install; a download that ends
                    // otherwise gives it back.
                    this.updateService.Unlock();
                }
            };
        }

        /// <summary>
        /// The script name pages reach this object by: chrome.webview.hostObjects.functions. The
        /// pages are built separately, so this name is the contract with them.
        /// </summary>
        public string Name => "functions";

        /// <summary>
        /// One object serves every window, so a pooled web view keeps it.
        /// </summary>
        public bool CanReuse => true;

        #region Device, app and user

        public string GetDeviceId() => Run(() => deviceContextReader.GetDeviceId());

        public string GetReleaseChannel() => Run(() => appInfo.ReleaseChannel);

        /// <summary>
        /// This AppVersion is the same value GetAvailableUpdate compares offered versions against.
        /// </summary>
        public string GetCurrentInstalledVersion() => Run(() => appInfo.AppVersion);

        public string GetSessionId() => Run(() => userContextReader.SessionId);

        public string IsUserLogined() => Run(() => userContextReader.IsLogined);

        /// <summary>
        /// Accounts signed in by phone or e-mail have no WIC user id, only a SelvaLin one.
        /// </summary>
        public string GetUserId() => Run(() => string.IsNullOrEmpty(RequireLogin().WicUserId) ? userContextReader.SelvaLinUserId : userContextReader.WicUserId);

        public string GetUserContext() => Run(() =>
        {
            // RequireLogin throws UserNotLogined for a signed-out user, so isLogined below is only
            // ever sent as true.
            RequireLogin();
            return new
            {
                isLogined = true,
                accessToken = userContextReader.AccessToken,
                wicUserId = userContextReader.WicUserId,
                selvaLinUserId = userContextReader.SelvaLinUserId,
                nickName = userContextReader.Nickname,
                isVip = userContextReader.IsVip,
                vipSkuType = userContextReader.VipSkuType,
                channel = userContextReader.Channel,
                sessionId = userContextReader.SessionId,
            };
        });

        /// <summary>
        /// Unlike GetUserContext, this is answered without checking sign-in.
        /// </summary>
        public string GetExperiment() => Run(() => new
        {
            deviceExperimentId = userContextReader.DeviceExperimentId,
            userExperimentId = userContextReader.UserExperimentId,
        });

        /// <summary>
        /// The login page hands over its LoginContext JSON.
        /// </summary>
        public string UpdateUserLoginStatus(string loginStatus) => Run(() =>
        {
            // The login is taken before the call first waits; the profile is then fetched from
            // the backend without holding the page.
            var update = userService.UpdateUserLoginStatus(Parse<LoginContext>(loginStatus));
            // A task that faulted before its first wait is rethrown here so that Run answers the
            // error. A task still running is left to finish, and the page gets the sign-in state
            // as it stands now.
            if (update.IsFaulted)
            {
                update.GetAwaiter().GetResult();
            }

            return userContextReader.IsLogined;
        });

        public string SyncM365UserSKUState(string m365UserSKUStateJson) => Run(() =>
        {
            userService.UpdateM365SKUState(Parse<M365UserSKUState>(m365UserSKUStateJson));
            // Answers the state as the reader holds it after the update, not the parsed input.
            return userContextReader.M365UserSKUState;
        });

        #endregion

        #region Tasks and downloads

        /// <summary>
        /// An empty id lets the task management choose one; without fileName the url's own file
        /// name is used.
        /// </summary>
        public string CreateDownloadFileTask(string url, string id = "", string fileName = "")
            => Run(() => StartDownload(id, url, directoryService.CreateUserDirectoryIfNotExist, fileName, new CancellationTokenSource(), false));

        /// <summary>
        /// The target is the Downloads folder under the user profile path; StartDownload creates it
        /// when it is missing.
        /// </summary>
        public string CreateDownloadFileToDownloadsTask(string url, string fileName, string id = "")
            => Run(() => StartDownload(id, url, () => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads"), fileName, new CancellationTokenSource(), false));

        /// <summary>
        /// Only this variant checks that the saved file is an image and deletes it when it is not.
        /// </summary>
        public string CreateDownloadImageTask(string url, string id = "")
            => Run(() => StartDownload(id, url, directoryService.CreateUserDirectoryIfNotExist, null, new CancellationTokenSource(), true));

        /// <summary>
        /// Same as CreateDownloadImageTask but without the image check.
        /// </summary>
        public string CreateDownloadChartFileTask(string url, string id = "")
            => Run(() => StartDownload(id, url, directoryService.CreateUserDirectoryIfNotExist, null, new CancellationTokenSource(), false));

        /// <summary>
        /// file is a FileDownloadModel; a download still running after timeout ms is cancelled.
        /// </summary>
        public string CreateDownloadFileWithSpecificPathTask(string file, int timeout = 120000) => Run(() =>
        {
            var model = Parse<FileDownloadModel>(file);
            if (string.IsNullOrWhiteSpace(model.DirectoryPath))
            {
                throw new SelvaLinException(ErrorCode.InvalidParameter, "directoryPath is empty.");
            }

            // The timeout counts from this call, because the token source is made here and not
            // when the fetch begins. A null id lets the task management pick one.
            return StartDownload(null, model.Url, () => model.DirectoryPath, model.Name, new CancellationTokenSource(timeout), false);
        });

        public string GetTask(string taskId) => Run(() => FindTask(taskId, null));

        /// <summary>
        /// mockStep is passed unchanged to the task management's GetTask overload.
        /// </summary>
        public string GetTaskWithMockStep(string taskId, uint mockStep) => Run(() => FindTask(taskId, mockStep));

        public string CancelTask(string taskId) => Run(() =>
        {
            // Looked up first, so an empty or unknown id answers InvalidParameter before any
            // cancel is asked for.
            FindTask(taskId, null);
            taskManagement.CancelTask(taskId);
            // Success here carries no content.
            return null;
        });

        #endregion

        #region Files and folders

        public string GetDesktopDirectory() => Run(() => Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory));

        /// <summary>
        /// Answers the folder picked, or RequestCanceled when the dialog is closed without one.
        /// </summary>
        public string OpenDirectoryPicker(string currentPath) => Run(() => OnUiThread(() =>
        {
            // A null currentPath becomes empty, so the dialog opens with no folder selected.
            using (var dialog = new FolderBrowserDialog { SelectedPath = currentPath ?? string.Empty, ShowNewFolderButton = true })
            {
                // Any result other than OK, Cancel included, is answered as RequestCanceled
                // through Failure.
                if (dialog.ShowDialog() != DialogResult.OK)
                {
                    throw new SelvaLinException(ErrorCode.RequestCanceled, "No folder was picked.");
                }

                return dialog.SelectedPath;
            }
        }));

        /// <summary>
        /// Succeeds on a folder that already exists. A relative path is resolved against the
        /// current directory; for example "out" with current directory C:\w answers C:\w\out.
        /// </summary>
        public string CreateDirectory(string directoryPath) => Run(() => Directory.CreateDirectory(directoryPath).FullName);

        public string OpenDirectory(string directoryPath) => Run(() =>
        {
            // A missing folder answers DirectoryNotExist and nothing is opened.
            if (!Directory.Exists(directoryPath))
            {
                throw new SelvaLinException(ErrorCode.DirectoryNotExist, directoryPath);
            }

            processService.OpenUri(directoryPath);
            return null;
        });

        public string OpenURI(string uri) => Run(() =>
        {
            if (!Uri.TryCreate(uri, UriKind.Absolute, out _))
            {
                throw new SelvaLinException(ErrorCode.InvalidParameter, uri);
            }

            processService.OpenUri(uri);
            return null;
        });

        /// <summary>
        /// fileId is used only in OpenExistingFile's log line.
        /// </summary>
        public string OpenFile(string filePath, string fileId = "") => Run(() => OpenExistingFile(filePath, fileId, null));

        public string OpenImageFile(string filePath) => Run(() => OpenExistingFile(filePath, null, null));

        /// <summary>
        /// With openByDefaultApp false the file opens in Edge, when Edge is installed.
        /// </summary>
        public string OpenPDFFile(string filePath, string fileId = "", bool openByDefaultApp = true)
            => Run(() => OpenExistingFile(filePath, fileId, openByDefaultApp ? null : Utils.GetEdgeInstallationPath()));

        /// <summary>
        /// Copies the file (a path or file: URI) to targetFilePath, or to a numbered name beside
        /// it when that is taken; answers the path written.
        /// </summary>
        public string SaveFileWithDupNameCheck(string localUri, string targetFilePath) => Run(() =>
        {
            // Resolved before the lock, so a missing source fails without creating the target
            // folder.
            var source = LocalPath(localUri);
            lock (saveLock)
            {
                // GetFullPath comes first so that a bare name such as "a.txt" still has a
                // directory (the current one); GetDirectoryName alone would give an empty string
                // there.
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(targetFilePath)));
                var target = Utils.GetNewFileNameIfFileExists(targetFilePath);
                // Copies without overwrite, so a file that appears at the target after the name
                // check makes the copy fail instead of being replaced.
                File.Copy(source, target);
                return new DownloadResponseContent { FilePath = target };
            }
        });

        /// <summary>
        /// Copies the files into DestinationFolderPath, or a numbered folder beside it when that
        /// exists, each under its DestinationName made safe and unique; answers the detail with
        /// the folder and names used.
        /// </summary>
        public string SaveFilesWithDupFolderCheck(string savingFilesDetailJson) => Run(() =>
        {
            var detail = Parse<SavingFilesDetail>(savingFilesDetailJson);
            // Files null or a blank folder path answers InvalidParameter before any file is
            // touched.
            if (detail.Files == null || string.IsNullOrWhiteSpace(detail.DestinationFolderPath))
            {
                throw new SelvaLinException(ErrorCode.InvalidParameter, "Files or DestinationFolderPath is missing.");
            }

            // Every source is resolved first, so one missing file fails the call before the folder
            // is made or anything is copied.
            var sources = detail.Files.Select(f => LocalPath(f.LocalUrl)).ToList();
            // The folder actually used replaces DestinationFolderPath, and the answer carries it
            // back to the page.
            detail.DestinationFolderPath = Utils.CreateRenamedDirectory(detail.DestinationFolderPath);
            var names = new HashSet<string>();
            // sources was built from detail.Files in order, so index i pairs each file with its
            // source path.
            for (var i = 0; i < sources.Count; i++)
            {
                var file = detail.Files[i];
                // The extension is kept apart from the base name that Utils makes unique. With no
                // extension the source's is used; for example DestinationName "report" from source
                // C:\t\x.pdf gives "report.pdf".
                var extension = Path.GetExtension(file.DestinationName);
                // A null DestinationName gives an empty base name here, and the source's extension
                // is added.
                file.DestinationName = Utils.GetNewFilenameIfExists(Path.GetFileNameWithoutExtension(file.DestinationName ?? string.Empty), names)
                    + (string.IsNullOrEmpty(extension) ? Path.GetExtension(sources[i]) : extension);
                // Copies without overwrite into the folder chosen above.
                File.Copy(sources[i], Path.Combine(detail.DestinationFolderPath, file.DestinationName));
            }

            return detail;
        });

        /// <summary>
        /// Saves base64 image data in the user's folder (or a sub-folder of it).
        /// </summary>
        public string SaveBase64ToHostFolder(string base64, string subFolderName = "") => Run(() => new DownloadResponseContent
        {
            FilePath = imgService.SaveBase64ToFile(base64 ?? string.Empty, Path.Combine(directoryService.CreateUserDirectoryIfNotExist(), subFolderName ?? string.Empty)),
        });

        /// <summary>
        /// Both values come straight from the application service for the document Office has open.
        /// </summary>
        public string GetCurrentFileInfo() => Run(() => new
        {
            folderPath = applicationService.FolderPath,
            fileName = applicationService.FileName,
        });

        #endregion

        #region Images

        public string GetImageInfo(string filePath) => Run(() => imgService.GetImageInfo(filePath));

        /// <summary>
        /// Select is not materialised here, so a missing file fails only when imgService enumerates
        /// the paths.
        /// </summary>
        public string ConvertImagesFormat(string imageLocalUrlsJson, ExportImageFormat exportImageFormat)
            => Run(() => imgService.ConvertImagesFormat(Parse<List<string>>(imageLocalUrlsJson).Select(LocalPath), exportImageFormat));

        /// <summary>
        /// ToList resolves every path up front, so one missing file fails before any image is
        /// built.
        /// </summary>
        public string CreateCompositeImage(string imageLocalUrlsJson, ExportImageFormat exportImageFormat = ExportImageFormat.PNG)
            => Run(() => new DownloadResponseContent
            {
                FilePath = imgService.CreateCompositeImage(Parse<List<string>>(imageLocalUrlsJson).Select(LocalPath).ToList(), exportImageFormat),
            });

        #endregion

        #region Forms and task panes

        /// <summary>
        /// query is a URL query string ("a=1&amp;b=2") for the page. Answers the window's owner
        /// handle (the Office window, shared by every window it opened); given it, CloseForm closes
        /// the last open window of that type for that Office window.
        /// </summary>
        public string OpenForm(int formType, string query = "")
            => Run(() => OnUiThread(() => ShowForm(formType, Utils.ToQueryDictionary(query ?? string.Empty)).OwnerHwnd));

        /// <summary>
        /// hwnd, the owner handle OpenForm answered, picks one window when several of the type are
        /// open; without it the last opened closes.
        /// </summary>
        public string CloseForm(int formType, int? hwnd = null) => Run(() => OnUiThread(() =>
        {
            // OpenedForm throws InvalidParameter when no window matches, so the call fails instead
            // of closing nothing.
            OpenedForm(formType, hwnd).Close();
            // Cast so that OnUiThread's T is inferred as object; a bare null would give the lambda
            // no type.
            return (object)null;
        }));

        public string HideForm(int formType) => Run(() => OnUiThread(() =>
        {
            OpenedForm(formType, null).Hide();
            return (object)null;
        }));

        public string MinimizeForm(int formType) => Run(() => OnUiThread(() =>
        {
            OpenedForm(formType, null).Minimize();
            return (object)null;
        }));

        /// <summary>
        /// Opens the membership window; a user not signed in gets the login window first, as from
        /// the ribbon.
        /// </summary>
        public string UpgradeMembership() => Run(() => OnUiThread(() =>
        {
            // A signed-in user goes straight to the membership window.
            if (userContextReader.IsLogined)
            {
                return ShowForm((int)CommonSelvaLinFormType.Member, new Dictionary<string, string>()).OwnerHwnd;
            }

            var loginForm = ShowForm((int)CommonSelvaLinFormType.Login, new Dictionary<string, string>());
            // The sign-in state is read when the login window closes, so closing it without
            // signing in opens nothing more.
            loginForm.FormClosed += (sender, e) =>
            {
                if (userContextReader.IsLogined)
                {
                    ShowForm((int)CommonSelvaLinFormType.Member, new Dictionary<string, string>());
                }
            };
            // Answers the login window's owner handle, not the membership window's, which may
            // never open.
            return loginForm.OwnerHwnd;
        }));

        /// <summary>
        /// Passes the page's data to every window and task pane as an FEEventbus message.
        /// </summary>
        public string SendFEEventBusMessage(string data) => Run(() => OnUiThread(() =>
        {
            // Windows and task panes are kept by separate factories, so both receive the same
            // message.
            formFactory.PostMessageToAllForms(MessageType.FEEventbus, data);
            baseTaskPaneFactory.BroadcastMessage(MessageType.FEEventbus, data);
            return (object)null;
        }));

        public string FocusTaskPane() => Run(() => OnUiThread(() =>
        {
            // The task pane is looked up by the application's current Office window handle; when
            // there is none, the call answers OfficeError.
            var hwnd = applicationService.ApplicationHWnd ?? throw new SelvaLinException(ErrorCode.OfficeError, "No Office window.");
            var taskPane = baseTaskPaneFactory.GetBaseTaskPane(hwnd) ?? throw new SelvaLinException(ErrorCode.InvalidParameter, "No task pane in this window.");
            // Answers whatever Focus returns for that pane.
            return taskPane.Focus();
        }));

        public string SavePreviewedFileInfo(string originPDFFilePath, string convertedFilePath, string eventLogJson) => Run(() =>
        {
            // The service takes the converted path first and the original PDF path second.
            previewConvertedFileService.SetPreivewFileInfo(convertedFilePath, originPDFFilePath, eventLogJson);
            return null;
        });

        public string OpenPDFConvertForm(string originPDFFilePath, string eventLogJson) => Run(() =>
        {
            previewConvertedFileService.OpenPdfConvertForm(originPDFFilePath, eventLogJson);
            return null;
        });

        #endregion

        #region Settings, FPS and M365 prompts

        public string SetUserUploadPDFDataStatus(bool status) => Run(() =>
        {
            pluginInfoService.UpdateUserUploadFileInPDFFeature(status);
            // Each setter answers the value read back from the stored info, so the page sees what
            // was actually kept.
            return pluginInfoService.GetInfo().EnableUserUploadFileInPDFFeature;
        });

        public string SetUserUploadDataStatus(bool status) => Run(() =>
        {
            pluginInfoService.UpdateUserUploadDataStatus(status);
            return pluginInfoService.GetInfo().EnableUserUploadData;
        });

        public string SetUserReceiveNotificationStatus(bool status) => Run(() =>
        {
            pluginInfoService.UpdateUserReceiveNotificationStatus(status);
            return pluginInfoService.GetInfo().EnableUserReceiveNotification;
        });

        /// <summary>
        /// Unlike the other setters, this one answers no content.
        /// </summary>
        public string SetFormTopMostStatus(bool status) => Run(() =>
        {
            pluginInfoService.UpdateFormTopMostStatus(status);
            return null;
        });

        public string SetFontPermissionIsClosed(bool isClosed = true) => Run(() =>
        {
            pluginInfoService.UpdateFontPermissionIsClosed(isClosed);
            return pluginInfoService.GetFontPermissionIsClosed();
        });

        public string GetFontPermissionIsClosed() => Run(() => pluginInfoService.GetFontPermissionIsClosed());

        public string IfShowFPS(string contentCategory) => Run(() => fpsService.IfShowFPS(contentCategory));

        public string UpdateFPSDate() => Run(() =>
        {
            fpsService.UpdateFPSDate();
            // Answers the stored date as read back after the update.
            return pluginInfoService.GetLastFPSDate();
        });

        /// <summary>
        /// The user asked not to see this prompt again: its count goes to the limit.
        /// </summary>
        public string M365NoPromptAnyMore(CommonSelvaLinFormType formType) => Run(() =>
        {
            pluginInfoService.UpdateFormTimeAndCount(formType);
            return pluginInfoService.GetInfo().M365FormCountAndTime;
        });

        /// <summary>
        /// The prompt was shown: its count and time are recorded.
        /// </summary>
        public string SyncM365FormTimeAndCount(CommonSelvaLinFormType formType) => Run(() =>
        {
            pluginInfoService.UpdateUnlicensedM365Info(formType);
            return pluginInfoService.GetInfo().M365FormCountAndTime;
        });

        /// <summary>
        /// Shows the M365 prompt the rules pick for this user (none when they pick the welcome
        /// window or nothing); answers the form type shown, or null.
        /// </summary>
        public string TryToShowM365Form() => Run(() =>
        {
            // Asked off the UI thread, as it calls the backend.
            var formType = Task.Run(() => m365ActivityService.GetM365UserFormTypeAsync()).GetAwaiter().GetResult();
            // No prompt type and the welcome type both answer null, and nothing is shown.
            if (formType == null || formType == CommonSelvaLinFormType.Welcome)
            {
                return (CommonSelvaLinFormType?)null;
            }

            // Shown on the UI thread. TryShowM365Form's result is discarded, and the type is
            // answered regardless.
            OnUiThread<object>(() =>
            {
                // With no Office window, the handle passed is 0.
                _ = notificationService.TryShowM365Form(applicationService.ApplicationHWnd ?? 0, formType.Value);
                return null;
            });
            return formType;
        });

        #endregion

        #region Fonts

        public string GetNonExistentFontIds(string fontIdsJson, string systemFontInfosJson = "") => Run(() =>
        {
            // Starts with the ids whose files are missing locally; when system font infos are
            // given, the ids missing from the system are added.
            var missing = fontService.GetLocalNonExistentFontIds(Parse<List<string>>(fontIdsJson));
            if (!string.IsNullOrWhiteSpace(systemFontInfosJson))
            {
                // Appended, so one answer can hold both local and system ids.
                missing.AddRange(fontService.GetSystemNonExistentFontIds(Parse<List<OPBaseFontInfo>>(systemFontInfosJson)));
            }

            return missing;
        });

        /// <summary>
        /// fontFilePathsJson lists the downloaded font files, one per id in fontIDsJson; each is
        /// kept in the font folder as "&lt;id&gt;.ttf", where LoadFonts reads it.
        /// </summary>
        public string LoadFonts(string fontIDsJson, string fontFilePathsJson, string systemFontInfosJson = "") => Run(() =>
        {
            var fontIds = Parse<List<string>>(fontIDsJson);
            // Blank paths JSON means nothing is copied, but the ids are still loaded below.
            var filePaths = string.IsNullOrWhiteSpace(fontFilePathsJson) ? new List<string>() : Parse<List<string>>(fontFilePathsJson);
            var fontDirectory = directoryService.CreateFontDirectoryIfNotExist();
            // Ids and paths are paired by index up to the shorter list; for example, 3 ids with 2
            // paths copies files for the first two only.
            for (var i = 0; i < Math.Min(fontIds.Count, filePaths.Count); i++)
            {
                var target = Path.Combine(fontDirectory, fontIds[i] + ".ttf");
                // An existing font file is kept, and the new download for that id is not copied.
                if (!File.Exists(target))
                {
                    File.Copy(LocalPath(filePaths[i]), target);
                }
            }

            // Every id is loaded, not only those copied above.
            fontService.LoadFonts(fontIds);
            if (!string.IsNullOrWhiteSpace(systemFontInfosJson))
            {
                fontService.LoadSystemFonts(Parse<List<OPBaseFontInfo>>(systemFontInfosJson));
            }

            try
            {
                // With no Office window, the handle passed is 0.
                fontService.NotifyFontsLoad(applicationService.ApplicationHWnd ?? 0);
            }
            catch (Exception ex)
            {
                // The fonts are loaded; only telling Office failed (user32 is Windows-only).
                logger.LogWarning(ex, "LoadFonts: NotifyFontsLoad failed");
            }

            // Answers the ids still missing after loading; an empty list means
            // GetLocalNonExistentFontIds finds every font.
            return fontService.GetLocalNonExistentFontIds(fontIds);
        });

        #endregion

        #region Installer

        /// <summary>
        /// The version the app-config service offers when it is newer than the installed one,
        /// else null.
        /// </summary>
        public string GetAvailableInstallerVersion() => Run(() => GetAvailableUpdate()?.Version);

        /// <summary>
        /// Starts downloading the offered installer, holding the update lock the background
        /// service also takes; answers the version.
        /// </summary>
        public string DownloadInstaller() => Run(() =>
        {
            // When no newer version is offered, the call answers FileNotExist. Failures inside
            // GetAvailableUpdate, such as no options from the service, reach Run with their own
            // codes.
            var update = GetAvailableUpdate() ?? throw new SelvaLinException(ErrorCode.FileNotExist, "No newer installer is offered.");
            // Lock returns false while the update lock is held, whether by an earlier
            // DownloadInstaller or by the background service.
            if (!updateService.Lock())
            {
                throw new SelvaLinException(ErrorCode.Unknown, "An update is already running.");
            }

            // Set before DownloadAsync so that events raised right away find the task. It starts
            // as Processing, which the completion handler requires.
            installerDownload = new TaskModel { LimitProgress = 100, Status = TaskStatus.Processing };
            // When the download does not start, the task is marked Failed and the lock is given
            // back at once, so it is not left held.
            if (!updateService.DownloadAsync(update))
            {
                installerDownload.Status = TaskStatus.Failed;
                updateService.Unlock();
                throw new SelvaLinException(ErrorCode.UnavailableNetwork, "The installer download did not start.");
            }

            // On success the lock stays held until ExecInstaller, or a failed or cancelled
            // completion, gives it back.
            return update.Version;
        });

        public string CancelDownloadInstaller() => Run(() =>
        {
            // If UpdateService then raises DownloadFileCompleted with Cancelled set, the handler
            // in the constructor marks the task Canceled and gives the lock back.
            updateService.CancelDownload();
            return null;
        });

        /// <summary>
        /// Answers the tracked task itself, whose MaxProgress and Status the UpdateService handlers
        /// keep up to date. Before any DownloadInstaller, it answers InvalidParameter.
        /// </summary>
        public string GetDownloadInstallerProgress()
            => Run(() => installerDownload ?? throw new SelvaLinException(ErrorCode.InvalidParameter, "No installer download was started."));

        /// <summary>
        /// Runs the downloaded installer elevated once its signature checks out, then gives the
        /// update lock back.
        /// </summary>
        public string ExecInstaller() => Run(() =>
        {
            try
            {
                // FileNotFound answers FileNotExist; any other result except Success answers
                // Unknown, with the result's name as the message.
                var result = updateService.Install(InstallerArguments);
                if (result == UpdateResult.FileNotFound)
                {
                    throw new SelvaLinException(ErrorCode.FileNotExist, "The installer was not downloaded.");
                }

                if (result != UpdateResult.Success)
                {
                    throw new SelvaLinException(ErrorCode.Unknown, result.ToString());
                }

                return result.ToString();
            }
            finally
            {
                // Runs on every path, failures included, so a failed install does not leave the
                // update lock held.
                updateService.Unlock();
            }
        });

        #endregion

        #region Telemetry

        /// <summary>
        /// content is a JSON object of the event's properties.
        /// </summary>
        public string TraceEvent(string eventName, string content = null) => Run(() =>
        {
            // Blank content sends the event with no properties; content that is not a JSON object
            // answers InvalidParameter through Failure.
            telemetryLogger.LogEvent(eventName, string.IsNullOrWhiteSpace(content) ? null : Parse<Dictionary<string, string>>(content));
            return null;
        });

        /// <summary>
        /// severityLevel is Application Insights' SeverityLevel (0 Verbose to 4 Critical).
        /// </summary>
        public string TrackTrace(string message, string content = null, int? severityLevel = null) => Run(() =>
        {
            // Properties are parsed the same way as in TraceEvent.
            var properties = string.IsNullOrWhiteSpace(content) ? null : Parse<Dictionary<string, string>>(content);
            var client = telemetryLogger.GetTelemetryClient();
            if (severityLevel.HasValue)
            {
                // The int is cast straight to SeverityLevel; for example, 3 becomes Error.
                client.TrackTrace(message, (SeverityLevel)severityLevel.Value, properties);
            }
            else
            {
                client.TrackTrace(message, properties);
            }

            return null;
        });

        #endregion

        #region Private

        /// <summary>
        /// CallerMemberName fills name with the public method that called Run, for example
        /// "OpenFile", for the log line; callers never pass it.
        /// </summary>
        private string Run(Func<object> func, [CallerMemberName] string name = null)
        {
            try
            {
                // func's return value becomes Content, and a null result still counts as success.
                return new WebView2Response { Content = func() }.ToString();
            }
            catch (Exception ex)
            {
                // Every exception ends here, so nothing is thrown back through COM to the page.
                logger.LogError(ex, "Functions.{name} failed", name);
                return Failure(ex).ToString();
            }
        }

        private static WebView2Response Failure(Exception ex)
        {
            // Unwraps exceptions that only carry another one, such as those from Task.Wait,
            // Task.Result or reflection calls, so the mapping below sees the real cause. For
            // example, an AggregateException around an HttpRequestException maps to
            // UnavailableNetwork.
            while ((ex is AggregateException || ex is System.Reflection.TargetInvocationException) && ex.InnerException != null)
            {
                ex = ex.InnerException;
            }

            ErrorCode code;
            // Order matters: SelvaLinException keeps its own code, and the specific IO types are
            // tested before the general IOException test below.
            if (ex is SelvaLinException selvaLinException)
            {
                code = selvaLinException.Code;
            }
            else if (ex is JsonException || ex is ArgumentException || ex is FormatException)
            {
                // ArgumentException also covers ArgumentNullException and
                // ArgumentOutOfRangeException; JsonException covers the reader and serialization
                // errors Parse can throw.
                code = ErrorCode.InvalidParameter;
            }
            else if (ex is FileNotFoundException)
            {
                code = ErrorCode.FileNotExist;
            }
            else if (ex is DirectoryNotFoundException)
            {
                code = ErrorCode.DirectoryNotExist;
            }
            else if (ex is UnauthorizedAccessException)
            {
                code = ErrorCode.UnauthorizedAccess;
            }
            else if (ex is HttpRequestException || ex is WebException)
            {
                code = ErrorCode.UnavailableNetwork;
            }
            else if (ex is OperationCanceledException)
            {
                // TaskCanceledException is an OperationCanceledException, so cancelled waits map
                // here as well.
                code = ErrorCode.RequestCanceled;
            }
            else if (ex is IOException && ex.HResult == unchecked((int)0x80070070))
            {
                // Only an IOException with this HResult gets DiskFull; any other IOException falls
                // through to Unknown.
                code = ErrorCode.DiskFull;
            }
            else
            {
                code = ErrorCode.Unknown;
            }

            // The message is that of the innermost exception left after unwrapping.
            return new WebView2Response { Error = new Error { Code = code, Message = ex.Message } };
        }

        private static T Parse<T>(string json) where T : class
        {
            // Null, "" and the JSON literal null all deserialize to null and answer "Nothing was
            // given."; malformed JSON throws a JsonException, which Failure maps to
            // InvalidParameter.
            return JsonConvert.DeserializeObject<T>(json ?? string.Empty) ?? throw new SelvaLinException(ErrorCode.InvalidParameter, "Nothing was given.");
        }

        /// <summary>
        /// A file: URI as its path; anything else as given. The file must exist.
        /// </summary>
        private static string LocalPath(string localUri)
        {
            var path = Uri.TryCreate(localUri, UriKind.Absolute, out var uri) && uri.IsFile ? uri.LocalPath : localUri;
            // Checked here, so every caller fails with FileNotExist, carrying the original input,
            // before it uses the file.
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            {
                throw new SelvaLinException(ErrorCode.FileNotExist, localUri);
            }

            return path;
        }

        private IUserContextReader RequireLogin()
        {
            // Returns the reader so that callers can read a property right after the check, as
            // GetUserId does.
            return userContextReader.IsLogined ? userContextReader : throw new SelvaLinException(ErrorCode.UserNotLogined, "Not signed in.");
        }

        private TaskModel FindTask(string taskId, uint? mockStep)
        {
            // A blank id fails before the task management is asked.
            if (string.IsNullOrWhiteSpace(taskId))
            {
                throw new SelvaLinException(ErrorCode.InvalidParameter, "taskId is empty.");
            }

            // A null task means the id is unknown, and the call answers InvalidParameter.
            return (mockStep.HasValue ? taskManagement.GetTask(taskId, mockStep.Value) : taskManagement.GetTask(taskId))
                ?? throw new SelvaLinException(ErrorCode.InvalidParameter, "No task " + taskId);
        }

        /// <summary>
        /// The download worker: fetches the url, saves it in the folder under fileName (the url's
        /// file name when empty), numbered when taken, and answers DownloadResponseContent. An
        /// image download that is no image is deleted and fails. Cancelling (or the token source's
        /// timeout) while fetching ends the task Canceled with nothing saved. Returns the task id
        /// (taskId when given).
        /// </summary>
        private string StartDownload(string taskId, string url, Func<string> folder, string fileName, CancellationTokenSource tokenSource, bool isImage)
        {
            // Checked before anything else, so a url that does not pass fails the call itself and
            // no task is created.
            if (!Utils.IsNetworkFile(url))
            {
                throw new SelvaLinException(ErrorCode.InvalidParameter, "Not an http(s) url: " + url);
            }

            var name = string.IsNullOrWhiteSpace(fileName) ? Path.GetFileName(Uri.UnescapeDataString(new Uri(url).AbsolutePath)) : fileName;
            if (string.IsNullOrWhiteSpace(name))
            {
                throw new SelvaLinException(ErrorCode.InvalidParameter, "No file name in " + url);
            }

            // The token comes from the same source that is handed to the task management, so a
            // cancel there reaches this fetch.
            var token = tokenSource.Token;
            Func<Task<WebView2Response>> download = async () =>
            {
                try
                {
                    // Completes as cancelled when the token fires, which lets Task.WhenAny stop
                    // waiting on a fetch that takes no token.
                    var cancelled = new TaskCompletionSource<MemoryStream>();
                    // The outer await yields whichever task finished first, and the inner await
                    // yields its stream or throws TaskCanceledException when the token won.
                    // Disposing the registration afterwards keeps a later cancel away from this
                    // source.
                    using (token.Register(() => cancelled.TrySetCanceled(token)))
                    using (var stream = await await Task.WhenAny(apiService.GetStreamAsync(url), cancelled.Task).ConfigureAwait(false))
                    {
                        string path;
                        lock (saveLock)
                        {
                            // folder() runs only now, inside the lock, so the folder is made when
                            // the file is saved rather than when the task is created.
                            var directory = folder();
                            Directory.CreateDirectory(directory);
                            // The free name is picked and the file created under saveLock.
                            // CreateNew still refuses to overwrite if the name has been taken
                            // meanwhile.
                            path = Utils.GetNewFileNameIfFileExists(Path.Combine(directory, name));
                            using (var file = new FileStream(path, FileMode.CreateNew))
                            {
                                stream.CopyTo(file);
                            }
                        }

                        if (isImage)
                        {
                            try
                            {
                                // A throw from GetImageInfo is taken to mean the file is not an
                                // image; the file is removed and the error goes on to the catch
                                // below.
                                imgService.GetImageInfo(path);
                            }
                            catch
                            {
                                File.Delete(path);
                                throw;
                            }
                        }

                        return new WebView2Response { Content = new DownloadResponseContent { FilePath = path } };
                    }
                }
                catch (Exception ex) when (!(ex is OperationCanceledException))
                {
                    // Cancellations skip this catch and leave the delegate as exceptions; any
                    // other failure becomes a failure response as the task's result.
                    logger.LogError(ex, "Download of {url} failed", url);
                    return Failure(ex);
                }
            };

            // Answers the task id. A given taskId is passed on, so the page can poll with an id it
            // chose.
            return string.IsNullOrWhiteSpace(taskId) ? taskManagement.CreateTask(download, tokenSource) : taskManagement.CreateTask(taskId, download, tokenSource);
        }

        private object OpenExistingFile(string filePath, string fileId, string program)
        {
            // A blank or missing path answers FileNotExist with the path as the message.
            if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
            {
                throw new SelvaLinException(ErrorCode.FileNotExist, filePath);
            }

            logger.LogInformation("Open file {fileId}", fileId);
            // A null or empty program, including what OpenPDFFile passes for the default app,
            // opens the file through the process service.
            if (string.IsNullOrEmpty(program))
            {
                processService.OpenUri(filePath);
            }
            else
            {
                // Quoted so that a path with spaces reaches the program as one argument. The
                // Process that Start returns, possibly null, is released at once.
                Process.Start(program, "\"" + filePath + "\"")?.Dispose();
            }

            return null;
        }

        /// <summary>
        /// Runs on the UI thread the services were registered on: inline when called there (as
        /// pages call), else posted and waited for.
        /// </summary>
        private T OnUiThread<T>(Func<T> func)
        {
            var result = default(T);
            // result is set inside the delegate and read after the wait; GetResult rethrows the
            // delegate's exception so that Run reports it.
            synchronizationContextService.RunAsync(() => { result = func(); }).GetAwaiter().GetResult();
            return result;
        }

        /// <summary>
        /// Creates the window and starts loading its page; the membership window also gets the
        /// login channel and M365 flag, as the ribbon gives it.
        /// </summary>
        private ISelvaLinForm ShowForm(int formType, Dictionary<string, string> query)
        {
            if (formType == (int)CommonSelvaLinFormType.Member)
            {
                if (userContextReader.Channel != null)
                {
                    // Sends the Channel's numeric value; for example, an enum member of value 2
                    // gives loginMethod=2.
                    query["loginMethod"] = ((int)userContextReader.Channel).ToString();
                }

                if (m365ActivityService.IsM365Member())
                {
                    query["isM365"] = "1";
                }
            }

            // A factory that knows no window of this type returns null, which is answered as
            // InvalidParameter.
            var form = formFactory.CreateForm(formType, applicationService.ApplicationHWnd)
                ?? throw new SelvaLinException(ErrorCode.InvalidParameter, "No window of type " + formType);
            // Show's task is not awaited: the caller gets its answer while the page is still
            // loading, and a failure there does not reach Run.
            _ = form.Show(query);
            return form;
        }

        private ISelvaLinForm OpenedForm(int formType, int? hwnd)
        {
            // With hwnd null, the form factory picks which window of the type to return.
            var form = formFactory.GetForm(formType, hwnd);
            // A window that the factory returns already disposed counts as not open.
            if (form == null || form.IsDisposed)
            {
                throw new SelvaLinException(ErrorCode.InvalidParameter, "No open window of type " + formType);
            }

            return form;
        }

        /// <summary>
        /// The AutoUpdateOptions the app-config service holds for this client, as the background
        /// service asks for them, when they offer a version newer than the installed one.
        /// </summary>
        private UpdateResponse GetAvailableUpdate()
        {
            // The same key is used in the request and to look up the answer.
            var key = AppConfigApplicationName + ":" + nameof(AutoUpdateOptions);
            var request = new AppConfigRequest { RequestKeys = new List<string> { key }, Encrypt = true, EncryptVersion = "v3" };
            // Runs on the thread pool, so blocking here cannot deadlock on the UI thread's
            // synchronization context when a page calls in on that thread.
            var answer = Task.Run(() => appConfigHttpClient.GetAllAsync(request)).GetAwaiter().GetResult();
            // A missing or empty entry answers UnavailableNetwork rather than no update.
            if (!answer.TryGetValue(key, out var cipher) || string.IsNullOrEmpty(cipher))
            {
                throw new SelvaLinException(ErrorCode.UnavailableNetwork, "The app-config service gave no update options.");
            }

            // The entry comes back encrypted, as the request asked. A null decryption becomes "",
            // which deserializes to null and so means no update.
            var options = JsonConvert.DeserializeObject<AutoUpdateOptions>(AesHelper.DecryptData(cipher, AesKey.GetKey) ?? string.Empty);
            // Versions compare part by part, so an offered 1.2.10 beats an installed 1.2.9. An
            // equal, older or unparseable version means no update.
            if (options == null
                || string.IsNullOrWhiteSpace(options.DownloadLink)
                || !Version.TryParse(options.Version, out var offered)
                || !Version.TryParse(appInfo.AppVersion, out var installed)
                || offered <= installed)
            {
                return null;
            }

            return new UpdateResponse { Version = options.Version, DownloadLink = options.DownloadLink };
        }

        #endregion
    }
}
