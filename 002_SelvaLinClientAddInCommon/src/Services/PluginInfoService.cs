/*
 * Keeps per-user add-in settings in one JSON file called pluginInfo in the user directory, with
 * separate PowerPoint, Word and Excel sections plus shared top-level values. Every read goes
 * through GetInfo, which parses the file, fills in missing sections and falls back to a built-in
 * default when reading fails. Every write goes through WriteInfo, which reads the whole object,
 * applies a lambda and writes it all back. The constructor reads the file once to cache the
 * floating-button flags and the top-most setting for the host in appInfo.AppName. The
 * font-permission flag and the recent-fonts list are cached on first use, and each Update method
 * refreshes its own cache.
 */
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using SelvaLin.Client.AddIn.Common.Models;
using SelvaLin.Client.AddIn.Common.Models.Enums;
using SelvaLin.Client.Common.Models;
using SelvaLin.Client.Common.Models.Enums;
using SelvaLin.Client.Common.Services;
using SelvaLin.Client.Common.Utils;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace SelvaLin.Client.AddIn.Common.Services
{
    /// <summary>
    /// Section-specific members pick a section from appInfo.AppName, and the default label sits on
    /// the PowerPoint case, so any unmatched name goes to PowerPoint. In the switches that have no
    /// Word or Excel label, that host is also written to or read from the PowerPoint section.
    /// </summary>
    public class PluginInfoService : IPluginInfoService
    {
        // AppName is the ClientType's name, so each add-in reads and writes its own section.
        private const string PowerPNTAddinName = nameof(ClientType.PowerPoint);
        private const string WordAddinName = nameof(ClientType.Word);
        private const string ExcelAddinName = nameof(ClientType.Excel);
        /// <summary>
        /// Supplies the user directory; used in the constructor to build pluginInfoPath and again
        /// before each write.
        /// </summary>
        private readonly IDirectoryService directoryService;
        /// <summary>
        /// Full path of the JSON file; it is set before the constructor's first GetInfo call, which
        /// reads from it.
        /// </summary>
        private readonly string pluginInfoPath;
        private readonly IAppInfo appInfo;
        private readonly ILogger<IPluginInfoService> logger;

        /// <summary>
        /// Read only in the constructor, so FormTopMostStatus keeps the value loaded at
        /// construction even after UpdateFormTopMostStatus changes the file.
        /// </summary>
        private readonly bool formTopMostStatus;
        /// <summary>
        /// The cached button flags start from these initializers, and the constructor overwrites
        /// only those its host reads. Word therefore keeps false for to-relation, filter and
        /// toolbox. Excel keeps true for table and recognition.
        /// </summary>
        private bool enableToRelationComponentFloatButtonShow;
        private bool enableFilterFloatButtonShow;
        private bool enableBeautifyTableFloatButtonShow = true;
        private bool enableBeautifyChartFloatButtonShow = true;
        private bool enableRecognitionFloatButtonShow = true;
        private bool enableToolBoxFloatButtonShow;

        /// <summary>
        /// Null until the first Get or Update call fills it; after that the file is not read again
        /// for this flag.
        /// </summary>
        private bool? isFontPermissionClosed;
        /// <summary>
        /// Holds the same list instance that GetRecentUsedFonts returns, so callers share it with
        /// this cache.
        /// </summary>
        private List<OPBaseFontInfo> recentUsedFonts;

        public PluginInfoService(IDirectoryService directoryService, IAppInfo appInfo, ILogger<IPluginInfoService> logger)
        {
            this.directoryService = directoryService ?? throw new ArgumentNullException(nameof(directoryService));
            this.appInfo = appInfo ?? throw new ArgumentNullException(nameof(appInfo));
            this.logger = logger ?? throw new ArgumentNullException(nameof(logger));

            // The return value of CreateUserDirectoryIfNotExist is used as the directory, and the
            // directory is created here if it is missing.
            pluginInfoPath = Path.Combine(this.directoryService.CreateUserDirectoryIfNotExist(), "pluginInfo");

            // Reads the file once here; each later getter re-reads it through GetInfo instead of
            // using this snapshot.
            var pluginInfo = GetInfo();
            switch (this.appInfo.AppName)
            {
                case PowerPNTAddinName:
                default:
                    // PowerPoint and any unmatched AppName load from the PowerPoint section.
                    formTopMostStatus = pluginInfo.PowerPNTPluginInfo.EnableFormTopMost;
                    enableToRelationComponentFloatButtonShow = pluginInfo.PowerPNTPluginInfo.EnableToRelationComponentFloatButtonShow;
                    enableBeautifyTableFloatButtonShow = pluginInfo.PowerPNTPluginInfo.EnableBeautifyTableFloatButtonShow;
                    enableBeautifyChartFloatButtonShow = pluginInfo.PowerPNTPluginInfo.EnableBeautifyChartFloatButtonShow;
                    enableRecognitionFloatButtonShow = pluginInfo.PowerPNTPluginInfo.EnableRecognitionFloatButtonShow;
                    break;
                case WordAddinName:
                    // Word does not load the to-relation, filter or toolbox flags, so those stay
                    // false.
                    formTopMostStatus = pluginInfo.WordPluginInfo.EnableFormTopMost;
                    enableBeautifyTableFloatButtonShow = pluginInfo.WordPluginInfo.EnableBeautifyTableFloatButtonShow;
                    enableBeautifyChartFloatButtonShow = pluginInfo.WordPluginInfo.EnableBeautifyChartFloatButtonShow;
                    enableRecognitionFloatButtonShow = pluginInfo.WordPluginInfo.EnableRecognitionFloatButtonShow;
                    break;
                case ExcelAddinName:
                    // Excel does not load the table or recognition flags, so their initializers
                    // keep them true.
                    formTopMostStatus = pluginInfo.ExcelPluginInfo.EnableFormTopMost;
                    enableFilterFloatButtonShow = pluginInfo.ExcelPluginInfo.EnableFilterFloatButtonShow;
                    enableToolBoxFloatButtonShow = pluginInfo.ExcelPluginInfo.EnableToolBoxFloatButtonShow;
                    enableBeautifyChartFloatButtonShow = pluginInfo.ExcelPluginInfo.EnableBeautifyChartFloatButtonShow;
                    break;
            }
        }

        /// <summary>
        /// These properties return cached fields and never touch the file; only the matching Update
        /// method changes a field after construction.
        /// </summary>
        public bool FormTopMostStatus => formTopMostStatus;

        public bool EnableToRelationComponentFloatButtonShow => enableToRelationComponentFloatButtonShow;
        public bool EnableFilterFloatButtonShow => enableFilterFloatButtonShow;
        public bool EnableBeautifyTableFloatButtonShow => enableBeautifyTableFloatButtonShow;
        public bool EnableBeautifyChartFloatButtonShow => enableBeautifyChartFloatButtonShow;
        public bool EnableRecognitionFloatButtonShow => enableRecognitionFloatButtonShow;
        public bool EnableToolBoxFloatButtonShow => enableToolBoxFloatButtonShow;

        /// <summary>
        /// For Word this returns the recommend-template flag, not a general auto-open flag.
        /// </summary>
        public bool GetTaskPaneStatus()
        {
            var pluginInfo = GetInfo();
            switch (appInfo.AppName)
            {
                case PowerPNTAddinName:
                default:
                    return pluginInfo.PowerPNTPluginInfo.EnableTaskPaneAutoOpen;
                case WordAddinName:
                    return pluginInfo.WordPluginInfo.EnableTaskPaneRecommendTemplate;
                case ExcelAddinName:
                    return pluginInfo.ExcelPluginInfo.EnableTaskPaneAutoOpen;
            }
        }
        /// <summary>
        /// Only PowerPoint and Word have a label here; Excel and any other name fall through to the
        /// PowerPoint value at the end.
        /// </summary>
        public bool GetNavigationBarStatus()
        {
            var pluginInfo = GetInfo();
            switch (appInfo.AppName)
            {
                case PowerPNTAddinName:
                    return pluginInfo.PowerPNTPluginInfo.EnableNavigationBarAutoOpen;
                case WordAddinName:
                    return pluginInfo.WordPluginInfo.EnableNavigationBarAutoOpen;
            }

            return pluginInfo.PowerPNTPluginInfo.EnableNavigationBarAutoOpen;
        }

        /// <summary>
        /// Reads the Word section whatever the host is.
        /// </summary>
        public bool GetWordTaskPaneEditorToolsStatus()
        {
            var pluginInfo = GetInfo();

            return pluginInfo.WordPluginInfo.EnableTaskPaneEditorTools;
        }
        public DateTimeOffset? GetFirstStartTime()
        {
            var pluginInfo = GetInfo();
            switch (appInfo.AppName)
            {
                case PowerPNTAddinName:
                default:
                    return pluginInfo.PowerPNTPluginInfo.FirstStartTime;
                case WordAddinName:
                    return pluginInfo.WordPluginInfo.FirstStartTime;
                case ExcelAddinName:
                    return pluginInfo.ExcelPluginInfo.FirstStartTime;
            }
        }

        /// <summary>
        /// The date is shared by all hosts, stored at the top level of the file.
        /// </summary>
        public DateTimeOffset? GetLastFPSDate()
        {
            var pluginInfo = GetInfo();
            return pluginInfo.LastFPSDate;
        }

        public bool GetWelcomeFormClosedStatus()
        {
            PluginInfo info = GetInfo();
            switch (appInfo.AppName)
            {
                case PowerPNTAddinName:
                default:
                    return info.PowerPNTPluginInfo.IsWelcomeFormClosed;
                case WordAddinName:
                    return info.WordPluginInfo.IsWelcomeFormClosed;
                case ExcelAddinName:
                    return info.ExcelPluginInfo.IsWelcomeFormClosed;
            }
        }
        /// <summary>
        /// Returns whatever string the section holds; GetInfo's failure fallback sets it to
        /// appInfo.RunningVersion.
        /// </summary>
        public string GetVersion()
        {
            var pluginInfo = GetInfo();
            switch (appInfo.AppName)
            {
                case PowerPNTAddinName:
                default:
                    return pluginInfo.PowerPNTPluginInfo.Version;
                case WordAddinName:
                    return pluginInfo.WordPluginInfo.Version;
                case ExcelAddinName:
                    return pluginInfo.ExcelPluginInfo.Version;
            }
        }

        /// <summary>
        /// A null author leaves the file untouched, while any other string, including an empty one,
        /// is written.
        /// </summary>
        public void UpdateOfficeAuthor(string author)
        {
            if (author == null)
            {
                return;
            }

            WriteInfo(info =>
            {
                info.OfficeAuthor = author;
            });
        }
        public void UpdateWelcomeFormClosed()
        {
            WriteInfo(info =>
            {
                switch (appInfo.AppName)
                {
                    case PowerPNTAddinName:
                    default:
                        info.PowerPNTPluginInfo.IsWelcomeFormClosed = true;
                        break;
                    case WordAddinName:
                        info.WordPluginInfo.IsWelcomeFormClosed = true;
                        break;
                    case ExcelAddinName:
                        info.ExcelPluginInfo.IsWelcomeFormClosed = true;
                        break;
                }
            });
        }

        /// <summary>
        /// Always writes the PowerPoint section, whatever the host is.
        /// </summary>
        public void UpdateToRelationComponentFloatButton(bool status)
        {
            enableToRelationComponentFloatButtonShow = status;

            WriteInfo(info =>
            {
                info.PowerPNTPluginInfo.EnableToRelationComponentFloatButtonShow = status;
            });
        }
        /// <summary>
        /// The cached flag changes before the write, so the property shows the new value even if
        /// WriteInfo fails and only logs the error.
        /// </summary>
        public void UpdateBeautifyChartFloatButtonStatus(bool status)
        {
            enableBeautifyChartFloatButtonShow = status;

            WriteInfo(info =>
            {
                switch (appInfo.AppName)
                {
                    case PowerPNTAddinName:
                    default:
                        info.PowerPNTPluginInfo.EnableBeautifyChartFloatButtonShow = status;
                        break;
                    case WordAddinName:
                        info.WordPluginInfo.EnableBeautifyChartFloatButtonShow = status;
                        break;
                    case ExcelAddinName:
                        info.ExcelPluginInfo.EnableBeautifyChartFloatButtonShow = status;
                        break;
                }
            });
        }
        /// <summary>
        /// No Excel label here, so an Excel host falls to default and writes the PowerPoint
        /// section.
        /// </summary>
        public void UpdateBeautifyTableFloatButtonStatus(bool status)
        {
            enableBeautifyTableFloatButtonShow = status;

            WriteInfo(info =>
            {
                switch (appInfo.AppName)
                {
                    case PowerPNTAddinName:
                    default:
                        info.PowerPNTPluginInfo.EnableBeautifyTableFloatButtonShow = status;
                        break;
                    case WordAddinName:
                        info.WordPluginInfo.EnableBeautifyTableFloatButtonShow = status;
                        break;
                }
            });
        }
        /// <summary>
        /// As with the table flag, Excel and other names write the PowerPoint section.
        /// </summary>
        public void UpdateRecognitionFloatButtonStatus(bool status)
        {
            enableRecognitionFloatButtonShow = status;

            WriteInfo(info =>
            {
                switch (appInfo.AppName)
                {
                    case PowerPNTAddinName:
                    default:
                        info.PowerPNTPluginInfo.EnableRecognitionFloatButtonShow = status;
                        break;
                    case WordAddinName:
                        info.WordPluginInfo.EnableRecognitionFloatButtonShow = status;
                        break;
                }
            });
        }
        /// <summary>
        /// Filter and toolbox flags are stored only in the Excel section, whatever the host is.
        /// </summary>
        public void UpdateFilterFloatButtonStatus(bool status)
        {
            enableFilterFloatButtonShow = status;

            WriteInfo(info =>
            {
                info.ExcelPluginInfo.EnableFilterFloatButtonShow = status;
            });
        }
        public void UpdateToolBoxFloatButtonShow(bool status)
        {
            enableToolBoxFloatButtonShow = status;

            WriteInfo(info =>
            {
                info.ExcelPluginInfo.EnableToolBoxFloatButtonShow = status;
            });
        }

        /// <summary>
        /// No Word label here, so a Word host sets the flag in the PowerPoint section.
        /// </summary>
        public void UpdateCreateFromTemplateUsed()
        {
            WriteInfo(info =>
            {
                switch (appInfo.AppName)
                {
                    case PowerPNTAddinName:
                    default:
                        info.PowerPNTPluginInfo.IsCreateFromTemplateUsed = true;
                        break;
                    case ExcelAddinName:
                        info.ExcelPluginInfo.IsCreateFromTemplateUsed = true;
                        break;
                }
            });
        }
        /// <summary>
        /// These host-named setters write their own section whatever appInfo.AppName is.
        /// </summary>
        public void UpdatePowerPNTTaskPaneStatus(bool status)
        {
            WriteInfo(info =>
            {
                info.PowerPNTPluginInfo.EnableTaskPaneAutoOpen = status;
            });
        }
        public void UpdatePowerPNTNavigationBarStatus(bool status)
        {
            WriteInfo(info =>
            {
                info.PowerPNTPluginInfo.EnableNavigationBarAutoOpen = status;
            });
        }
        public void UpdateWordTaskPaneRecommendTemplateStatus(bool status)
        {
            WriteInfo(info =>
            {
                info.WordPluginInfo.EnableTaskPaneRecommendTemplate = status;
            });
        }
        public void UpdateWordTaskPaneEditorToolsStatus(bool status)
        {
            WriteInfo(info =>
            {
                info.WordPluginInfo.EnableTaskPaneEditorTools = status;
            });
        }
        public void UpdateWordNavigationBarStatus(bool status)
        {
            WriteInfo(info =>
            {
                info.WordPluginInfo.EnableNavigationBarAutoOpen = status;
            });
        }
        public void UpdateExcelTaskPaneStatus(bool status)
        {
            WriteInfo(info =>
            {
                info.ExcelPluginInfo.EnableTaskPaneAutoOpen = status;
            });
        }
        public void UpdateVersion(string version)
        {
            WriteInfo(info =>
            {
                switch (appInfo.AppName)
                {
                    case PowerPNTAddinName:
                    default:
                        info.PowerPNTPluginInfo.Version = version;
                        break;
                    case WordAddinName:
                        info.WordPluginInfo.Version = version;
                        break;
                    case ExcelAddinName:
                        info.ExcelPluginInfo.Version = version;
                        break;
                }
            });
        }
        public void UpdateFirstStartTime(DateTimeOffset firstStartTime)
        {
            WriteInfo(info =>
            {
                switch (appInfo.AppName)
                {
                    case PowerPNTAddinName:
                    default:
                        info.PowerPNTPluginInfo.FirstStartTime = firstStartTime;
                        break;
                    case WordAddinName:
                        info.WordPluginInfo.FirstStartTime = firstStartTime;
                        break;
                    case ExcelAddinName:
                        info.ExcelPluginInfo.FirstStartTime = firstStartTime;
                        break;
                }
            });
        }
        public void UpdateLastFPSDate(DateTimeOffset lastFPSDate)
        {
            WriteInfo(info =>
            {
                info.LastFPSDate = lastFPSDate;
            });
        }
        public void UpdateUserUploadDataStatus(bool status)
        {
            WriteInfo(info =>
            {
                info.EnableUserUploadData = status;
            });
        }

        public void UpdateUserReceiveNotificationStatus(bool status)
        {
            WriteInfo(info =>
            {
                info.EnableUserReceiveNotification = status;
            });
        }

        public void UpdateUserUploadFileInPDFFeature(bool status)
        {
            WriteInfo(info =>
            {
                info.EnableUserUploadFileInPDFFeature = status;
            });
        }
        /// <summary>
        /// The readonly formTopMostStatus is not touched here, so FormTopMostStatus keeps its old
        /// value for this instance.
        /// </summary>
        public void UpdateFormTopMostStatus(bool status)
        {
            WriteInfo(info =>
            {
                switch (appInfo.AppName)
                {
                    case PowerPNTAddinName:
                    default:
                        info.PowerPNTPluginInfo.EnableFormTopMost = status;
                        break;
                    case WordAddinName:
                        info.WordPluginInfo.EnableFormTopMost = status;
                        break;
                    case ExcelAddinName:
                        info.ExcelPluginInfo.EnableFormTopMost = status;
                        break;
                }
            });
        }
        /// <summary>
        /// The cache is set before writing, so later GetFontPermissionIsClosed calls return this
        /// value even if the write fails.
        /// </summary>
        public void UpdateFontPermissionIsClosed(bool isClosed)
        {
            isFontPermissionClosed = isClosed;

            WriteInfo(info =>
            {
                info.IsFontPermissionClosed = isClosed;
            });
        }

        /// <summary>
        /// Reads the file only on the first call with an empty cache; later calls return the cached
        /// value.
        /// </summary>
        public bool GetFontPermissionIsClosed()
        {
            if (isFontPermissionClosed.HasValue)
            {
                return isFontPermissionClosed.Value;
            }

            var pluginInfo = GetInfo();
            isFontPermissionClosed = pluginInfo.IsFontPermissionClosed;

            return pluginInfo.IsFontPermissionClosed;
        }

        /// <summary>
        /// Unknown form types fall to the default label and count as UnlicensedFRE. Only
        /// UnlicensedFRE and Upsell record a UTC timestamp; Claim and Redeem only increment. Each
        /// call also marks the current host's welcome form as closed.
        /// </summary>
        public void UpdateUnlicensedM365Info(CommonSelvaLinFormType formType)
        {
            WriteInfo(info =>
            {
                switch (formType)
                {
                    case CommonSelvaLinFormType.UnlicensedFRE:
                    default:
                        info.M365FormCountAndTime.UnlicensedFRECount++;
                        info.M365FormCountAndTime.UnlicensedFRELastStartTime = DateTimeOffset.UtcNow;
                        break;
                    case CommonSelvaLinFormType.Upsell:
                        info.M365FormCountAndTime.UpsellCount++;
                        info.M365FormCountAndTime.UpsellLastStartTime = DateTimeOffset.UtcNow;
                        break;
                    case CommonSelvaLinFormType.Claim:
                        info.M365FormCountAndTime.ClaimCount++;
                        break;
                    case CommonSelvaLinFormType.Redeem:
                        info.M365FormCountAndTime.RedeemCount++;
                        break;
                }

                switch (appInfo.AppName)
                {
                    case PowerPNTAddinName:
                    default:
                        info.PowerPNTPluginInfo.IsWelcomeFormClosed = true;
                        break;
                    case WordAddinName:
                        info.WordPluginInfo.IsWelcomeFormClosed = true;
                        break;
                    case ExcelAddinName:
                        info.ExcelPluginInfo.IsWelcomeFormClosed = true;
                        break;
                }
            });
        }

        /// <summary>
        /// Upsell increments and stamps the time, while Claim and Redeem jump straight to 3. Any
        /// other type changes nothing, but WriteInfo still rewrites the file.
        /// </summary>
        public void UpdateFormTimeAndCount(CommonSelvaLinFormType formType)
        {
            WriteInfo(info =>
            {
                switch (formType)
                {
                    case CommonSelvaLinFormType.Upsell:
                        info.M365FormCountAndTime.UpsellCount++;
                        info.M365FormCountAndTime.UpsellLastStartTime = DateTimeOffset.UtcNow;
                        break;
                    case CommonSelvaLinFormType.Claim:
                        // repeat times limit to 3
                        info.M365FormCountAndTime.ClaimCount = 3;
                        break;
                    case CommonSelvaLinFormType.Redeem:
                        // repeat times limit to 3
                        info.M365FormCountAndTime.RedeemCount = 3;
                        break;
                }
            });
        }


        /// <summary>
        /// Hosts other than Word return without changes. The list keeps at most 3 entries, newest
        /// first, matched by Id. Adding D to [A,B,C] drops C and gives [D,A,B]. Adding B to [A,B,C]
        /// removes B, leaving two entries, and gives [B,A,C].
        /// </summary>
        public void AddRecentUsedFont(OPBaseFontInfo fontInfo)
        {
            if (appInfo.AppName != WordAddinName)
            {
                return;
            }
            recentUsedFonts = GetRecentUsedFonts();
            if (recentUsedFonts.Exists(item => item.Id == fontInfo.Id))
            {
                recentUsedFonts.Remove(recentUsedFonts.Find(item => item.Id == fontInfo.Id));
            }
            // Trims from the end before the insert, so the list reaches at most 3 once the new
            // font is at index 0.
            while (recentUsedFonts.Count >= 3)
            {
                recentUsedFonts.RemoveAt(recentUsedFonts.Count - 1);
            }
            recentUsedFonts.Insert(0, fontInfo);
            // Writes the cached list instance into the Word section, so the file matches what
            // GetRecentUsedFonts returns.
            WriteInfo(info =>
            {
                info.WordPluginInfo.RecentUsedFonts = recentUsedFonts;
            });
        }

        /// <summary>
        /// After the first load, changes to the file made elsewhere are not seen, because the
        /// cached reference is returned.
        /// </summary>
        public List<OPBaseFontInfo> GetRecentUsedFonts()
        {
            if (recentUsedFonts != null)
            {
                return recentUsedFonts;
            }

            var pluginInfo = GetInfo();

            recentUsedFonts = pluginInfo.WordPluginInfo.RecentUsedFonts;
            return recentUsedFonts;
        }

        /// <summary>
        /// Parses the whole file on every call. A missing file gives a fresh default without
        /// logging. A parse or IO error, or JSON that is the literal null (InitPluginInfo then
        /// dereferences null), goes to the catch block.
        /// </summary>
        public PluginInfo GetInfo()
        {
            try
            {
                if (File.Exists(pluginInfoPath))
                {
                    var pluginInfo = JsonConvert.DeserializeObject<PluginInfo>(File.ReadAllText(pluginInfoPath, Encoding.UTF8));

                    // Makes sure all sub-objects exist before any member below touches them.
                    InitPluginInfo(pluginInfo);

                    // Folds the separate recommend-slide flag into auto-open with OR: auto-open
                    // false and recommend-slide true gives true. A later WriteInfo saves the
                    // merged value.
                    pluginInfo.PowerPNTPluginInfo.EnableTaskPaneAutoOpen = pluginInfo.PowerPNTPluginInfo.EnableTaskPaneAutoOpen || pluginInfo.PowerPNTPluginInfo.EnableTaskPaneRecommendSlide;
                    return pluginInfo;
                }
                return InitPluginInfo();
            }
            catch (Exception ex)
            {
                logger.LogError("Fail to get info from pluginInfo, ex: {ex}", ex);
                // The same exception is logged twice, once as a message argument and once as the
                // exception parameter.
                logger.LogError(ex, "Fail to get info from pluginInfo");
                // On failure all welcome forms are marked closed and all four counters are set to
                // 3. Both last-start times and LastFPSDate are set to now, and every version is
                // set to appInfo.RunningVersion.
                var defaultPluginInfo = InitPluginInfo();
                defaultPluginInfo.LastFPSDate = DateTimeOffset.UtcNow;
                defaultPluginInfo.PowerPNTPluginInfo.IsWelcomeFormClosed = true;
                defaultPluginInfo.WordPluginInfo.IsWelcomeFormClosed = true;
                defaultPluginInfo.ExcelPluginInfo.IsWelcomeFormClosed = true;
                defaultPluginInfo.PowerPNTPluginInfo.Version = appInfo.RunningVersion;
                defaultPluginInfo.WordPluginInfo.Version = appInfo.RunningVersion;
                defaultPluginInfo.ExcelPluginInfo.Version = appInfo.RunningVersion;
                defaultPluginInfo.M365FormCountAndTime.UnlicensedFRELastStartTime = DateTimeOffset.UtcNow;
                defaultPluginInfo.M365FormCountAndTime.UpsellLastStartTime = DateTimeOffset.UtcNow;
                defaultPluginInfo.M365FormCountAndTime.UnlicensedFRECount = 3;
                defaultPluginInfo.M365FormCountAndTime.UpsellCount = 3;
                defaultPluginInfo.M365FormCountAndTime.ClaimCount = 3;
                defaultPluginInfo.M365FormCountAndTime.RedeemCount = 3;
                return defaultPluginInfo;
            }
        }

        /// <summary>
        /// Read, modify, write: a failed read returns the fallback object, and the next write saves
        /// that fallback over the file. Errors are logged with the OS user name and not rethrown,
        /// so callers cannot tell that a write failed.
        /// </summary>
        private void WriteInfo(Action<PluginInfo> writeAction)
        {
            try
            {
                var pluginInfo = GetInfo();
                writeAction.Invoke(pluginInfo);
                // Recreates the directory in case it was removed after the constructor ran;
                // without this the write could fail.
                directoryService.CreateUserDirectoryIfNotExist();
                FileHelper.WriteAllText(pluginInfoPath, JsonConvert.SerializeObject(pluginInfo), Encoding.UTF8);
            }
            catch (Exception ex)
            {
                logger.LogError("Fail to write info into pluginInfo, userName: {userName} ex: {ex}", Environment.UserName, ex);
                logger.LogError(ex, "Fail to write info into pluginInfo, {userName}", Environment.UserName);
            }
        }

        /// <summary>
        /// When the PowerPoint section is missing, it is built from the top-level fields of the
        /// same object, which carries older flat values into the section. Word, Excel and the M365
        /// counters get new default objects instead.
        /// </summary>
        private void InitPluginInfo(PluginInfo pluginInfo)
        {
            if (pluginInfo.PowerPNTPluginInfo == null)
            {
                pluginInfo.PowerPNTPluginInfo = new PowerPNTPluginInfo
                {
                    EnableTaskPaneAutoOpen = pluginInfo.EnableTaskPaneAutoOpen,
                    FirstStartTime = pluginInfo.FirstStartTime,
                    IsWelcomeFormClosed = pluginInfo.IsWelcomeFormClosed,
                    IsCreateFromTemplateUsed = pluginInfo.IsCreateFromTemplateUsed,
                    Version = pluginInfo.Version,
                };
            }
            if (pluginInfo.WordPluginInfo == null)
            {
                pluginInfo.WordPluginInfo = new WordPluginInfo();
            }
            if (pluginInfo.ExcelPluginInfo == null)
            {
                pluginInfo.ExcelPluginInfo = new ExcelPluginInfo();
            }
            if (pluginInfo.M365FormCountAndTime == null)
            {
                pluginInfo.M365FormCountAndTime = new M365FormCountAndTime();
            }
        }
        /// <summary>
        /// Used for the missing-file case and for the failure fallback; the top-level fields are
        /// defaults, so the PowerPoint section copies default values.
        /// </summary>
        private PluginInfo InitPluginInfo()
        {
            PluginInfo pluginInfo = new PluginInfo();
            InitPluginInfo(pluginInfo);
            return pluginInfo;
        }
    }
}
