/*
 * Backs an Office ribbon through COM callbacks. Office passes the IRibbonUI to Ribbon_Load, then
 * calls the get/Set methods for labels, images and visibility, and calls the *_Click handlers when
 * controls are used. Login state comes in through userService events, and each change re-renders
 * the login group by invalidating the affected control ids. Office then asks again for
 * GetUserName, GetUserAvatar and the visibility callbacks, which read userManagementLabel,
 * userManagementImage and the user context. The theme-specific icon set in the icon field is
 * chosen at load and rebuilt when system colours change. Most click handlers log a telemetry event
 * and open a form through OpenForm, and Dispose detaches the handlers attached during loading.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Office.Core;
using Microsoft.Win32;
using SelvaLin.Client.AddIn.Common.Exceptions;
using SelvaLin.Client.AddIn.Common.Form;
using SelvaLin.Client.AddIn.Common.Models;
using SelvaLin.Client.AddIn.Common.Models.Enums;
using SelvaLin.Client.AddIn.Common.Properties;
using SelvaLin.Client.AddIn.Common.Services;
using SelvaLin.Client.Common.Models;
using SelvaLin.Client.Common.Models.Enums;
using SelvaLin.Client.Common.Services;
using SelvaLin.Client.Common.Utils;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using ClientType = SelvaLin.Client.Common.Models.Enums.ClientType;
using Icon = SelvaLin.Client.AddIn.Common.Models.Icon;

namespace SelvaLin.Client.AddIn.Common.AddIn
{
    /// <summary>
    /// COM-visible because Office finds and calls the ribbon callbacks (Ribbon_Load, GetIcon, the
    /// Set*Visible methods and the *_Click handlers) on this object through COM, by the method
    /// names given in the ribbon markup.
    /// </summary>
    [System.Runtime.InteropServices.ComVisible(true)]
    public class BaseRibbonXML : IRibbonXML, IDisposable
    {
        private readonly ILogger logger;

        private readonly ITelemetryLogger telemetryLogger;

        private readonly UserService userService;

        private readonly IPluginInfoService pluginInfoService;

        private readonly IUserContextReader userContextReader;

        private readonly IApplicationService applicationService;

        private readonly IApiService apiService;

        private readonly IAppInfo appInfo;

        private readonly IM365ActivityService m365ActivityService;

        private readonly SynchronizationContextService synchronizationContextService;

        private readonly IProcessService processService;

        private readonly IOfficeInactiveRuleService officeInactiveRuleService;

        private readonly IBaseTaskPaneFactory baseTaskPaneFactory;

        private readonly IFormFactory formFactory;

        /// <summary>
        /// Holds null until Office calls Ribbon_Load. Every use goes through the null-conditional
        /// operator, so invalidation and tab activation requested before loading do nothing instead
        /// of throwing.
        /// </summary>
        protected IRibbonUI Ribbon { get; private set; }

        /// <summary>
        /// Theme-specific icon set that GetIcon reads from. It is assigned in Ribbon_Load and
        /// replaced in SystemEvents_UserPreferenceChanged when the system colour preference
        /// changes.
        /// </summary>
        protected Icon icon;

        /// <summary>
        /// Avatar image that GetUserAvatar hands to Office. RenderLoginGroup owns it: it disposes
        /// the previous image once a replacement has been assigned, so at most one avatar file
        /// stays held open.
        /// </summary>
        private Image userManagementImage;

        /// <summary>
        /// Text that GetUserName returns. It is set only when the user is logged in, as the
        /// nickname followed by a newline, and is left unchanged on logout while
        /// SetUserManagementVisible hides the control.
        /// </summary>
        private string userManagementLabel = string.Empty;

        /// <summary>
        /// Only checks for null and stores the dependencies, throwing ArgumentNullException on the
        /// first one that is null. No event subscription or ribbon work happens here; that waits
        /// for Ribbon_Load.
        /// </summary>
        public BaseRibbonXML(ILogger<BaseRibbonXML> logger, ITelemetryLogger telemetryLogger, IApplicationService applicationService, UserService userService, IUserContextReader userContextReader, IPluginInfoService pluginInfoService, IApiService apiService, IM365ActivityService m365ActivityService, IAppInfo appInfo, SynchronizationContextService synchronizationContextService, IProcessService processService, IOfficeInactiveRuleService officeInactiveRuleService, IBaseTaskPaneFactory baseTaskPaneFactory, IFormFactory formFactory)
        {
            this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
            this.telemetryLogger = telemetryLogger ?? throw new ArgumentNullException(nameof(telemetryLogger));
            this.applicationService = applicationService ?? throw new ArgumentNullException(nameof(applicationService));
            this.userService = userService ?? throw new ArgumentNullException(nameof(userService));
            this.userContextReader = userContextReader ?? throw new ArgumentNullException(nameof(userContextReader));
            this.pluginInfoService = pluginInfoService ?? throw new ArgumentNullException(nameof(pluginInfoService));
            this.apiService = apiService ?? throw new ArgumentNullException(nameof(apiService));
            this.m365ActivityService = m365ActivityService ?? throw new ArgumentNullException(nameof(m365ActivityService));
            this.synchronizationContextService = synchronizationContextService ?? throw new ArgumentNullException(nameof(synchronizationContextService));
            this.appInfo = appInfo ?? throw new ArgumentNullException(nameof(appInfo));
            this.processService = processService ?? throw new ArgumentNullException(nameof(processService));
            this.officeInactiveRuleService = officeInactiveRuleService ?? throw new ArgumentNullException(nameof(officeInactiveRuleService));
            this.baseTaskPaneFactory = baseTaskPaneFactory ?? throw new ArgumentNullException(nameof(baseTaskPaneFactory));
            this.formFactory = formFactory ?? throw new ArgumentNullException(nameof(formFactory));
        }

        /// <summary>
        /// Brings the add-in's custom tab to the front by its ribbon id. This does nothing if
        /// Office has not yet loaded the ribbon.
        /// </summary>
        public void FocusOnTab()
        {
            Ribbon?.ActivateTab("selvaLinTab");
        }

        /// <summary>
        /// Detaches the three handlers attached in Ribbon_Load. SystemEvents is static, so a
        /// handler left attached would keep this object reachable for the life of the process. A
        /// failure here is logged and not rethrown.
        /// </summary>
        public void Dispose()
        {
            try
            {
                SystemEvents.UserPreferenceChanged -= SystemEvents_UserPreferenceChanged;
                userService.StatusChanged -= UserContextReader_StatusChanged;
                userService.AfterLoadUserContextFile -= AfterLoadUserContextFile;
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Dispose in BaseRibbonXML Failed");
            }
        }

        #region Events

        /// <summary>
        /// Office calls this onLoad callback with the ribbon interface. It runs in two independent
        /// try blocks, so a failure while rendering the login group still lets the icon set, theme
        /// tracking and background user refresh start.
        /// </summary>
        public void Ribbon_Load(IRibbonUI ribbonUI)
        {
            // Assigned first because RenderLoginGroup and every later invalidation reach the
            // ribbon only through this property.
            Ribbon = ribbonUI;
            Stopwatch sw = Stopwatch.StartNew();
            try
            {
                // Subscribed before the first render, so a status change raised from this point on
                // triggers another render.
                userService.StatusChanged += UserContextReader_StatusChanged;
                RenderLoginGroup();
            }
            catch (Exception ex)
            {
                logger.LogError("Ribbon_Load Failed, ex:{ex}", ex);
                logger.LogError(ex, "Ribbon_Load Failed");
            }
            finally
            {
                // The logged time covers only the subscription and first render, not the icon and
                // background work that follow.
                logger.LogInformation("Ribbon_Load. Perf: {Perf}", sw.ElapsedMilliseconds);
            }

            // If UpdateIcon throws here, the later steps in this block are skipped, including the
            // colour-change subscription and the background tasks, and only a warning is logged.
            try
            {
                // GetIcon reads this field, so it must be set before Office asks for any control
                // image.
                icon = UpdateIcon();
                logger.LogInformation("Successfully get Office Theme, which is " + icon.Theme);

                // Attached only after the first icon set exists, because the handler replaces and
                // invalidates it. Dispose removes it again.
                SystemEvents.UserPreferenceChanged += SystemEvents_UserPreferenceChanged;

                // Runs on the thread pool and nothing waits for it, so its outcome and any
                // exception it raises are not observed here.
                _ = Task.Run(() => officeInactiveRuleService.WriteHeartbeatFile());

                _ = Task.Run(async () =>
                {
                    // With no access token yet, the refresh is postponed: AfterLoadUserContextFile
                    // runs the same refresh and re-render once userService reports that the
                    // context file has loaded.
                    if (string.IsNullOrWhiteSpace(userContextReader.AccessToken))
                    {
                        userService.AfterLoadUserContextFile += AfterLoadUserContextFile;
                        return;
                    }

                    // ConfigureAwait(false) means the code after it is not bound to the original
                    // context. The re-render is therefore handed to synchronizationContextService
                    // instead of touching the ribbon from this thread.
                    await userService.RefreshUserInfo().ConfigureAwait(false);
                    synchronizationContextService.RunAsync(() =>
                    {
                        RenderLoginGroup();
                    });
                });
            }
            catch (Exception ex)
            {
                logger.LogWarning("Ribbon_Load Failed, ex:{ex}", ex);
                logger.LogWarning(ex, "Ribbon_Load Failed");
            }
        }

        /// <summary>
        /// Handles system preference changes raised by SystemEvents. Only colour changes are acted
        /// on, and failures are logged so they never leave the handler.
        /// </summary>
        private void SystemEvents_UserPreferenceChanged(object sender, UserPreferenceChangedEventArgs e)
        {
            try
            {
                // Other categories, such as desktop or locale changes, do not affect the icon
                // theme and are ignored.
                if (e.Category == UserPreferenceCategory.Color)
                {
                    logger.LogInformation($"Start to update ribbon icon.");
                    icon = UpdateIcon();
                    logger.LogInformation("Successfully get new Office Theme, which is " + icon.Theme);
                    // Invalidate marks every control of this ribbon as stale, so Office calls
                    // GetIcon again and picks up the newly built icon set.
                    Ribbon?.Invalidate();
                }
            }
            catch (Exception ex)
            {
                logger.LogError("SystemEvents_UserPreferenceChanged Failed, ex:{ex}", ex);
                logger.LogError(ex, "SystemEvents_UserPreferenceChanged Failed");
            }
        }

        /// <summary>
        /// Builds an icon set for the current Office theme. The value Utils.GetOfficeTheme returns
        /// for the host's application version is cast directly to Icon.Themes, so the two must use
        /// matching numeric values.
        /// </summary>
        private Icon UpdateIcon()
        {
            return new Icon((Icon.Themes)Utils.GetOfficeTheme(applicationService.ApplicationVersion));
        }

        /// <summary>
        /// Raised by userService with the name of the context property that changed. Each change
        /// re-renders the login group. A change to the login flag also tells the open forms and
        /// task panes, and all of this work goes through synchronizationContextService.RunAsync
        /// instead of running on the raising thread.
        /// </summary>
        private void UserContextReader_StatusChanged(string key)
        {
            synchronizationContextService.RunAsync(() =>
            {
                RenderLoginGroup();

                // The key is compared with the property name from nameof, so other changed
                // properties, for example profile fields, only re-render the ribbon and send no
                // message.
                if (key == nameof(OPUserContext.IsLogined))
                {
                    SelvaLin.Client.AddIn.Common.Models.Enums.LoginStatus status = userContextReader.IsLogined ? SelvaLin.Client.AddIn.Common.Models.Enums.LoginStatus.Login : SelvaLin.Client.AddIn.Common.Models.Enums.LoginStatus.Logout;
                    // Only the content pane, member and personal center forms receive the new
                    // login status, as a LoginStatus value mapped from IsLogined.
                    formFactory.PostMessage(new List<int> { (int)CommonSelvaLinFormType.ContentPane, (int)CommonSelvaLinFormType.Member, (int)CommonSelvaLinFormType.PersonalCenter }, MessageType.LoginStatusChange, status);
                    // Task panes get the same status through a separate broadcast, because they
                    // are managed by baseTaskPaneFactory and not by formFactory.
                    baseTaskPaneFactory.BroadcastMessage(MessageType.LoginStatusChange, status);
                }
            });
        }

        /// <summary>
        /// Attached in Ribbon_Load only when no access token was present at load. It refreshes user
        /// info in the background and then re-renders the login group through
        /// synchronizationContextService, the same sequence used at load when a token exists.
        /// </summary>
        private void AfterLoadUserContextFile(object sender, EventArgs e)
        {
            _ = Task.Run(async () =>
            {
                await userService.RefreshUserInfo().ConfigureAwait(false);
                synchronizationContextService.RunAsync(() =>
                {
                    RenderLoginGroup();
                });
            });
        }
        #endregion

        #region UI
        /// <summary>
        /// Invalidates the login and membership controls, then rebuilds the label and avatar for a
        /// logged-in user. Any exception is logged and swallowed, because this runs from ribbon
        /// load and event handlers where an escaping exception would interrupt the caller.
        /// </summary>
        public void RenderLoginGroup()
        {
            try
            {
                // These calls only mark controls as stale. Office reads the new values later
                // through the get/Set callbacks, which use the fields assigned below.
                UpdateLoginControl();
                UpdateVipControl();

                // When logged out, the label and image are left as they are. The user-management
                // control is hidden by SetUserManagementVisible, and the login button is shown.
                if (userContextReader.IsLogined)
                {
                    // The nickname is followed by a newline; GetMembershipButtonLabel ends its
                    // labels the same way.
                    userManagementLabel = userContextReader.Nickname + "\n";
                    // The image shown so far is released once replaced, and with it the avatar
                    // file it holds open.
                    var previousImage = userManagementImage;
                    try
                    {
                        if (!String.IsNullOrWhiteSpace(userContextReader.Avatar))
                        {
                            // Image.FromFile keeps the file open until the image is disposed,
                            // which is why the previous image is disposed further down once it has
                            // been replaced.
                            userManagementImage = Image.FromFile(userContextReader.Avatar);
                        }
                        else
                        {
                            // With no avatar path, the bundled default image from the resources is
                            // used.
                            userManagementImage = Resources.ResourceManager.GetObject("_400_400") as Image;
                        }
                    }
                    catch (Exception ex)
                    {
                        logger.LogWarning($"Fail to get avatar, ex: {ex}");
                        logger.LogWarning(ex, "Fail to get avatar");

                        // GDI+ reports a file it cannot decode as an image with
                        // OutOfMemoryException. In that case the avatar file is deleted on a
                        // best-effort basis, and any failure of the delete is ignored.
                        if (ex is OutOfMemoryException)
                        {
                            try
                            {
                                System.IO.File.Delete(userContextReader.Avatar);
                            }
                            catch
                            {
                                // ignored
                            }
                        }

                        // Every failure to load the avatar ends with the bundled default image, so
                        // GetUserAvatar still has an image to return.
                        userManagementImage = Resources.ResourceManager.GetObject("_400_400") as Image;
                    }

                    // Disposed only after the new image is in the field, so the field never holds
                    // a disposed image. On the first logged-in render previousImage is null and
                    // nothing is disposed.
                    previousImage?.Dispose();
                }
            }
            catch (Exception ex)
            {
                // Logged twice, once with the exception formatted into the message and once as the
                // exception argument of the logger.
                logger.LogError($"Fail to render ribbon, ex: {ex}");
                logger.LogError(ex, "Fail to render ribbon");
            }
        }

        /// <summary>
        /// The tab with id "PDFTab" gets its own fixed label; every other tab that uses this
        /// callback gets the product label.
        /// </summary>
        public string GetTabLabel(IRibbonControl control)
        {
            if (control.Id == "PDFTab")
                return "PDF工具箱";
            else
                return "SelvaLin";
        }

        #region tab-登录/我的
        /// <summary>
        /// Returns the cached label built by RenderLoginGroup and never reads the user context
        /// directly.
        /// </summary>
        public string GetUserName(IRibbonControl control)
        {
            return userManagementLabel;
        }

        /// <summary>
        /// Returns the cached image and keeps ownership of it. It can be null until
        /// RenderLoginGroup has run for a logged-in user.
        /// </summary>
        public Image GetUserAvatar(IRibbonControl control)
        {
            return userManagementImage;
        }
        
        /// <summary>
        /// SetButtonLoginVisible and SetUserManagementVisible return opposite values, so exactly
        /// one of the login button and the user-management control is visible at any time.
        /// </summary>
        public bool SetButtonLoginVisible(IRibbonControl control)
        {
            return !userContextReader.IsLogined;
        }

        public bool SetUserManagementVisible(IRibbonControl control)
        {
            return userContextReader.IsLogined;
        }

        /// <summary>
        /// An enabled activity with a visible button always shows the button. Otherwise a logged-in
        /// VIP sees it only on a trial SKU. For example, with the activity disabled, a logged-in
        /// VIP on a non-trial SKU gets false, while a logged-out user or a logged-in non-VIP gets
        /// true.
        /// </summary>
        public bool SetButtonMembershipVisible(IRibbonControl control)
        {
            if (userService.ActivityManifest.Enable && userService.ActivityManifest.ButtonVisible)
                return true;

            if (userContextReader.IsLogined && userContextReader.IsVip)
                return userContextReader.VipSkuType == SkuType.Trial;

            return true;
        }
        #endregion

        #region 图标
        /// <summary>
        /// Maps a ribbon control id to an image from the current theme's icon set; ids that are not
        /// listed get null, which leaves the control without an image. It is virtual so a derived
        /// ribbon can handle further ids. The icon field must be assigned by Ribbon_Load before
        /// Office first calls this method.
        /// </summary>
        public virtual Bitmap GetIcon(IRibbonControl control)
        {
            switch (control.Id)
            {
                // 组-大
                case "groupHome":
                case "groupData":
                case "groupInsert":
                case "groupInsertBox":
                case "groupTemplateHome":
                case "groupBeautifyHome":
                case "groupPictureFormat":
                case "groupPageLayoutExcel":
                case "groupChartToolsDesignNew":
                case "groupTableToolsDesignExcel":
                case "groupTableToolsDesignNew":
                case "groupExcelToolsHome":
                    // All large group ids share one generic group icon.
                    return icon.GetIcon("icon_group");

                // excel 组
                case "groupExcelTools":
                case "buttonExcelDataFilter":
                case "buttonExcelDataFilterHome":
                case "buttonExcelDataFilterData":
                    return icon.GetIcon("icon_excelDataFilter");
                case "buttonExcelLookup":
                    return icon.GetIcon("icon_excelLookup");
                case "buttonExcelLookupHome":
                case "buttonExcelLookupData":
                    return icon.GetIcon("icon_excelLookup_small");
                case "buttonExcelTextExtract":
                case "menuExcelTextExtract":
                case "menuExcelTextExtractHome":
                case "menuExcelTextExtractData":
                case "buttonExcelTextExtractHome":
                case "buttonExcelTextExtractData":
                    return icon.GetIcon("icon_excelTextExtract");
                case "buttonExcelTextFilter":
                case "buttonExcelTextFilterHome":
                case "buttonExcelTextFilterData":
                    return icon.GetIcon("icon_excelTextFilter");

                case "groupOptimize":
                case "groupDesign":
                    return icon.GetIcon("icon_beautify");
                case "buttonLogin":
                    return icon.GetIcon("icon_login");
                case "buttonCreate":
                case "buttonCreateHome":
                    return icon.GetIcon("icon_create");
                case "buttonCreateFile":
                    {
                        // Chooses between two icons depending on whether the PowerPoint plug-in
                        // info records that creating from a template has been used. The flag is
                        // read on every call, so it changes after the next invalidation.
                        var isCreated = pluginInfoService.GetInfo().PowerPNTPluginInfo.IsCreateFromTemplateUsed;
                        return icon.GetIcon(isCreated ? "icon_create_file" : "icon_create_file_first");
                    }
                case "buttonThemeLibrary":
                case "buttonThemeLibraryHome":
                    return icon.GetIcon("icon_themelibrary");
                case "buttonOnePage":
                case "groupTemplate":
                case "gallerySlideInsert":
                case "buttonOnePageHome":
                    return icon.GetIcon("icon_template");
                case "groupResource":
                case "galleryResourceInsert":
                case "buttonChart":
                    return icon.GetIcon("icon_chart");
                case "buttonDiagram":
                    return icon.GetIcon("icon_diagram");
                case "buttonDiagramInsert":
                    return icon.GetIcon("icon_diagram_insert");
                case "buttonPicture":
                case "buttonPictureWordInsert":
                    return icon.GetIcon("icon_picture");
                case "buttonPictureInsert":
                    return icon.GetIcon("icon_picture_insert");
                case "buttonIcon":
                    return icon.GetIcon("icon_icon");
                case "buttonIconInsert":
                    return icon.GetIcon("icon_icon_insert");
                case "buttonShape":
                    return icon.GetIcon("icon_shape");
                case "buttonShapeInsert":
                    return icon.GetIcon("icon_shape_insert");
                case "buttonVector":
                    return icon.GetIcon("icon_illustration");
                case "buttonVectorInsert":
                    return icon.GetIcon("icon_illustration_insert");
                case "galleryFontHome":
                case "galleryFont":
                    return icon.GetIcon("icon_ribbonfont_large");
                case "buttonFont":
                case "buttonFontHome":
                    return icon.GetIcon("icon_ribbonfont_normal");
                case "buttonUnifyTheme":
                case "buttonUnifyThemeDesign":
                    return icon.GetIcon("icon_theme");
                case "buttonUnifyColor":
                case "buttonUnifyColorDesign":
                    return icon.GetIcon("icon_color");
                case "buttonUnifyFont":
                case "buttonUnifyFontDesign":
                    return icon.GetIcon("icon_font");
                case "buttonImageEnhance":
                case "buttonImageEnhancePictureFormat":
                case "buttonContextMenuEnhancement":
                    return icon.GetIcon("icon_imagesharpness");
                case "buttonImageInpaint":
                case "buttonImageInpaintPictureFormat":
                case "buttonContextMenuInpainting":
                    return icon.GetIcon("icon_inpaint");
                case "groupAILab":
                case "buttonTopic2PPT":
                    return icon.GetIcon("icon_generator");
                case "groupExport":
                case "buttonExportPDF":
                case "buttonExportPDFFromPDFTab":
                    // The key has the host's application name appended, so each Office application
                    // has its own export icon under the same control id.
                    return icon.GetIcon("icon_exportPDF_" + appInfo.AppName);
                case "buttonExportImage":
                case "buttonExportImageFromPDFTab":
                    return icon.GetIcon("icon_exportImage_" + appInfo.AppName);
                case "buttonRecognition":
                case "buttonRecognitionPictureFormat":
                case "buttonContextMenuRecognition":
                case "groupImageToolBox":
                    return icon.GetIcon("icon_recognition");
                case "buttonContextMenuReplacePicture":
                    return icon.GetIcon("icon_selvalin_picture");
                case "buttonMembership":
                    {
                        // While the activity manifest is disabled, the standard membership icon is
                        // used. When it is enabled, the icon name comes from the manifest and must
                        // exist in the icon set.
                        if (!userService.ActivityManifest.Enable)
                        {
                            return icon.GetIcon("icon_membership");
                        }

                        return icon.GetIcon(userService.ActivityManifest.IconName);
                    }
                case "galleryMore":
                    return icon.GetIcon("icon_more");
                case "buttonShowNavigationBar":
                    return icon.GetIcon("icon_navigationbar");
                case "buttonSettings":
                    return icon.GetIcon("icon_settings");
                case "buttonCustomerService":
                    return icon.GetIcon("icon_customerservice");
                case "buttonUserFeedback":
                    return icon.GetIcon("icon_feedback");
                case "buttonCommonQuestions":
                    return icon.GetIcon("icon_commonquestion");
                case "buttonPerson":
                    return icon.GetIcon("icon_personalcenter");
                case "buttonOrder":
                    return icon.GetIcon("icon_order");
                case "buttonCoupon":
                    return icon.GetIcon("icon_coupon");
                case "buttonRenewal":
                    return icon.GetIcon("icon_renewal");
                case "buttonNotification":
                    return icon.GetIcon("icon_notification");
                case "buttonLogout":
                    return icon.GetIcon("icon_logoff");
                case "buttonNewFromTemplateContextMenuSlideGap":
                case "buttonNewFromTemplateContextMenuThumbnail":
                    return icon.GetIcon("icon_newfromtemplate");
                case "groupConvertPDF":
                case "groupConvertPDFFromPDFTab":
                    // For the PDF conversion group, the icon shows the conversion into the host's
                    // own format. A client type that is not listed falls back to the PowerPoint
                    // icon.
                    switch (appInfo.ClientType)
                    {
                        case ClientType.PowerPoint:
                            return icon.GetIcon("icon_pdf2ppt");
                        case ClientType.Word:
                            return icon.GetIcon("icon_pdf2word");
                        case ClientType.Excel:
                            return icon.GetIcon("icon_pdf2excel");
                        default:
                            return icon.GetIcon("icon_pdf2ppt");
                    }
                case "buttonPDF2PPT":
                case "buttonPDF2PPTFromPDFTab":
                    return icon.GetIcon("icon_pdf2ppt");
                case "buttonPDF2Word":
                case "buttonPDF2WordFromPDFTab":
                    return icon.GetIcon("icon_pdf2word");
                case "buttonPDF2Excel":
                case "buttonPDF2ExcelFromPDFTab":
                    return icon.GetIcon("icon_pdf2excel");
                case "buttonPDFSplit":
                case "buttonPDFSplitFromPDFTab":
                    return icon.GetIcon("icon_pdf_split_" + appInfo.AppName);
                case "buttonPDFCombine":
                case "buttonPDFCombineFromPDFTab":
                    return icon.GetIcon("icon_pdf_combine_" + appInfo.AppName);
                case "buttonWordTemplate":
                case "buttonDocumentInsert":
                case "buttonDocumentInsertFromHomeTab":
                    return icon.GetIcon("icon_wordDocument");
                case "buttonDocumentInsertFromFileTab":
                    return icon.GetIcon("icon_createFormWordTemplate");
                case "buttonLibrary":
                case "buttonLibraryFromHomeTab":
                    return icon.GetIcon("icon_library");
                case "buttonLibraryFromFileTab":
                    return icon.GetIcon("icon_libraryFromFileTab");
                case "buttonFavourite":
                    return icon.GetIcon("icon_favourite");
                case "buttonLayout":
                case "buttonLayoutFromHomeTab":
                case "buttonLayoutFromDesignTab":
                case "groupLayoutToolbox":
                case "groupLayoutToolboxFromHomeTab":
                case "groupLayoutToolboxFromDesignTab":
                    return icon.GetIcon("icon_layout");
                case "buttonLayoutFullDoc":
                case "buttonLayoutFullDocFromHomeTab":
                case "buttonLayoutFullDocFromDesignTab":
                    return icon.GetIcon("icon_layoutFullDoc");
                case "buttonBatchDeletion":
                    return icon.GetIcon("icon_deleteTools");
                case "buttonClearFormatting":
                    return icon.GetIcon("icon_clearFormatting");
                case "buttonRemoveBlankChar":
                    return icon.GetIcon("icon_removeBlankChar");
                case "buttonRemoveIndent":
                    return icon.GetIcon("icon_removeIndent");
                case "buttonRemoveBlankParagraph":
                    return icon.GetIcon("icon_removeBlankParagraph");
                case "buttonRemoveBlankPage":
                    return icon.GetIcon("icon_removeBlankPage");
                case "buttonRemoveHyperlink":
                    return icon.GetIcon("icon_removeHyperlink");
                case "buttonExcelChart":
                case "buttonExcelChartInsert":
                    return icon.GetIcon("icon_excelchart");
                case "buttonChartInsert":
                    return icon.GetIcon("icon_chart_insert");
                case "groupExcelTemplate":
                case "buttonExcelTemplate":
                case "buttonExcelTemplateHome":
                    return icon.GetIcon("icon_exceltemplate");
                case "groupExcelBeautify":
                case "buttonExcelBeautifyTable":
                case "buttonExcelBeautifyTableHome":
                case "buttonExcelBeautifyTablePageLayoutExcel":
                case "buttonExcelBeautifyTableTableToolsDesignExcel":
                case "buttonPPTBeautifyTableTableToolsDesign":
                case "buttonWordBeautifyTableTableToolsDesign":
                    return icon.GetIcon("icon_excelbeautifytable");
                case "buttonExcelBeautifyChart":
                case "buttonExcelBeautifyChartChartToolsDesignNew":
                case "buttonPPTBeautifyChartChartToolsDesignNew":
                case "buttonWordBeautifyChartChartToolsDesignNew":
                    return icon.GetIcon("icon_excelchart_style");
                case "groupExcelSplitCombine":
                case "galleryExcelSplit":
                case "menuExcelSplitAndCombineData":
                case "menuExcelSplitAndCombineHome":
                    return icon.GetIcon("icon_excelSplitTable");
                case "buttonExcelSplitTable":
                case "buttonExcelSplitTableHome":
                case "buttonExcelSplitTableData":
                    return icon.GetIcon("icon_excelSplitTableByContent");
                case "buttonExcelSplitWorksheet":
                case "buttonExcelSplitWorksheetHome":
                case "buttonExcelSplitWorksheetData":
                    return icon.GetIcon("icon_excelSplitTableBySheet");
                case "galleryExcelCombine":
                    return icon.GetIcon("icon_excelcombine");
                case "buttonExcelCombine":
                case "buttonExcelCombineHome":
                case "buttonExcelCombineData":
                    return icon.GetIcon("icon_combinebyNormal");
                case "buttonExcelCombineBySheetName":
                case "buttonExcelCombineBySheetNameHome":
                case "buttonExcelCombineBySheetNameData":
                    return icon.GetIcon("icon_combinebyName");
                case "buttonExcelCombineByColumn":
                case "buttonExcelCombineByColumnHome":
                case "buttonExcelCombineByColumnData":
                    return icon.GetIcon("icon_combinebyColumn");
                case "buttonExcelCombineToWorkbook":
                case "buttonExcelCombineToWorkbookHome":
                case "buttonExcelCombineToWorkbookData":
                    return icon.GetIcon("icon_combineToWorkbook");
                case "groupExcelExport":
                case "groupExcelExportPDFTab":
                case "buttonExcelExportImage":
                case "buttonExcelExportImagePDFTab":
                    return icon.GetIcon("icon_exportImage_" + appInfo.AppName);
                case "buttonExcelTemplateFile":
                    {
                        // Same first-use switch as buttonCreateFile, but it reads the Excel
                        // plug-in info.
                        var isCreated = pluginInfoService.GetInfo().ExcelPluginInfo.IsCreateFromTemplateUsed;
                        return icon.GetIcon(isCreated ? "icon_excelcreate_file" : "icon_excelcreate_file_first");
                    }
                case "menuExcelBatchDelete":
                case "menuExcelBatchDeleteHome":
                case "menuExcelBatchDeleteData":
                    return icon.GetIcon("icon_batchdelete");
                case "buttonExcelDeleteEmptyWorksheet":
                case "buttonExcelDeleteEmptyWorksheetHome":
                case "buttonExcelDeleteEmptyWorksheetData":
                    return icon.GetIcon("icon_deleteEmptyWorksheet");
                case "buttonExcelDeleteEmptyRow":
                case "buttonExcelDeleteEmptyRowHome":
                case "buttonExcelDeleteEmptyRowData":
                    return icon.GetIcon("icon_deleteEmptyRow");
                case "menuExcelDeleteSpace":
                case "menuExcelDeleteSpaceHome":
                case "menuExcelDeleteSpaceData":
                    return icon.GetIcon("icon_deleteSpace");
                case "buttonExcelDeletePrefixSpace":
                case "buttonExcelDeletePrefixSpaceHome":
                case "buttonExcelDeletePrefixSpaceData":
                    return icon.GetIcon("icon_deletePrefixSpace");
                case "buttonExcelDeleteAllSpace":
                case "buttonExcelDeleteAllSpaceHome":
                case "buttonExcelDeleteAllSpaceData":
                    return icon.GetIcon("icon_deleteAllSpace");
                case "buttonExcelDeleteSuffixSpace":
                case "buttonExcelDeleteSuffixSpaceHome":
                case "buttonExcelDeleteSuffixSpaceData":
                    return icon.GetIcon("icon_deleteSuffixSpace");
                case "menuExcelDeleteText":
                case "menuExcelDeleteTextHome":
                case "menuExcelDeleteTextData":
                    return icon.GetIcon("icon_deleteText");
                case "buttonExcelDeletePrefixText":
                case "buttonExcelDeletePrefixTextHome":
                case "buttonExcelDeletePrefixTextData":
                    return icon.GetIcon("icon_deletePrefixText");
                case "buttonExcelDeleteMiddleText":
                case "buttonExcelDeleteMiddleTextHome":
                case "buttonExcelDeleteMiddleTextData":
                    return icon.GetIcon("icon_deleteMiddleText");
                case "buttonExcelDeleteSuffixText":
                case "buttonExcelDeleteSuffixTextHome":
                case "buttonExcelDeleteSuffixTextData":
                    return icon.GetIcon("icon_deleteSuffixText");
                case "buttonExcelDeleteComments":
                case "buttonExcelDeleteCommentsHome":
                case "buttonExcelDeleteCommentsData":
                    return icon.GetIcon("icon_deleteComments");
                case "buttonExcelDeleteHyperlink":
                case "buttonExcelDeleteHyperlinkHome":
                case "buttonExcelDeleteHyperlinkData":
                    return icon.GetIcon("icon_deleteHyperlink");
                case "buttonExcelDeleteZero":
                case "buttonExcelDeleteZeroHome":
                case "buttonExcelDeleteZeroData":
                    return icon.GetIcon("icon_deleteZero");
                case "buttonExcelDeleteNAN":
                case "buttonExcelDeleteNANHome":
                case "buttonExcelDeleteNANData":
                    return icon.GetIcon("icon_deleteNAN");
                case "buttonExcelDeleteObject":
                case "buttonExcelDeleteObjectHome":
                case "buttonExcelDeleteObjectData":
                    return icon.GetIcon("icon_deleteObject");
                case "buttonExcelTextExtractUndo":
                case "buttonExcelTextExtractUndoHome":
                case "buttonExcelTextExtractUndoData":
                case "buttonExcelBatchDeleteUndo":
                case "buttonExcelBatchDeleteUndoHome":
                case "buttonExcelBatchDeleteUndoData":
                    return icon.GetIcon("icon_undo");
                // Null means no image for ids this ribbon does not know.
                default:
                    return null;
            }
            #endregion
        }

        #endregion

        #region 控件事件
        /// <summary>
        /// Sends the value from Utils.GetControlOrigin both as telemetry properties ("SourceTab"
        /// and "origin") and as the login form's "origin" query value. The click handlers below
        /// repeat this pattern.
        /// </summary>
        public void ButtonLogin_Click(IRibbonControl control)
        {
            string origin = Utils.GetControlOrigin(control);
            telemetryLogger.LogEvent("OP_Ribbon_LoginButton_Click", new Dictionary<string, string>
            {
                { "SourceTab", origin },
                { "origin", origin }
            });
            OpenForm((int)CommonSelvaLinFormType.Login, new Dictionary<string, string>
            {
                { "origin", origin }
            });
        }

        /// <summary>
        /// Used by four buttons that open the same personal center form. The control id only
        /// decides the telemetry event name and the "ct" query value that selects the section.
        /// </summary>
        public void ButtonPersonalCentor_Click(IRibbonControl control)
        {
            string event_name = string.Empty;
            string ct = string.Empty;
            CommonSelvaLinFormType type = CommonSelvaLinFormType.PersonalCenter;

            string origin = Utils.GetControlOrigin(control);
            // For any other control id, event_name and ct stay empty strings and the form still
            // opens with those empty values.
            switch (control.Id)
            {
                case "buttonPerson":
                    event_name = "OP_Ribbon_PersonButton_Click";
                    ct = "profile";
                    break;
                case "buttonOrder":
                    event_name = "OP_Ribbon_OrderButton_Click";
                    ct = "order";
                    break;
                case "buttonCoupon":
                    event_name = "OP_Ribbon_CouponButton_Click";
                    ct = "coupon";
                    break;
                case "buttonNotification":
                    event_name = "OP_Ribbon_NotificationButton_Click";
                    ct = "notification";
                    break;
            }
            telemetryLogger.LogEvent(event_name, new Dictionary<string, string>
            {
                { "SourceTab", origin },
                { "origin", origin }
            });
            OpenForm((int)type, new Dictionary<string, string>
            {
                { "ct", ct },
                { "origin", origin }
            });
        }

        public void ButtonFavourite_Click(IRibbonControl control)
        {
            string origin = Utils.GetControlOrigin(control);
            telemetryLogger.LogEvent("OP_Ribbon_ButtonFavourite_Click", new Dictionary<string, string>
            {
                { "SourceTab", origin },
                { "origin", origin }
            });
            // The "tab" value is the numeric value of TemplateTab.Favourite as text, the same
            // encoding ShowListDialog uses.
            OpenForm((int)CommonSelvaLinFormType.ContentPane, new Dictionary<string, string>
            {
                { "origin", origin },
                { "tab", (Int32)TemplateTab.Favourite + ""}
            });
        }

        public void ButtonRenewal_Click(IRibbonControl control)
        {
            string origin = Utils.GetControlOrigin(control);
            // This uses the same event name as ButtonMembership_Click; "SourceButton" tells the
            // two apart in telemetry.
            telemetryLogger.LogEvent("OP_Ribbon_MembershipButton_Click", new Dictionary<string, string>
            {
                { "origin", origin },
                { "SourceTab", origin } ,
                { "SourceButton", "Renewal" }
            });
            // Going through OpenForm with the member form type means the login method and the
            // m365ActivityService flag are added to this query.
            OpenForm((int)CommonSelvaLinFormType.Member, new Dictionary<string, string>()
            {
                { "origin", origin },
                { "paywall", "MeMenuPremium"}
            });
        }

        public void ButtonLogout_Click(IRibbonControl control)
        {
            string origin = Utils.GetControlOrigin(control);
            telemetryLogger.LogEvent("OP_Ribbon_LogoutButton_Click", new Dictionary<string, string>
            {
                { "SourceTab", origin },
                { "origin", origin }
            });
            // This handler does not re-render the ribbon itself. UserContextReader_StatusChanged
            // does that when userService raises StatusChanged.
            userService.Logout();
        }

        public void ButtonSettings_Click(IRibbonControl control)
        {
            string origin = Utils.GetControlOrigin(control);
            telemetryLogger.LogEvent("OP_Ribbon_AboutButton_Click", new Dictionary<string, string>
            {
                { "SourceTab", origin },
                { "origin", origin }
            });
            OpenForm((int)CommonSelvaLinFormType.Setting, new Dictionary<string, string>
            {
                { "origin", origin }
            });
        }

        public void ButtonExportPDF_Click(IRibbonControl control)
        {
            string origin = Utils.GetControlOrigin(control);
            telemetryLogger.LogEvent("OP_Ribbon_ExportPDFButton_Click", new Dictionary<string, string>
            {
                { "SourceTab", origin },
                { "origin", origin }
            });
            OpenForm((int)CommonSelvaLinFormType.ExportPDF, new Dictionary<string, string>
            {
                { "origin", origin }
            });
        }

        public void ButtonPicture_Click(IRibbonControl control)
        {
            string origin = Utils.GetControlOrigin(control);
            telemetryLogger.LogEvent("OP_Ribbon_PictureButton_Click", new Dictionary<string, string>
            {
                { "SourceTab", origin },
                { "origin", origin }
            });
            // Opens the content pane on the picture tab through ShowListDialog, which passes the
            // same origin.
            ShowListDialog(TemplateTab.Picture, origin);
        }

        public void ButtonExportImage_Click(IRibbonControl control)
        {
            string origin = Utils.GetControlOrigin(control);
            telemetryLogger.LogEvent("OP_Ribbon_ExportImageButton_Click", new Dictionary<string, string>
            {
                { "SourceTab", origin },
                { "origin", origin }
            });

            OpenForm((int)CommonSelvaLinFormType.ExportImage, new Dictionary<string, string>
            {
                { "origin", origin }
            });
        }

        public void ButtonRecognition_Click(IRibbonControl control)
        {
            string origin = Utils.GetControlOrigin(control);
            telemetryLogger.LogEvent("OP_Ribbon_RecognitionButton_Click", new Dictionary<string, string>
            {
                { "SourceTab", origin },
                { "origin", origin }
            });

            OpenForm((int)CommonSelvaLinFormType.Recognition, new Dictionary<string, string>
            {
                { "origin", origin }
            });
        }

        /// <summary>
        /// Opens the customer service address from the app manifest and falls back to the feedback
        /// form on any failure. It returns a Task, and errors never escape: a missing manifest
        /// section or a disabled service is thrown on purpose so that it takes the same fallback
        /// path as a network or process failure.
        /// </summary>
        public async Task ButtonCustomerService_Click(IRibbonControl control)
        {
            string origin = Utils.GetControlOrigin(control);

            var prop = new Dictionary<string, string>
            {
                { "origin", origin },
                { "screen", "ribbon" },
                { "type", "ribbon" }
            };

            telemetryLogger.LogEvent("OP_CustomerService_Button_Click", prop);

            try
            {
                // ConfigureAwait(false) lets the code after this resume off the original context.
                // That is why the fallback form is created and shown through
                // synchronizationContextService instead of directly.
                AppManifest appManifest = await apiService.GetAppManifestAsync().ConfigureAwait(false);

                var customerServiceManifest = appManifest.CustomerService;
                // A missing customer-service section is turned into an exception so it reaches the
                // fallback below.
                if (customerServiceManifest == null)
                {
                    throw new NullReferenceException($"The customer service is null.");
                }

                if (!customerServiceManifest.Enable)
                {
                    throw new Exception($"The customer service is deprecated.");
                }

                // The returned status is only logged; a success event is recorded as long as no
                // exception is thrown.
                var status = processService.OpenUriWaitExit(customerServiceManifest.QiyuUrlForRibbon);
                telemetryLogger.LogEvent("OP_CustomerService_Init_Succeed", prop);
                logger.LogInformation($"Start customer service status: {status},  url: {customerServiceManifest.QiyuUrlForRibbon}");
            }
            catch (Exception ex)
            {
                telemetryLogger.LogEvent("OP_CustomerService_Init_Failed ", prop);
                // An unavailable network is expected on user machines and is logged as a warning;
                // every other failure is logged as an error. Both record the failure event and
                // show the fallback form.
                if (ex is SelvaLinException selvaLinException && selvaLinException.Code == ErrorCode.UnavailableNetwork)
                {
                    logger.LogWarning("Fail to start customer service, ex: {ex}", selvaLinException);
                    logger.LogWarning(selvaLinException, "Fail to start customer service");
                }
                else
                {
                    logger.LogError("Fail to start customer service, ex: {ex}", ex);
                    logger.LogError(ex, "Fail to start customer service");
                }

                // The form is created inside the delegate, and its Show task is awaited inside it.
                await synchronizationContextService.RunAsync(async () =>
                {
                    ISelvaLinForm customerServiceForm = formFactory.CreateForm((int)CommonSelvaLinFormType.Feedback, applicationService.ApplicationHWnd);
                    await customerServiceForm.Show(new Dictionary<string, string>()
                    {
                        { "origin", origin }
                    });
                });
            }
        }

        /// <summary>
        /// Shows the feedback form directly through formFactory, not through OpenForm, so no
        /// member-page query values are added.
        /// </summary>
        public void ButtonUserFeedback_Click(IRibbonControl control)
        {
            string origin = Utils.GetControlOrigin(control);

            telemetryLogger.LogEvent("OP_Ribbon_UserFeedbackButton_Click", new Dictionary<string, string>
            {
                { "SourceTab", origin },
                { "origin", origin }
            });

            ISelvaLinForm customerServiceForm = formFactory.CreateForm((int)CommonSelvaLinFormType.Feedback, applicationService.ApplicationHWnd);
            // The task from Show is discarded, so the click returns at once and failures inside
            // Show are not observed here.
            _ = customerServiceForm.Show(new Dictionary<string, string>
            {
                { "origin", origin }
            });
        }

        public void ButtonCommonQuestions_Click(IRibbonControl control)
        {
            string origin = Utils.GetControlOrigin(control);

            telemetryLogger.LogEvent("OP_Ribbon_CommonQuestionsButton_Click", new Dictionary<string, string>
            {
                { "SourceTab", origin },
                { "origin", origin }
            });

            // Any exception from opening the questions address is logged as a bad address and not
            // rethrown, so the ribbon click never fails.
            try
            {
                var status = processService.OpenUriWaitExit(appInfo.CommonQuestionsUrl);
                logger.LogInformation($"Start common questions status: {status},  url: {appInfo.CommonQuestionsUrl}");
            }
            catch
            {
                logger.LogError($"Wrong CommonQuestionsUrl");
            }
        }

        /// <summary>
        /// Opens the member page. A logged-out user is sent to the login form first, and the member
        /// page follows only if that login succeeded.
        /// </summary>
        public void ButtonMembership_Click(IRibbonControl control)
        {
            string origin = Utils.GetControlOrigin(control);
            telemetryLogger.LogEvent("OP_Ribbon_MembershipButton_Click", new Dictionary<string, string>
            {
                { "origin", origin },
                { "SourceTab", origin } ,
                { "SourceButton", "Membership" }
            });

            var query = new Dictionary<string, string>()
            {
                { "paywall", "RibbonPremium" },
                { "origin", origin }
            };
            // A logged-in user goes straight to the member form. OpenForm writes "loginMethod" and
            // "isM365" into this same query dictionary.
            if (userContextReader.IsLogined)
            {
                OpenForm((int)CommonSelvaLinFormType.Member, query);
                return;
            }
            // The login form gets the paywall value too, so the login screen knows it came from
            // the membership button.
            var loginForm = formFactory.CreateForm((int)CommonSelvaLinFormType.Login, applicationService.ApplicationHWnd);
            _ = loginForm.Show(new Dictionary<string, string>
            {
                { "origin", origin },
                { "paywall", "RibbonPremium" },
            });

            // Checked again when the login form closes. Closing it without logging in opens
            // nothing, and a successful login opens the member form with the same query.
            loginForm.FormClosed += (object sender, FormClosedEventArgs e) =>
            {
                if (userContextReader.IsLogined)
                {
                    OpenForm((int)CommonSelvaLinFormType.Member, query);
                }
            };
        }

        /// <summary>
        /// Maps the clicked control id to the conversion tab the PDF form opens on. Both the normal
        /// and the PDF-tab variants of each button map to the same tab.
        /// </summary>
        public void ButtonConvertPDF_Click(IRibbonControl control)
        {
            string origin = Utils.GetControlOrigin(control);
            var tabs = new Dictionary<string, PDFConvertTab>()
            {
                {"buttonPDF2PPT", PDFConvertTab.PowerPoint },
                {"buttonPDF2Word", PDFConvertTab.Word },
                {"buttonPDF2Excel", PDFConvertTab.Excel },
                {"buttonPDFSplit", PDFConvertTab.Split },
                {"buttonPDFCombine", PDFConvertTab.Combine },
                {"buttonPDF2PPTFromPDFTab", PDFConvertTab.PowerPoint },
                {"buttonPDF2WordFromPDFTab", PDFConvertTab.Word },
                {"buttonPDF2ExcelFromPDFTab", PDFConvertTab.Excel },
                {"buttonPDFSplitFromPDFTab", PDFConvertTab.Split },
                {"buttonPDFCombineFromPDFTab", PDFConvertTab.Combine },
            };

            // control.Id must be one of the keys above. Any other id makes the indexer throw
            // KeyNotFoundException before telemetry is logged or a form opens.
            telemetryLogger.LogEvent("OP_Ribbon_ConvertPDFButton_Click", new Dictionary<string, string>
            {
                { "Type", tabs[control.Id].ToString() },
                { "SourceTab", origin },
                { "origin", origin }
            });

            // The tab goes to the form as the enum's numeric value, while telemetry records its
            // name; for example PDFConvertTab.Word is logged by name and sent as its underlying
            // number.
            OpenForm((int)CommonSelvaLinFormType.ConvertPDF, new Dictionary<string, string>
            {
                { "tab", ((int)tabs[control.Id]).ToString() },
                { "origin", origin }
            });
        }

        /// <summary>
        /// While the activity is disabled, the group shows a fixed label. While it is enabled, the
        /// text comes from the activity manifest, and the button label below follows the same rule.
        /// </summary>
        public string GetMembershipGroupLabel(IRibbonControl control)
        {
            if (!userService.ActivityManifest.Enable)
            {
                return "会员";
            }

            return userService.ActivityManifest.GroupLabel;
        }

        /// <summary>
        /// Both branches end the label with a newline, as the user-management label does.
        /// </summary>
        public string GetMembershipButtonLabel(IRibbonControl control)
        {
            if (!userService.ActivityManifest.Enable)
            {
                return "升级会员\n";
            }

            return userService.ActivityManifest.ButtonLabel + "\n";
        }
        #endregion

        #region UI
        /// <summary>
        /// Invalidating these ids makes Office ask again for their callbacks, such as
        /// SetButtonLoginVisible, SetUserManagementVisible, GetUserName and GetUserAvatar. This
        /// does nothing before the ribbon has loaded.
        /// </summary>
        public void UpdateLoginControl()
        {
            Ribbon?.InvalidateControl("buttonLogin");
            Ribbon?.InvalidateControl("userManagement");
        }

        /// <summary>
        /// Invalidates the membership group and its buttons so visibility, labels and icons are
        /// read again after VIP or activity state changes.
        /// </summary>
        public void UpdateVipControl()
        {
            Ribbon?.InvalidateControl("groupMembership");
            Ribbon?.InvalidateControl("buttonRenewal");
            Ribbon?.InvalidateControl("buttonMembership");
        }
        #endregion

        #region Private function
        /// <summary>
        /// Opens the content pane on the given template tab, passed as its numeric value in text.
        /// The origin defaults to an empty string when the caller has none.
        /// </summary>
        protected void ShowListDialog(TemplateTab tab, string origin = "")
        {
            OpenForm((int)CommonSelvaLinFormType.ContentPane, new Dictionary<string, string>
            {
                { "tab", ((Int32)tab) + "" },
                { "origin", origin }
            });
        }

        /// <summary>
        /// Central path for opening a form: it fills in the query, creates the form owned by the
        /// host window handle, lets the caller adjust it, then shows it. A null query becomes an
        /// empty dictionary; a query that is passed in is modified in place.
        /// </summary>
        protected void OpenForm(int formType, Dictionary<string, string> query = null, Action<ISelvaLinForm> getFormLocationFunction = null)
        {
            if (query == null)
            {
                query = new Dictionary<string, string>();
            }

            // Only the member form gets extra values. "loginMethod" is the numeric value of the
            // login channel when one is set, so a channel whose underlying value is 2 gives "2".
            // "isM365" is set to "1" only when the m365ActivityService check passes, and otherwise
            // the key is left out.
            if (formType == (int)CommonSelvaLinFormType.Member)
            {
                if (userContextReader.Channel != null)
                {
                    query["loginMethod"] = ((int)userContextReader.Channel).ToString();
                }

                if (m365ActivityService.IsM365Member())
                {
                    query["isM365"] = "1";
                }
            }

            ISelvaLinForm form = formFactory.CreateForm(formType, applicationService.ApplicationHWnd);
            // The callback runs after the form is created and before it is shown, so changes such
            // as positioning take effect on first display.
            if (getFormLocationFunction != null)
            {
                getFormLocationFunction(form);
            }
            // The result of Show is neither awaited nor kept, so OpenForm returns straight away.
            form.Show(query);
        }

        #endregion
    }
}
