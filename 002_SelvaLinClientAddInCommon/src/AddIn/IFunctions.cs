/*
 * Declares the add-in's flat command set: device, session and user queries, download tasks and
 * queries on them by string task id, form and window control, file, folder and image actions,
 * installer download and launch, user preference switches, M365 prompt syncing, and image and font
 * helpers. Every method returns a string, and structured inputs arrive as strings in parameters
 * named with a Json suffix. Forms are named by an int in the general form methods and by
 * CommonSelvaLinFormType in the M365 ones.
 */
namespace SelvaLin.Client.AddIn.Common.AddIn
{
    public interface IFunctions
    {
        string GetDeviceId();

        string GetReleaseChannel();

        string UpdateUserLoginStatus(string loginStatus);

        /// <summary>
        /// id and fileName are optional and default to empty strings.
        /// </summary>
        string CreateDownloadFileTask(string url, string id = "", string fileName = "");

        /// <summary>
        /// Here fileName is required and comes before the optional id, the reverse of
        /// CreateDownloadFileTask.
        /// </summary>
        string CreateDownloadFileToDownloadsTask(string url, string fileName, string id = "");

        string CreateDownloadImageTask(string url, string id = "");

        string CreateDownloadChartFileTask(string url, string id = "");

        string GetDesktopDirectory();

        string GetSessionId();

        /// <summary>
        /// GetTask, GetTaskWithMockStep and CancelTask all address a task by the same string id.
        /// </summary>
        string GetTask(string taskId);

        /// <summary>
        /// mockStep is a uint, so a negative step cannot be passed.
        /// </summary>
        string GetTaskWithMockStep(string taskId, uint mockStep);

        string CancelTask(string taskId);

        string IsUserLogined();

        string GetUserId();

        string OpenDirectoryPicker(string currentPath);

        string GetImageInfo(string filePath);

        string TraceEvent(string eventName, string content = null);

        /// <summary>
        /// 发送自定义 message 到 aippoint,或 aipp 做问题诊断。
        /// </summary>
        /// <param name="message"></param>
        /// <param name="content"></param>
        /// <returns></returns>
        string TrackTrace(string message, string content = null, int? severityLevel = null);

        string GetUserContext();

        /// <summary>
        /// Only CloseForm takes a window handle; it is optional and null by default.
        /// </summary>
        string CloseForm(int formType, int? hwnd = null);

        string HideForm(int formType);

        string MinimizeForm(int formType);

        /// <summary>
        /// query defaults to empty; formType is a plain int here, unlike the enum used by
        /// M365NoPromptAnyMore and SyncM365FormTimeAndCount.
        /// </summary>
        string OpenForm(int formType, string query = "");

        string OpenURI(string uri);

        string OpenFile(string filePath, string fileId = "");

        string OpenImageFile(string filePath);

        /// <summary>
        /// 使用默认应用程序打开PDF文件
        /// </summary>
        /// <param name="filePath">待打开的文件路径</param>
        /// <param name="fileId">唯一标识符</param>
        /// <param name="openByDefaultApp">默认为true</param>
        /// <returns></returns>
        string OpenPDFFile(string filePath, string fileId = "", bool openByDefaultApp = true);

        string UpgradeMembership();

        string GetCurrentInstalledVersion();

        string GetAvailableInstallerVersion();

        string DownloadInstaller();

        string CancelDownloadInstaller();

        string GetDownloadInstallerProgress();

        string ExecInstaller();

        string OpenDirectory(string directoryPath);

        string CreateDirectory(string directoryPath);

        /// <summary>
        /// The whole request travels in the single file string; timeout defaults to 120000.
        /// </summary>
        string CreateDownloadFileWithSpecificPathTask(string file, int timeout = 120000);

        string SetUserUploadPDFDataStatus(bool status);

        string SetUserUploadDataStatus(bool status);

        string SetUserReceiveNotificationStatus(bool status);

        string SetFormTopMostStatus(bool status);

        /// <summary>
        /// Called with no argument it passes true.
        /// </summary>
        string SetFontPermissionIsClosed(bool isClosed = true);

        string GetFontPermissionIsClosed();

        string M365NoPromptAnyMore(Models.Enums.CommonSelvaLinFormType formType);

        /// <summary>
        /// 同步M365提示页状态, 内容变更时比如图片资源、文字
        /// </summary>
        /// <param name="formType"></param>
        /// <returns></returns>
        string SyncM365FormTimeAndCount(Models.Enums.CommonSelvaLinFormType formType);

        string SyncM365UserSKUState(string m365UserSKUStateJson);

        string GetExperiment();

        /// <summary>
        /// 保存已被预览的文件信息，并自动存储到E5缓存中
        /// </summary>
        /// <param name="originPDFFilePath">原始PDF文件路径</param>
        /// <param name="convertedFilePath">转成可编辑对象的文件路径</param>
        /// <param name="eventLogJson">事件埋点信息</param>
        /// <returns></returns>
        string SavePreviewedFileInfo(string originPDFFilePath, string convertedFilePath, string eventLogJson);

        /// <summary>
        /// 跳转到转文件页
        /// </summary>
        /// <param name="originPDFFilePath">原始PDF文件路径</param>
        /// <param name="eventLogJson">事件埋点信息</param>
        /// <returns></returns>
        string OpenPDFConvertForm(string originPDFFilePath, string eventLogJson);

        string GetCurrentFileInfo();

        string SendFEEventBusMessage(string data);

        string IfShowFPS(string contentCategory);

        string UpdateFPSDate();

        string TryToShowM365Form();

        string SaveFileWithDupNameCheck(string localUri, string targetFilePath);

        string SaveFilesWithDupFolderCheck(string savingFilesDetailJson);

        string SaveBase64ToHostFolder(string base64, string subFolderName = "");

        string ConvertImagesFormat(string imageLocalUrlsJson, Models.ExportImage.ExportImageFormat exportImageFormat);

        /// <summary>
        /// Unlike ConvertImagesFormat, the format may be omitted and then is PNG.
        /// </summary>
        string CreateCompositeImage(string imageLocalUrlsJson, Models.ExportImage.ExportImageFormat exportImageFormat = Models.ExportImage.ExportImageFormat.PNG);

        /// <summary>
        /// systemFontInfosJson is optional here and in LoadFonts, defaulting to an empty string.
        /// </summary>
        string GetNonExistentFontIds(string fontIdsJson, string systemFontInfosJson = "");

        string LoadFonts(string fontIDsJson, string fontFilePathsJson, string systemFontInfosJson = "");

        string FocusTaskPane();
    }
}
