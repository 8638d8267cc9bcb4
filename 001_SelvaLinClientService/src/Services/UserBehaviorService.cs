/*
 * Collects, for each user hive under HKEY_USERS, the load state and load count of an Office add-in
 * in PowerPoint, Word and Excel, plus the program that opens .pptx, .docx and .xlsx files. The
 * result goes to UserBehaviorList and a JSON file in the common config folder. The constructor
 * seeds the list from that file, and Start runs one collection at once on a worker thread and then
 * one every eight hours. Every registry read swallows its errors and falls back to -1 or an empty
 * string, so one missing key does not stop the rest.
 */
using Microsoft.Win32;
using Newtonsoft.Json;
using SelvaLin.Client.Common.Utils;
using SelvaLin.Client.Service.Extensions;
using SelvaLin.Client.Service.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Timers;

namespace SelvaLin.Client.Service.Services
{
    /// <summary>
    /// 获取当前用户的插件加载状态、加载次数、默认应用程序路径
    /// </summary>
    public class UserBehaviorService
    {
        private Timer _timer;

        /// <summary>
        /// The file has no extension but holds the list serialized as JSON.
        /// </summary>
        private readonly string userBehaviorPath = System.IO.Path.Combine(CommonExtension.GetCommonConfigPath(), "userBehavior");

        /// <summary>
        /// Keeps SIDs with at least four numbers, e.g. S-1-5-21-1-2-3-1001, and drops short ones
        /// such as S-1-5-18 as well as names like .DEFAULT or ones ending in _Classes.
        /// </summary>
        private readonly string _sIDPattern = @"^S-\d+-\d+(-\d+){2,}$";

        public UserBehaviorService()
        {
            // A missing or unreadable file yields an empty list.
            UserBehaviorList = LoadUserBehavior();
        }

        /// <summary>
        /// Replaced as a whole by each non-empty collection pass and never modified in place.
        /// </summary>
        public List<UserBehavior> UserBehaviorList { get; private set; }

        public void Start()
        {
            // The first pass runs on a thread-pool thread so Start returns at once; the timer is
            // enabled only after that pass finishes, so the eight-hour interval counts from then.
            _timer = new Timer(TimeSpan.FromHours(8).TotalMilliseconds);
            System.Threading.Tasks.Task.Run(() =>
            {
                OnTimedEvent(null, null);
                _timer.Elapsed += OnTimedEvent;
                _timer.AutoReset = true;
                _timer.Enabled = true;
            });
        }

        private void GetUsersBehavior()
        {
            var sIDList = GetUsersSIDList();
            var userBehaviorList = new List<UserBehavior>();

            foreach (var sid in sIDList)
            {
                var userBehavior = new UserBehavior
                {
                    SID = sid,
                    PowerPNTBehavior = new UserApplicationBehavior
                    {
                        AddinLoadBehavior = GetAddinLoadBehavior("PowerPoint", sid),
                        AddinLoadCount = GetAddinLoadCount("PowerPoint", sid),
                        DefaultApplication = GetDefaultApplication(".pptx", sid)
                    },
                    WordBehavior = new UserApplicationBehavior
                    {
                        AddinLoadBehavior = GetAddinLoadBehavior("Word", sid),
                        AddinLoadCount = GetAddinLoadCount("Word", sid),
                        DefaultApplication = GetDefaultApplication(".docx", sid)
                    },
                    ExcelBehavior = new UserApplicationBehavior
                    {
                        AddinLoadBehavior = GetAddinLoadBehavior("Excel", sid),
                        AddinLoadCount = GetAddinLoadCount("Excel", sid),
                        DefaultApplication = GetDefaultApplication(".xlsx", sid)
                    }
                };

                userBehaviorList.Add(userBehavior);
            }

            // A pass that finds no SIDs keeps the previous list and file rather than overwriting
            // them with nothing.
            if (userBehaviorList.Count > 0)
            {
                UserBehaviorList = userBehaviorList;
                SaveUserBehavior();
            }
        }

        private List<UserBehavior> LoadUserBehavior()
        {
            try
            {
                if (!System.IO.File.Exists(userBehaviorPath))
                {
                    return new List<UserBehavior>();
                }

                var str = System.IO.File.ReadAllText(userBehaviorPath);
                var userBehaviorList = JsonConvert.DeserializeObject<List<UserBehavior>>(str);
                return userBehaviorList;
            }
            catch
            {
                return new List<UserBehavior>();
            }
        }

        private void SaveUserBehavior()
        {
            try
            {
                // Write failures are ignored; the in-memory list has already been replaced, so it
                // and the file can differ until the next successful pass.
                FileHelper.WriteAllText(userBehaviorPath, JsonConvert.SerializeObject(UserBehaviorList));
            }
            catch 
            { 
            }
        }

        /// <summary>
        /// 获取注册表中本机用户的 SID 列表
        /// </summary>
        /// <returns></returns>
        private List<string> GetUsersSIDList()
        {
            try
            {
                var result = Registry.Users.GetSubKeyNames()
                    .Where(x => Regex.IsMatch(x, _sIDPattern))
                    .ToList();

                return result;
            }
            catch { }

            return new List<string>();
        }

        /// <summary>
        /// 获取指定程序的插件加载状态
        /// </summary>
        private int GetAddinLoadBehavior(string application, string sid)
        {
            try
            {
                using (var addinRegistryKey = Registry.Users.OpenSubKey(sid + @"\SOFTWARE\Microsoft\Office\" + application + @"\Addins\IxraDex"))
                {
                    // When the key is missing, OpenSubKey returns null and GetValue throws, which
                    // is caught below, so -1 means no key or no value; a value that is not a DWORD
                    // fails the cast and also gives -1.
                    return (int)addinRegistryKey.GetValue("LoadBehavior", -1);
                }
            }
            catch { }

            return -1;
        }

        /// <summary>
        /// 获取指定程序的插件加载次数
        /// </summary>
        private int GetAddinLoadCount(string application, string sid)
        {
            try
            {
                using (var addinLoadCountRegistryKey = Registry.Users.OpenSubKey(sid + @"\SOFTWARE\Microsoft\Office\" + application + @"\AddinsData\IxraDex"))
                {
                    var loadCount = (int)addinLoadCountRegistryKey.GetValue("LoadCount", -1);
                    return loadCount;
                }
            }
            catch { }

            return -1;
        }

        /// <summary>
        /// 获取指定扩展名文件的默认程序的ProgId
        /// </summary>
        private string GetDefaultApplicationProgIdFromUserChoice(string extension, string sid)
        {
            try
            {
                using (var userChoiceRegistryKey = Registry.Users.OpenSubKey(sid + @"\SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\FileExts\" + extension + @"\UserChoice"))
                {
                    // Unlike the add-in readers, a missing UserChoice key is handled by the null
                    // check and gives null, which the caller treats like an empty string.
                    var progId = (string)userChoiceRegistryKey?.GetValue("ProgId", string.Empty);
                    return progId;
                }
            }
            catch { }

            return string.Empty;
        }

        private string GetDefaultApplicationProgIdFromOpenWithProgids(string extension, string sid)
        {
            try
            {
                using (var openWithProgidsRegistryKey = Registry.Users.OpenSubKey(sid + @"\SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\FileExts\" + extension + @"\OpenWithProgids"))
                {
                    var valueNames = openWithProgidsRegistryKey.GetValueNames();
                    // Only a list with exactly one ProgId is used; with none or several, no single
                    // program can be picked and an empty string is returned.
                    var progId = valueNames.Count() == 1 ? valueNames[0] : string.Empty;
                    return progId;
                }
            }
            catch { }

            return string.Empty;
        }

        /// <summary>
        /// 获取指定ProgId的默认程序的安装路径
        /// </summary>
        private string GetDefaultApplicationInstallationPath(string progId)
        {
            try
            {
                // Reads the default value of the ProgId's open command under HKEY_CLASSES_ROOT,
                // e.g. "C:\Apps\app.exe" "%1".
                using (var result = Registry.ClassesRoot.OpenSubKey(progId + @"\shell\open\command"))
                {
                    var value = (string)result.GetValue("", string.Empty);
                    if (string.IsNullOrWhiteSpace(value))
                    {
                        return string.Empty;
                    }

                    // A quoted command yields the text up to the closing quote, e.g. "C:\Program
                    // Files\App\app.exe" "%1" gives C:\Program Files\App\app.exe; an unquoted one
                    // is cut at the first space; a missing closing quote makes Substring throw,
                    // which gives an empty string.
                    if (value[0] == '"')
                    {
                        value = value.TrimStart('"');
                        value = value.Substring(0, value.IndexOf("\""));
                    }
                    else if (value.Contains(" "))
                    {
                        value = value.Substring(0, value.IndexOf(" "));
                    }

                    return value;
                }
            }
            catch { }

            return string.Empty;
        }

        /// <summary>
        /// 获取指定扩展名文件的默认程序的安装路径
        /// </summary>
        private string GetDefaultApplication(string extension, string sid)
        {
            // The UserChoice ProgId is tried first, and OpenWithProgids is read only when it
            // yields nothing.
            var progId = GetDefaultApplicationProgIdFromUserChoice(extension, sid);
            if (string.IsNullOrWhiteSpace(progId))
            {
                progId = GetDefaultApplicationProgIdFromOpenWithProgids(extension, sid);
            }

            if (string.IsNullOrWhiteSpace(progId))
            {
                return string.Empty;
            }

            return GetDefaultApplicationInstallationPath(progId);
        }

        /// <summary>
        /// Start calls this once directly with null arguments, and the timer calls it on each tick
        /// after that; the arguments are not used.
        /// </summary>
        private void OnTimedEvent(object sender, ElapsedEventArgs e)
        {
            GetUsersBehavior();
        }
    }
}
