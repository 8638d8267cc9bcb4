/*
 * Tracks installed and downloaded fonts and translates between their Chinese, English and
 * system-language names and font ids. Construction starts a background scan of installed fonts,
 * exposed as InitSystemFonts, that fills systemFontsSet, fontLanguageDict and the two
 * name-to-family dictionaries, so lookups made before it completes see partial tables. LoadFonts
 * adds .ttf files from the font directory to a private collection and LoadSystemFonts registers
 * installed families; both fill the four name maps that the name getters read. GetRecomendedFonts
 * serves a cloud font list cached in CloudFontList.txt, fetching the list once and downloading
 * preview images in the background, and returns a bundled list until those are ready.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Text;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using SelvaLin.Client.AddIn.Common.AddIn;
using SelvaLin.Client.AddIn.Common.Models;
using SelvaLin.Client.Common.Services;

namespace SelvaLin.Client.AddIn.Common.Services
{
    public class FontService : IFontService
    {
        private const string CloudFontListName = "CloudFontList.txt";
        private readonly IApiService apiService;
        private readonly IDirectoryService directoryService;
        private readonly ILogger<FontService> logger;
        /// <summary>
        /// Holds each installed family's Name and its neutral-language name (LCID 0); filled by
        /// GetSystemFonts.
        /// </summary>
        private HashSet<string> systemFontsSet;
        /// <summary>
        /// Starts as nine Chinese-to-English pairs; GetSystemFonts then sets an entry for every
        /// installed family, keyed by its Name, to its neutral-language name, overwriting a seed
        /// pair when the keys match.
        /// </summary>
        private Dictionary<string, string> fontLanguageDict;
        /// <summary>
        /// Name maps fed by LoadFonts and LoadSystemFonts, linking the zh-CN name, the
        /// system-language name and the font id; the Id2Names tuple holds the (zh-CN, en-US,
        /// system-language) names.
        /// </summary>
        private Dictionary<string, string> fontLanguageDictLocal2Cn;
        private Dictionary<string, string> fontLanguageDictCn2Local;
        private Dictionary<string, string> fontLanguageDictLocal2Id;
        private Dictionary<string, (string, string, string)> fontLanguageDictId2Names;
        private PrivateFontCollection privateFontCollection;
        private Task initSystemFonts;
        private List<ThemeFontContent> cloudFonts;
        private List<ThemeFontContent> localFonts;
        /// <summary>
        /// Wraps the single cloud list fetch: reading Value starts GetCloudFontsAsync on the first
        /// read only, and the returned 0 is ignored.
        /// </summary>
        private Lazy<int> getCloudFonts;
        private string fontImageDirectory;
        private bool? isCnFontNameEnv;
        
        [DllImport("user32.dll", EntryPoint = "SendMessage", SetLastError = true)]
        private static extern nint SendMessage(
            nint hWnd,
            uint msg,
            nint wParam,
            nint lParam);

        [DllImport("kernel32.dll", EntryPoint = "GetSystemDefaultLangID", SetLastError = true)]
        private static extern ushort GetSystemDefaultLangID();

        #region 字体表

        /// <summary>
        /// Windows WM_FONTCHANGE message id, sent by NotifyFontsLoad.
        /// </summary>
        private readonly int wmFONTCHANGE = 0x1D;

        /// <summary>
        /// Installed families keyed by zh-CN name and by en-US name; a later family with the same
        /// name replaces the earlier one.
        /// </summary>
        private Dictionary<string, FontFamily> systemFontDictCn2Family = new Dictionary<string, FontFamily>();

        private Dictionary<string, FontFamily> systemFontDictEn2Family = new Dictionary<string, FontFamily>();

        #endregion

        /// <summary>
        /// Allows one SearchCloudFont pass at a time; the pass takes it with Wait(0), so a call
        /// made while another pass runs does nothing.
        /// </summary>
        private SemaphoreSlim semaphore = new SemaphoreSlim(1, 1); 

        /// <summary>
        /// Recomputed on every GetRecomendedFonts call.
        /// </summary>
        private bool isCloudFontReady = true;

        public FontService(
            ILogger<FontService> logger,
            IDirectoryService directoryService,
            IApiService apiService,
            string fontIds)
        {
            this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
            this.directoryService = directoryService ?? throw new ArgumentNullException(nameof(directoryService));
            this.apiService = apiService ?? throw new ArgumentNullException(nameof(apiService));
            systemFontsSet = new HashSet<string>();
            fontLanguageDictLocal2Cn = new Dictionary<string, string>();
            fontLanguageDictCn2Local = new Dictionary<string, string>();
            fontLanguageDictLocal2Id = new Dictionary<string, string>();
            fontLanguageDictId2Names = new Dictionary<string, (string, string, string)>();
            fontLanguageDict = new Dictionary<string, string>
            {
                { "等线", "DengXian" },
                { "等线 Light", "DengXian Light" },
                { "微软雅黑", "Microsoft YaHei" },
                { "微软雅黑 Light", "Microsoft YaHei Light" },
                { "黑体", "SimHei" },
                { "仿宋", "FangSong" },
                { "楷体", "KaiTi" },
                { "新宋体", "NSimSun" },
                { "宋体", "SimSun" }
            };
            fontImageDirectory = this.directoryService.CreateFontDirectoryIfNotExist();
            privateFontCollection = new PrivateFontCollection();
            initSystemFonts = GetSystemFonts();
            if (!string.IsNullOrWhiteSpace(fontIds))
            {
                // fontIds is parsed as a JSON list of ThemeFontContent, the bundled fallback for
                // GetRecomendedFonts; blank input leaves localFonts null.
                localFonts = JsonConvert.DeserializeObject<List<ThemeFontContent>>(fontIds);
            }
            // The fetch is deferred until the first GetRecomendedFonts call rather than started
            // here.
            getCloudFonts = new Lazy<int>(() =>
            {
                GetCloudFontsAsync();
                return 0;
            });
            string path = Path.Combine(fontImageDirectory, CloudFontListName);
            // A list saved by an earlier SearchCloudFont pass is loaded, so recommendations can
            // come from it before the new fetch ends.
            if (File.Exists(path))
            {
                cloudFonts = JsonConvert.DeserializeObject<List<ThemeFontContent>>(File.ReadAllText(path));
            }
        }

        public PrivateFontCollection PrivateFontCollection
        {
            get
            {
                return privateFontCollection;
            }
        }

        public Dictionary<string, string> FontLanguageDict
        {
            get
            {
                return fontLanguageDict;
            }
        }

        public HashSet<string> SystemFontsSet
        {
            get
            {
                return systemFontsSet;
            }
        }

        public bool IsCnFontNameEnv
        {
            get
            {
                // Only a successful check is cached; after a failure the answer is true and the
                // check is tried again on the next read.
                if (!isCnFontNameEnv.HasValue)
                {
                    try
                    {
                        // True only when the system default language id equals the zh-CN LCID
                        // (2052); other Chinese locales give false.
                        isCnFontNameEnv = ((GetSystemDefaultLangID() == System.Globalization.CultureInfo.GetCultureInfo("zh-CN").LCID));
                        logger.LogInformation("Check IsCnFontNameEnv, isCN: {isCN}", isCnFontNameEnv);
                    }
                    catch (Exception ex)
                    {
                        logger.LogError(ex, "isCnFontNameEnv Failed", Array.Empty<object>());
                    }
                }
                return isCnFontNameEnv ?? true;
            }
        }

        public Task InitSystemFonts
        {
            get
            {
                return initSystemFonts;
            }
        }

        /// <summary>
        /// East Asia names go through FontLanguageDict, so a name missing from it throws
        /// KeyNotFoundException; Latin names pass through as given. Example: "宋体" becomes "SimSun"
        /// unless the system scan replaced that entry.
        /// </summary>
        public FontTheme CreateFontThemeEn(string majorLatinFontFamily, string majorEastAsiaFontFamily, string minorLatinFontFamily, string minorEastAsiaFontFamily)
        {
            return new FontTheme
            {
                Major = new FontTemplate
                {
                    EastAsia = FontLanguageDict[majorEastAsiaFontFamily],
                    Latin = majorLatinFontFamily
                },
                Minor = new FontTemplate
                {
                    EastAsia = FontLanguageDict[minorEastAsiaFontFamily],
                    Latin = minorLatinFontFamily
                }
            };
        }

        /// <summary>
        /// The cloud list counts as ready only when it is loaded and every entry's ImagePath
        /// exists; an empty list passes and is returned as is. Otherwise a download pass is started
        /// and the bundled list is returned, limited to entries whose
        /// Resources\&lt;ImagePath&gt;.png exists beside the executing assembly.
        /// </summary>
        public List<ThemeFontContent> GetRecomendedFonts()
        {
            isCloudFontReady = true;
            if (cloudFonts == null)
            {
                isCloudFontReady = false;
            }
            else
            {
                foreach (ThemeFontContent themeFontContent in cloudFonts)
                {
                    if (!File.Exists(themeFontContent.ImagePath))
                    {
                        isCloudFontReady = false;
                        break;
                    }
                }
            }
            // Starts the one-time cloud fetch on the first call; its result only shows up on later
            // calls.
            _ = getCloudFonts.Value;
            if (isCloudFontReady)
            {
                return cloudFonts;
            }
            SearchCloudFont();
            try
            {
                return localFonts.Where(x => File.Exists(Path.Combine(AddIn.Utils.GetExecutingAssemblyDirectory(), "Resources\\" + x.ImagePath + ".png"))).ToList();
            }
            catch
            {
                // Also reached when localFonts is null because no fontIds were given, since Where
                // throws on a null source.
                return new List<ThemeFontContent>();
            }
        }

        public bool CheckFontsInstalled(string majorLatinFontFamily, string majorEastAsiaFontFamily, string minorLatinFontFamily, string minorEastAsiaFontFamily)
        {
            // East Asia names must be keys of FontLanguageDict and their mapped names must be
            // installed; Latin names are checked directly against SystemFontsSet, which fills only
            // as the system scan runs.
            return FontLanguageDict.ContainsKey(majorEastAsiaFontFamily) &&
                FontLanguageDict.ContainsKey(minorEastAsiaFontFamily) &&
                SystemFontsSet.Contains(FontLanguageDict[majorEastAsiaFontFamily]) &&
                SystemFontsSet.Contains(FontLanguageDict[minorEastAsiaFontFamily]) &&
                SystemFontsSet.Contains(minorLatinFontFamily) &&
                SystemFontsSet.Contains(majorLatinFontFamily);
        }

        public void NotifyFontsLoad(int hwnd)
        {
            // The int handle widens to nint; SendMessage waits for the window to handle the
            // message.
            SendMessage(hwnd, (uint)wmFONTCHANGE, 0, 0);
        }

        public void LoadFonts(List<string> fontIds)
        {
            string directory = directoryService.CreateFontDirectoryIfNotExist();
            foreach (string text in fontIds)
            {
                // Ids already registered are skipped; a font file is read only from <font
                // directory>\<id>.ttf.
                if (!fontLanguageDictId2Names.ContainsKey(text))
                {
                    string text2 = Path.Combine(directory, text + ".ttf");
                    if (!File.Exists(text2))
                    {
                        logger.LogWarning("LoadFonts: " + text2 + " is not exist", Array.Empty<object>());
                    }
                    else
                    {
                        // AddFontFile returns null when the file's family name is already in the
                        // private collection, for example for a second id whose file holds a
                        // family that is already loaded.
                        FontFamily fontFamily = AddFontFile(text2);
                        if (fontFamily == null)
                        {
                            logger.LogError("Fail to AddFontFile, fontId: {fontId}", text);
                        }
                        else
                        {
                            string text3 = fontFamily.GetName(System.Globalization.CultureInfo.GetCultureInfo("zh-CN").LCID);
                            string text4 = fontFamily.GetName(System.Globalization.CultureInfo.GetCultureInfo("en-US").LCID);
                            ushort num = GetSystemDefaultLangID();
                            string text5 = fontFamily.GetName(num);
                            logger.LogInformation("loaded font: name:{name}, cnName: {cnName}, localName:{localName}, localLanId:{localLanId}, fontId:{fontId}", fontFamily.Name, text3, text5, num, text);
                            // Only the first font with a given zh-CN name is registered; a later
                            // one is left out of all four maps, Id2Names included, so it is tried
                            // again on the next call.
                            if (!fontLanguageDictCn2Local.ContainsKey(text3))
                            {
                                fontLanguageDictCn2Local.Add(text3, text5);
                                fontLanguageDictLocal2Cn.Add(text5, text3);
                                fontLanguageDictLocal2Id.Add(text5, text);
                                fontLanguageDictId2Names.Add(text, (text3, text4, text5));
                            }
                        }
                    }
                }
            }
        }

        public void LoadSystemFonts(OPBaseFontInfo fontInfo)
        {
            LoadSystemFonts(new List<OPBaseFontInfo> { fontInfo });
        }

        public void LoadSystemFonts(List<OPBaseFontInfo> fontInfos)
        {
            new InstalledFontCollection().Dispose();
            foreach (OPBaseFontInfo current in fontInfos)
            {
                if (!fontLanguageDictId2Names.ContainsKey(current.Id))
                {
                    FontFamily fontFamily = null;
                    // The info's Name may be either the zh-CN or the en-US family name; zh-CN is
                    // tried first.
                    if (systemFontDictCn2Family.ContainsKey(current.Name))
                    {
                        fontFamily = systemFontDictCn2Family[current.Name];
                    }
                    else if (systemFontDictEn2Family.ContainsKey(current.Name))
                    {
                        fontFamily = systemFontDictEn2Family[current.Name];
                    }
                    if (fontFamily != null && !fontLanguageDictId2Names.ContainsKey(current.Id))
                    {
                        string name = fontFamily.GetName(System.Globalization.CultureInfo.GetCultureInfo("zh-CN").LCID);
                        string name2 = fontFamily.GetName(System.Globalization.CultureInfo.GetCultureInfo("en-US").LCID);
                        ushort num = GetSystemDefaultLangID();
                        string name3 = fontFamily.GetName(num);
                        // As in LoadFonts the name maps take only the first font with a given
                        // Chinese name, so an id naming a family already present does not make Add
                        // throw; the id itself still gets its names.
                        if (!fontLanguageDictCn2Local.ContainsKey(name))
                        {
                            fontLanguageDictCn2Local.Add(name, name3);
                            fontLanguageDictLocal2Cn.Add(name3, name);
                            fontLanguageDictLocal2Id.Add(name3, current.Id);
                        }
                        fontLanguageDictId2Names.Add(current.Id, (name, name2, name3));
                    }
                }
            }
        }

        /// <summary>
        /// Accepts a zh-CN name, a font id or a system-language name, tried in that order, and
        /// returns the zh-CN name or an empty string. Example: after id "x" loads with names ("黑体",
        /// "SimHei", "SimHei"), both "x" and "SimHei" give "黑体".
        /// </summary>
        public string GetCNFontName(string key)
        {
            if (fontLanguageDictCn2Local.ContainsKey(key))
            {
                return key;
            }
            if (fontLanguageDictId2Names.ContainsKey(key))
            {
                return fontLanguageDictId2Names[key].Item1;
            }
            if (fontLanguageDictLocal2Cn.ContainsKey(key))
            {
                return fontLanguageDictLocal2Cn[key];
            }
            return string.Empty;
        }

        /// <summary>
        /// Only font ids are looked up; unknown ids give an empty string.
        /// </summary>
        public string GetENFontName(string fontId)
        {
            if (fontLanguageDictId2Names.ContainsKey(fontId))
            {
                return fontLanguageDictId2Names[fontId].Item2;
            }
            return string.Empty;
        }

        public string GetFontIdByLocalName(string name)
        {
            if (fontLanguageDictLocal2Id.ContainsKey(name))
            {
                return fontLanguageDictLocal2Id[name];
            }
            return string.Empty;
        }

        public List<string> GetLocalNonExistentFontIds(List<string> fontIds)
        {
            // Any file in the font directory counts by its name without extension, whatever the
            // extension. Example: files a.ttf and b.png with ids [a, b, c] give [c]; Except also
            // drops duplicate ids.
            List<string> list = Directory.GetFiles(directoryService.CreateFontDirectoryIfNotExist()).Select(Path.GetFileNameWithoutExtension).ToList();
            return fontIds.Except(list).ToList();
        }

        /// <summary>
        /// Returns the ids whose Name matches neither installed-family dictionary; results are
        /// complete only after InitSystemFonts has finished.
        /// </summary>
        public List<string> GetSystemNonExistentFontIds(List<OPBaseFontInfo> fontInfos)
        {
            return (from f in fontInfos
                    where !systemFontDictCn2Family.ContainsKey(f.Name) && !systemFontDictEn2Family.ContainsKey(f.Name)
                    select f.Id).ToList();
        }

        public List<string> GetSystemNonExistentFontIds(List<OPFontInfoInFile> fontInfos)
        {
            return (from f in fontInfos
                    where !systemFontDictCn2Family.ContainsKey(f.Name) && !systemFontDictEn2Family.ContainsKey(f.Name)
                    select f.Id).ToList();
        }

        /// <summary>
        /// Mirrors GetCNFontName: a system-language name is returned as is, then font ids and zh-CN
        /// names are translated; unknown keys give an empty string.
        /// </summary>
        public string GetLocalFontName(string key)
        {
            if (fontLanguageDictLocal2Cn.ContainsKey(key))
            {
                return key;
            }
            if (fontLanguageDictId2Names.ContainsKey(key))
            {
                return fontLanguageDictId2Names[key].Item3;
            }
            if (fontLanguageDictCn2Local.ContainsKey(key))
            {
                return fontLanguageDictCn2Local[key];
            }
            return string.Empty;
        }

        public ushort GetSystemLangID()
        {
            return GetSystemDefaultLangID();
        }

        /// <summary>
        /// Replaces cloudFonts with whatever the API returns, null included, and starts an image
        /// pass only for a non-empty list; errors are logged, not thrown, and the task is not
        /// awaited.
        /// </summary>
        private void GetCloudFontsAsync()
        {
            Task.Run(async () =>
            {
                try
                {
                    string path = Path.Combine(fontImageDirectory, CloudFontListName);
                    List<ThemeFontContent> list = await apiService.GetCloudFontsAsync().ConfigureAwait(false);
                    cloudFonts = list;
                    if (cloudFonts != null && cloudFonts.Count != 0)
                    {
                        SearchCloudFont();
                    }
                }
                catch (Exception ex)
                {
                    logger.LogError(ex, "GetCloudFontsAsync", Array.Empty<object>());
                }
            });
        }

        private void SearchCloudFont()
        {
            Task.Run(async () =>
            {
                // Wait(0) does not block: if another pass holds the semaphore, this one ends at
                // once.
                if (semaphore.Wait(0))
                {
                    try
                    {
                        List<Task> tasks = new List<Task>();
                        if (cloudFonts != null)
                        {
                            foreach (ThemeFontContent font in cloudFonts)
                            {
                                tasks.Add(Task.Run(async () =>
                                {
                                    try
                                    {
                                        if (!string.IsNullOrEmpty(font.ImageUrl))
                                        {
                                            // An ImagePath that is empty or resolves outside the
                                            // font image directory is replaced by that directory
                                            // plus the file name of ImageUrl. Example: a URL
                                            // ending in /img/a.png gives
                                            // <fontImageDirectory>\a.png.
                                            if (string.IsNullOrEmpty(font.ImagePath) || !IsInFontImageDirectory(font.ImagePath))
                                            {
                                                string fileName = Path.GetFileName(font.ImageUrl);
                                                string imagePath = Path.Combine(fontImageDirectory, fileName);
                                                font.ImagePath = imagePath;
                                            }
                                            // Downloads only into the directory, and only when the
                                            // image is not already on disk.
                                            if (IsInFontImageDirectory(font.ImagePath) && !File.Exists(font.ImagePath))
                                            {
                                                MemoryStream memoryStream = await apiService.GetStreamAsync(font.ImageUrl).ConfigureAwait(false);
                                                try
                                                {
                                                    // The stream is decoded and saved again as an image
                                                    // file; the stream is disposed whether or not this
                                                    // succeeds.
                                                    using (Image image = Image.FromStream(memoryStream))
                                                    {
                                                        image.Save(font.ImagePath);
                                                    }
                                                }
                                                finally
                                                {
                                                    if (memoryStream != null)
                                                    {
                                                        ((IDisposable)memoryStream).Dispose();
                                                    }
                                                }
                                            }
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        // Each font's errors are logged here, so one failed
                                        // download does not fault the other tasks or WhenAll.
                                        logger.LogError(ex, "fontImageUrl:" + font.ImageUrl, Array.Empty<object>());
                                    }
                                }));
                            }
                            // The list, with the ImagePaths rewritten above, is saved after all
                            // downloads end so the next construction loads it; the semaphore is
                            // released only after this write.
                            await Task.WhenAll(tasks).ContinueWith(delegate
                            {
                                File.WriteAllText(Path.Combine(fontImageDirectory, CloudFontListName), JsonConvert.SerializeObject(cloudFonts));
                            });
                        }
                    }
                    finally
                    {
                        semaphore.Release();
                    }
                }
            });
        }

        private Task GetSystemFonts()
        {
            return Task.Run(delegate ()
            {
                InstalledFontCollection installedFontCollection = new InstalledFontCollection();
                foreach (FontFamily fontFamily in installedFontCollection.Families)
                {
                    // Each family is recorded by Name and by neutral-language name (LCID 0), so
                    // either form is found in SystemFontsSet.
                    systemFontsSet.Add(fontFamily.Name);
                    systemFontsSet.Add(fontFamily.GetName(0));
                    if (fontLanguageDict.ContainsKey(fontFamily.Name))
                    {
                        fontLanguageDict[fontFamily.Name] = fontFamily.GetName(0);
                    }
                    else
                    {
                        fontLanguageDict.Add(fontFamily.Name, fontFamily.GetName(0));
                    }
                    string name = fontFamily.GetName(System.Globalization.CultureInfo.GetCultureInfo("zh-CN").LCID);
                    string name2 = fontFamily.GetName(System.Globalization.CultureInfo.GetCultureInfo("en-US").LCID);
                    // Uses indexer assignment rather than Add, so families sharing a localized
                    // name overwrite each other instead of throwing.
                    systemFontDictCn2Family[name] = fontFamily;
                    systemFontDictEn2Family[name2] = fontFamily;
                }
            });
        }

        private bool IsInFontImageDirectory(string path)
        {
            // A trailing separator is added so a sibling folder sharing the prefix does not match:
            // a base of C:\f\Fonts becomes C:\f\Fonts\, and C:\f\Fonts2\a.png is rejected.
            // GetFullPath resolves .. segments first, and the comparison ignores case.
            string baseDirectory = Path.GetFullPath(fontImageDirectory);
            if (!baseDirectory.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal))
            {
                baseDirectory += Path.DirectorySeparatorChar;
            }
            return Path.GetFullPath(path).StartsWith(baseDirectory, StringComparison.OrdinalIgnoreCase);
        }

        private FontFamily AddFontFile(string fontFilePath)
        {
            // The family added by the file is found by comparing names before and after
            // AddFontFile; null means no new family name appeared.
            HashSet<string> hashSet = privateFontCollection.Families.Select(f => f.Name).ToHashSet<string>();
            privateFontCollection.AddFontFile(fontFilePath);
            foreach (FontFamily fontFamily in privateFontCollection.Families)
            {
                if (!hashSet.Contains(fontFamily.Name))
                {
                    return fontFamily;
                }
            }
            return null;
        }
    }
}
