/*
 * Static helpers shared by the add-in: Windows registry reads (machine id, Edge version and path,
 * Office and system theme, App Paths, product source, VSTO manifest and installer), file and
 * folder probes, AES string encryption, collision-free file and folder naming, RGB to BGR colour
 * packing, ribbon Tag parsing, and small string and URL helpers. The registry readers catch every
 * exception and return their starting value, so callers never see an exception from them. The
 * three naming helpers share one scheme: collect existing 'name (n)' entries with an escaped
 * regex, then try suffixes 1 to n+5 until one is free; the two disk-based ones build that set
 * through the private helpers at the end.
 */
using Microsoft.Win32;
using Newtonsoft.Json;
using NLog;
using SelvaLin.Client.AddIn.Common.Exceptions;
using SelvaLin.Client.AddIn.Common.Models;
using SelvaLin.Client.AddIn.Common.Models.Enums;
using System;
using System.Collections.Generic;
using System.Drawing.Text;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web;
using Microsoft.Office.Core;

namespace SelvaLin.Client.AddIn.Common.AddIn
{
    /// <summary>
    /// Every member is static and the class holds no fields, so calls share no state.
    /// </summary>
    public class Utils
    {
        /// <summary>
        /// set focus to window with the passed handle
        /// </summary>
        /// <param name="hwnd"></param>
        /// <returns></returns>
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        public static extern System.IntPtr SetFocus(System.IntPtr hwnd);

        /// <summary>
        /// 获取时间戳（年月日时分秒）
        /// </summary>
        public static string GetCurrentTimeStamp()
        {
            // Local time on a 24-hour clock, 14 digits with no separators, so the strings sort
            // chronologically as text.
            return DateTime.Now.ToString("yyyyMMddHHmmss");
        }

        /// <summary>
        /// 获取Client ID
        /// 部份机器无法存取控制权限
        /// </summary>
        /// <returns></returns>
        public static string GetDeviceUniqueId()
        {
            // Stays empty when the lookup throws, for example when the Cryptography key cannot be
            // opened and hardwareKey is null.
            string machineGuid = string.Empty;

            try
            {
                // On a 64-bit OS the 64-bit registry view is opened explicitly, so a 32-bit
                // process is not redirected to WOW6432Node.
                if (Environment.Is64BitOperatingSystem)
                {
                    //支持64位系统
                    using (RegistryKey key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                    {
                        using (RegistryKey hardwareKey = key.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                        {
                            // 'default' comes back when the key opens but has no MachineGuid
                            // value.
                            machineGuid = (string)hardwareKey.GetValue("MachineGuid", "default");
                        }
                    }
                }
                else
                {
                    //不支持64位系统
                    machineGuid = (string)Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Cryptography", "MachineGuid", "default");
                }
            }
            catch
            {
            }

            return machineGuid;
        }

        public static string GetEdgeVersion()
        {
            string version = string.Empty;
            try
            {
                //exp
                //"Windows Registry Editor Version 5.00
                //[HKEY_CURRENT_USER\Software\Microsoft\Edge\BLBeacon]
                //„version" = "100.0.1185.39"
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Edge\BLBeacon"))
                {
                    // A missing BLBeacon key leaves key null, so this line throws into the empty
                    // catch and the result stays empty; a missing value yields 'default'.
                    version = (string)key.GetValue("version", "default");
                }
            }
            catch
            {
            }

            return version;
        }

        /// <summary>
        /// 解析Query String转Dictionary
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public static Dictionary<string, string> ToQueryDictionary(string value)
        {
            Dictionary<string, string> result = new Dictionary<string, string>();

            // ParseQueryString URL-decodes names and values; a null value throws
            // ArgumentNullException, which is not caught here.
            var query = HttpUtility.ParseQueryString(value);
            foreach (string key in query.AllKeys)
            {
                // Key-less parts such as "a" in "a&b=1" come through under a null key, which the
                // Dictionary indexer throws on; each is a name without a value, as a browser reads it.
                if (key == null)
                {
                    foreach (string name in query.GetValues(key))
                    {
                        result[name] = string.Empty;
                    }
                    continue;
                }
                // A name repeated in the query arrives as one comma-joined value, so 'a=1&a=2'
                // gives a = '1,2'.
                result[key] = query[key];
            }
            return result;
        }

        /// <summary>
        /// 获取Edge浏览器安装路径
        /// msedge.exe
        /// </summary>
        /// <returns></returns>
        public static string GetEdgeInstallationPath()
        {
            string edgePath = string.Empty;
            try
            {
                using (RegistryKey key = Registry.ClassesRoot.OpenSubKey(@"MSEdgeHTM\shell\open\command"))
                {
                    // GetValue(null) reads the key's default value, the shell command line
                    // registered for opening this class.
                    string path = (string)key.GetValue(null, "default");

                    // A blank value is returned unchanged, bypassing edgePath.
                    if (string.IsNullOrWhiteSpace(path))
                    {
                        return path;
                    }

                    // A quoted command keeps only the text inside the first pair of quotes:
                    // '"C:\E\msedge.exe" --a %1' gives C:\E\msedge.exe; with no closing quote
                    // IndexOf returns -1, Substring throws, and the catch returns empty.
                    if (path[0] == '"')
                    {
                        path = path.TrimStart('"');
                        path = path.Substring(0, path.IndexOf('"'));
                    }
                    else if (path.Contains(" "))
                    {
                        // Unquoted, everything from the first space on is dropped:
                        // 'C:\E\msedge.exe --a' becomes 'C:\E\msedge.exe'.
                        path = path.Substring(0, path.IndexOf(' '));
                    }

                    edgePath = path;
                }
            }
            catch
            {
            }

            return edgePath;
        }

        /// <summary>
        /// 获取Addin的当前路径
        /// </summary>
        /// <returns></returns>
        public static string GetExecutingAssemblyDirectory()
        {
            // CodeBase is used rather than Location, which would point at the shadow copy when
            // assemblies are shadow-copied.
            UriBuilder uriBuilder = new UriBuilder(System.Reflection.Assembly.GetExecutingAssembly().CodeBase);
            // CodeBase is a file URI, so its path is escaped; UnescapeDataString turns %20 back
            // into spaces before the folder is taken.
            return System.IO.Path.GetDirectoryName(Uri.UnescapeDataString(uriBuilder.Path));
        }

        /// <summary>
        /// 获取主题
        /// </summary>
        /// <param name="version"></param>
        /// <returns></returns>
        public static int GetOfficeTheme(string version)
        {
            // Returns 5 when the Common key is absent or the read throws, for example when the
            // stored value is not an int and the cast fails; returns 1 when the key exists but has
            // no 'UI Theme' value.
            int uiTheme = 5;
            // version is used verbatim as one key segment, so it must match the folder name under
            // Software\Microsoft\Office exactly.
            string subkeypath = "Software\\Microsoft\\Office\\" + version + "\\Common";
            string name = "UI Theme";

            try
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(subkeypath, false))
                {
                    if (key != null)
                    {
                        uiTheme = (int)key.GetValue(name, 1);
                    }
                }
            }
            catch (Exception)
            {
            }

            return uiTheme;
        }

        /// <summary>
        /// 获取应用程序安装路径
        /// </summary>
        /// <param name="processName"></param>
        /// <returns></returns>
        public static string GetWindowsAppInstallationPath(string processName)
        {
            string installPath = string.Empty;
            // processName is appended as the subkey name, so it must match the registered key,
            // e.g. 'msedge.exe' with its extension.
            string key = @"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\" + processName;

            try
            {
                // Lookup order is HKLM, then HKCU, then the WOW6432Node path in HKLM and then
                // HKCU; the first key found wins.
                RegistryKey rk = Registry.LocalMachine.OpenSubKey(key, false) ??
                                 Registry.CurrentUser.OpenSubKey(key, false);

                if (rk == null)
                {
                    key = @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\App Paths\" + processName;
                    rk = Registry.LocalMachine.OpenSubKey(key, false) ??
                         Registry.CurrentUser.OpenSubKey(key, false);

                    if (rk != null)
                    {
                        // The default value holds the path; if it is absent the result is empty.
                        installPath = (string)rk.GetValue(null, string.Empty);
                    }
                }
                else
                {
                    installPath = (string)rk.GetValue(null, string.Empty);
                }

                // Disposes whichever key was opened; a null rk is skipped.
                rk?.Dispose();
            }
            catch (Exception)
            {
            }

            return installPath;
        }

        /// <summary>
        /// 获取产品来源
        /// </summary>
        /// <returns></returns>
        public static string GetProductSource()
        {
            //Windows Registry Editor Version 5.00

            //[HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Uninstall\MSSelvaLin]
            //"ProductSource" = "SelvaLin.Addins.exe"
            string source = string.Empty;
            try
            {
                // Opens the 64-bit view of HKCU. A missing Uninstall subkey gives a null key, so
                // the GetValue call throws and the catch leaves the result empty, while a missing
                // ProductSource value yields 'default'.
                using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64))
                {
                    using (RegistryKey key = baseKey.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\MSSelvaLin"))
                    {
                        source = (string)key.GetValue("ProductSource", "default");
                    }
                }
            }
            catch
            {
            }

            return source;
        }

        public static int GetSystemMode()
        {
            // Returns 0 when the Personalize key is absent or the read fails, 1 when the key
            // exists without AppsUseLightTheme, and otherwise the stored DWORD.
            int accentColor = 0;

            //Windows Registry Editor Version 5.00
            //[HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Themes\Personalize]
            //„AppsUseLightTheme the dark mode“ = dword:00000000
            //„AppsUseLightTheme the light mode“ = dword:00000001
            string subkeypath = @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize";
            string name = "AppsUseLightTheme";

            try
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(subkeypath, false))
                {
                    if (key != null)
                    {
                        accentColor = (int)key.GetValue(name, 1);
                    }
                }
            }
            catch (Exception)
            {
            }

            return accentColor;
        }

        //Windows Registry Editor Version 5.00

        //[HKEY_CURRENT_USER\Software\Microsoft\Office\PowerPoint\Addins\SelvaLin.AddIn]
        //"Description"="SelvaLin.AddIn"
        //"FriendlyName"="SelvaLin.AddIn"
        //"LoadBehavior"=dword:00000003
        //"Manifest"="file:///C:/Users/<user>/AppData/Local/SelvaLinAddIn/appmanifest.bak/SelvaLinAddIn.vsto|vstolocal"
        /// <summary>
        /// 获取插件的VSTO路径
        /// </summary>
        /// <param name="productName"></param>
        /// <returns></returns>
        public static string GetAddinVSTOManifestUrl(string productName)
        {
            string value = string.Empty;
            // Registry.GetValue returns null when the Addins\{productName} key does not exist and
            // 'default' when it exists without a Manifest value; productName is inserted as the
            // key name without escaping.
            try
            { value = (string)Registry.GetValue($@"HKEY_CURRENT_USER\Software\Microsoft\Office\PowerPoint\Addins\{productName}", "Manifest", "default"); }
            catch
            {
            }

            return value;
        }

        /// <summary>
        /// 获取VSTO安装路径
        /// </summary>
        public static string GetVSTOInstallerPath()
        {
            string regValue = string.Empty;
            try
            {
                if (Environment.Is64BitOperatingSystem)
                {
                    //支持64位系统
                    using (RegistryKey key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                    {
                        // On a 64-bit OS the WOW6432Node subkey is named explicitly through the
                        // 64-bit view, which reaches the 32-bit registration; a missing key makes
                        // hardwareKey null, the call throws, and the result stays empty.
                        using (RegistryKey hardwareKey = key.OpenSubKey(@"SOFTWARE\WOW6432Node\Microsoft\VSTO Runtime Setup\v4"))
                        {
                            regValue = (string)hardwareKey.GetValue("InstallerPath", "default");
                        }
                    }
                }
                else
                {
                    //不支持64位系统
                    regValue = (string)Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\VSTO Runtime Setup\v4", "InstallerPath", "default");
                }
            }
            catch
            {
            }

            return regValue;
        }

        /// <summary>
        /// 获取系统中已安装的所有字体
        /// </summary>
        /// <returns></returns>
        public static HashSet<string> GetSystemFonts()
        {
            var fontSet = new HashSet<string>();
            InstalledFontCollection insfonts = new InstalledFontCollection();
            foreach (var fmily in insfonts.Families)
            {
                // The default HashSet comparer is case-sensitive, so lookups must use the exact
                // family-name casing.
                fontSet.Add(fmily.Name);
            }

            return fontSet;
        }

        public static bool IsDiskHasSpace(string fullPath)
        {
            long freespace = 0;
            // The path root drives the drive match: 'C:\docs\a.pptx' gives 'C:\', which equals
            // DriveInfo.Name for drive C.
            string pathRoot = System.IO.Path.GetPathRoot(fullPath);

            System.IO.FileInfo info = new System.IO.FileInfo(fullPath);
            // This is the size of the existing file at fullPath; FileInfo.Length throws
            // FileNotFoundException if no file is there, and that is not caught.
            long fileLength = info.Length;
            System.IO.DriveInfo[] list = System.IO.DriveInfo.GetDrives();
            // If no drive name equals the root, as with a UNC root such as '\\server\share',
            // freespace stays 0 and the result is false.
            foreach (var item in list)
            {
                if (string.Equals(item.Name, pathRoot, StringComparison.OrdinalIgnoreCase))
                {
                    freespace = item.TotalFreeSpace;
                    break;
                }
            }

            // The comparison is strict, so a file exactly as large as the free space counts as not
            // fitting.
            return fileLength < freespace;
        }

        /// <summary>
        /// 判断目录是否可写
        /// </summary>
        /// <param name="dirPath"></param>
        /// <param name="throwIfFails"></param>
        /// <returns></returns>
        public static bool IsDirectoryWritable(string dirPath, bool throwIfFails = false)
        {
            // A missing directory returns false even when throwIfFails is true.
            if (!System.IO.Directory.Exists(dirPath))
            {
                return false;
            }

            try
            {
                // Creating a random-named file with a 1-byte buffer and DeleteOnClose proves write
                // access; the file is removed when the stream is disposed, so the folder is left
                // unchanged.
                using (System.IO.FileStream testStream = System.IO.File.Create(System.IO.Path.Combine(dirPath, System.IO.Path.GetRandomFileName()), 1, System.IO.FileOptions.DeleteOnClose))
                {
                }

                return true;
            }
            catch
            {
                if (throwIfFails)
                {
                    // A bare throw keeps the original exception and stack, e.g.
                    // UnauthorizedAccessException, for callers that asked for it.
                    throw;
                }

                return false;
            }
        }

        /// <summary>
        /// AES加密
        /// </summary>
        /// <param name="text"></param>
        /// <param name="password"></param>
        /// <param name="iv">The length of the IV must equal the block size of this symmetric algorithm.</param>
        /// <returns></returns>
        public static byte[] AESEncrypt(string text, string password, string iv)
        {
            // The output carries no IV, so decrypting needs the same password and iv passed to
            // AESDecrypt.
            byte[] encrypted;

            using (System.Security.Cryptography.Aes aes = System.Security.Cryptography.Aes.Create())
            {
                // The key is the UTF-8 bytes of password, which must total 16, 24 or 32 bytes or
                // the setter throws CryptographicException; a 16-character ASCII password gives
                // AES-128, while a non-ASCII character takes more than one byte.
                aes.Key = System.Text.Encoding.UTF8.GetBytes(password);
                // iv must encode to 16 bytes, the AES block size.
                aes.IV = System.Text.Encoding.UTF8.GetBytes(iv);

                //Create an encryptor to perform the stream transform.
                System.Security.Cryptography.ICryptoTransform encryptor = aes.CreateEncryptor(aes.Key, aes.IV);

                //Create the streams used for encryption.
                using (System.IO.MemoryStream msEncrypt = new System.IO.MemoryStream())
                {
                    // Aes.Create defaults apply, CBC mode with PKCS7 padding, so the output is the
                    // UTF-8 length rounded up to the next multiple of 16, with a full extra block
                    // when the input is already aligned: 16 bytes in, 32 out.
                    using (System.Security.Cryptography.CryptoStream csEncrypt = new System.Security.Cryptography.CryptoStream(msEncrypt, encryptor, System.Security.Cryptography.CryptoStreamMode.Write))
                    {
                        using (System.IO.StreamWriter swEncrypt = new System.IO.StreamWriter(csEncrypt))
                        {
                            //Write all data to the stream.
                            swEncrypt.Write(text);
                        }

                        // ToArray runs only after the StreamWriter is disposed, which closes the
                        // CryptoStream and writes the final padded block; reading earlier would
                        // miss that block. MemoryStream.ToArray still works after the stream is
                        // closed.
                        encrypted = msEncrypt.ToArray();
                    }
                }
            }

            // Return the encrypted bytes from the memory stream.
            return encrypted;
        }

        /// <summary>
        /// AES解密
        /// </summary>
        /// <param name="text"></param>
        /// <param name="password"></param>
        /// <param name="iv"></param>
        /// <returns></returns>
        public static string AESDecrypt(byte[] text, string password, string iv)
        {
            string plaintext = string.Empty;

            using (System.Security.Cryptography.Aes aes = System.Security.Cryptography.Aes.Create())
            {
                // password and iv must match the ones used by AESEncrypt; a different key usually
                // fails PKCS7 padding removal with a CryptographicException instead of returning
                // text.
                aes.Key = System.Text.Encoding.UTF8.GetBytes(password);
                aes.IV = System.Text.Encoding.UTF8.GetBytes(iv);

                //Create a decryptor to perform the stream transform.
                System.Security.Cryptography.ICryptoTransform decryptor = aes.CreateDecryptor(aes.Key, aes.IV);

                //Create the streams used for decryption.
                using (System.IO.MemoryStream msDecrypt = new System.IO.MemoryStream(text))
                {
                    using (System.Security.Cryptography.CryptoStream csDecrypt = new System.Security.Cryptography.CryptoStream(msDecrypt, decryptor, System.Security.Cryptography.CryptoStreamMode.Read))
                    {
                        // The StreamReader decodes as UTF-8 by default, the same encoding the
                        // StreamWriter used on the encrypt side.
                        using (System.IO.StreamReader srDecrypt = new System.IO.StreamReader(csDecrypt))
                        {
                            //Read all data from the stream.
                            plaintext = srDecrypt.ReadToEnd();
                        }
                    }
                }
            }

            return plaintext;
        }

        /// <summary>
        /// 获取增加数字后的文件名
        /// </summary>
        /// <param name="filePath"></param>
        /// <returns></returns>
        public static string GetNewFileNameIfFileExists(string filePath)
        {
            // A path that does not exist is returned unchanged, so the common case costs a single
            // File.Exists.
            if (!System.IO.File.Exists(filePath))
            {
                return filePath;
            }

            // Example: with 'C:\d\report.pdf' and 'report (1).pdf' present, fileName is 'report',
            // the extension '.pdf', the scan finds one numbered copy, and the loop returns
            // 'C:\d\report (2).pdf'.
            string fileName = System.IO.Path.GetFileNameWithoutExtension(filePath);
            string originFileExtension = System.IO.Path.GetExtension(filePath);
            string fileDirectory = System.IO.Path.GetDirectoryName(filePath);

            HashSet<string> existedFileSet = GetExistingFileSet(fileDirectory, fileName, originFileExtension);
            int existingFilesCount = existedFileSet.Count();

            // 为了避免潜在问题，如文件名称中包含正则关键字，我们算法设计为按序查找一定次数，若超出次数则不再重命名文件名并直接返回
            // 理论上文件数大于这个阈值的时候就需要用户去手动整理文件了，兜底方案无所谓重命名
            int maxAttemptTimes = existingFilesCount + 5;

            // The scanned set holds at most n names, so at least five of the n+5 candidates are
            // never blocked by it; File.Exists also rejects names missed by the case-sensitive
            // regex or created after the scan.
            for (int postfixNumber = 1; postfixNumber <= maxAttemptTimes; postfixNumber++)
            {
                // A file without an extension gets a bare suffix: 'notes' becomes 'notes (1)'.
                string newFileName = $"{fileName} ({postfixNumber}){originFileExtension}";
                string newFilePath = System.IO.Path.Combine(fileDirectory, newFileName);

                if (!existedFileSet.Contains(newFilePath) && !System.IO.File.Exists(newFilePath))
                {
                    return newFilePath;
                }
            }

            // Not Expecting to Run Into Below Code
            throw new SelvaLinException(ErrorCode.FailToRenameFile, "Fail to determine new file name.");
        }

        /// <summary>
        /// 查找不同的文件夹名称
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public static string CreateRenamedDirectory(string path)
        {
            // A path that does not exist yet is created as is and returned; otherwise the first
            // free 'name (n)' sibling is created and returned.
            if (!System.IO.Directory.Exists(path))
            {
                System.IO.Directory.CreateDirectory(path);

                return path;
            }

            // The whole folder name is kept, dots included, so "v1.2" is numbered as "v1.2 (1)".
            string folderName = System.IO.Path.GetFileName(path);
            string fileDirectory = System.IO.Path.GetDirectoryName(path);

            // The directory set is matched without an end anchor, so 'Export (3) old' also counts;
            // that only raises the attempt limit.
            HashSet<string> existedFolderSet = GetExistingDirectorySet(fileDirectory, folderName);
            int existingFilesCount = existedFolderSet.Count();
            int maxAttemptTimes = existingFilesCount + 5;

            for (int postfixNumber = 1; postfixNumber <= maxAttemptTimes; postfixNumber++)
            {
                // Example: with 'D:\out\Export' and 'Export (1)' present, 'D:\out\Export (2)' is
                // created and returned.
                string newFolderName = $"{folderName} ({postfixNumber})";
                string newPath = System.IO.Path.Combine(fileDirectory, newFolderName);

                if (!existedFolderSet.Contains(newPath) && !System.IO.Directory.Exists(newPath))
                {
                    if (!System.IO.Directory.Exists(newPath))
                    {
                        System.IO.Directory.CreateDirectory(newPath);
                    }

                    return newPath;
                }
            }

            // Not Expecting to Run Into Below Code
            throw new SelvaLinException(ErrorCode.FailToRenameFile, "Fail to determine new dir name.");
        }

        /// <summary>
        /// 获取后缀名后的文件名
        /// </summary>
        /// <param name="fileName"></param>
        /// <param name="existedFileNameSet"></param>
        /// <returns></returns>
        public static string GetNewFilenameIfExists(string fileName, HashSet<string> existedFileNameSet)
        {
            // 1. 替换掉名称中的非法字符
            // 2. 截取字符，变成一个最长为30个字符的字符串
            // 3. 在遇到完全一样的则从合成卡片生成器逻辑的(count)结尾来处理

            //替换掉名称中的非法字符
            string pattern = @"[\""\\/:\*\?<>()\|\r\n]";
            // Removes double quotes, backslashes, slashes, colons, '*', '?', '<', '>', both
            // parentheses, '|', CR and LF, so 'Q1: Sales (draft)' becomes 'Q1 Sales draft'; with
            // parentheses gone, a cleaned base never already ends in ' (n)'.
            string newFileName = Regex.Replace(fileName, pattern, String.Empty);
            //截取30个字符
            newFileName = newFileName.Substring(0, Math.Min(30, newFileName.Length));

            // A name that is empty or whitespace after cleaning, such as '???', becomes '-'.
            if (string.IsNullOrWhiteSpace(newFileName))
            {
                newFileName = "-";
            }

            string result = newFileName;

            // Membership uses the caller's set and its comparer, so case sensitivity follows how
            // the caller built the set.
            if (existedFileNameSet.Contains(newFileName))
            {
                // 1. 匹配文件名称，对同时符合(tex)和xxx(count)的文件名进行识别，题目代码
                // 2. 在遇到完全一样的则从合成卡片生成器逻辑的(count)结尾来处理

                string fileNameRegexString = "^" + Regex.Escape(newFileName) + " \\(\\d+\\)";

                //可能存在转换或重选、非法字符等情况
                Regex fileNameRegex = new Regex(fileNameRegexString);

                //可能存在转换或重选、非法字符等情况
                HashSet<string> existingFileNameSet = existedFileNameSet.Where(f => fileNameRegex.IsMatch(f)).ToHashSet();

                int existingFileNameCount = existingFileNameSet.Count();

                int maxAttemptTimes = existingFileNameCount + 5;

                // Example: set {'Q1 Sales draft', 'Q1 Sales draft (1)'} gives one match and up to
                // six tries, and the result is 'Q1 Sales draft (2)'; at most n of the n+5
                // candidates are in the matched set, so the loop always breaks with a free name.
                for (int postfixNumber = 1; postfixNumber <= maxAttemptTimes; postfixNumber++)
                {
                    // The suffix is added after the 30-character cut, so results can be longer
                    // than 30, e.g. ' (12)' adds five characters.
                    result = $"{newFileName} ({postfixNumber})";

                    if (!existingFileNameSet.Contains(result))
                    {
                        // Adding the chosen name to the caller's set makes later calls with the
                        // same set skip it, so three titles of '???' become '-', '- (1)' and '-
                        // (2)'.
                        existedFileNameSet.Add(result);
                        break;
                    }
                }
            }
            else
            {
                existedFileNameSet.Add(result);
            }

            return result;
        }

        /// <summary>
        /// 判断否为URL
        /// </summary>
        /// <param name="filePath"></param>
        /// <returns></returns>
        public static bool IsNetworkFile(string filePath)
        {
            try
            {
                // Only absolute URIs parse: a relative string throws UriFormatException and null
                // throws ArgumentNullException, both ending in false; a local path such as
                // 'C:\a.pdf' parses with the 'file' scheme and also gives false.
                Uri uriResult = new Uri(filePath);
                if (uriResult.Scheme == "https" || uriResult.Scheme == "http")
                {
                    return true;
                }

                return false;
            }
            catch
            {
                return false;
            }
        }

        // 颜色表示
        // VBA 00BBGGRR
        // Web #RRGGBB
        // #00D1967C (picergreso)
        // VBA 7C96D1
        // #FF5DD4 (picerestro)
        // VBA FFD45D

        /// <summary>
        /// 合并RGB设置BGR
        /// </summary>
        /// <param name="color"></param>
        /// <returns></returns>
        public static int ColorToBGRInt(ColorJsonObject color)
        {
            // VBA 00BBGGRR
            uint r = color.Red & 0xFF;
            uint g = color.Green & 0xFF;
            // Red lands in the low byte and Blue in the third: R=0x12, G=0x34, B=0x56 gives
            // 0x563412 (5649426). Masking keeps each channel to one byte, so 0x1FF becomes 0xFF,
            // and the result never exceeds 0xFFFFFF, so the cast to int stays non-negative.
            return (int)((color.Blue & 0xFF) << 16 | g << 8 | r);
        }

        /// <summary>
        /// 合并BGR设置RGB
        /// </summary>
        /// <param name="color"></param>
        /// <returns></returns>
        public static ColorJsonObject BGRIntToColor(int color)
        {
            // The inverse of ColorToBGRInt: 0x563412 gives R 0x12, G 0x34, B 0x56; the top byte is
            // ignored, so a negative input still yields channels from 0 to 255.
            uint r = (uint)(color & 0xFF);
            uint g = (uint)((color >> 8) & 0xFF);
            uint b = (uint)((color >> 16) & 0xFF);

            return new ColorJsonObject()
            {
                Red = r,
                Green = g,
                Blue = b,
            };
        }

        /// <summary>
        /// 获取Control来源
        /// </summary>
        /// <param name="control"></param>
        /// <returns></returns>
        public static string GetControlOrigin(IRibbonControl control)
        {
            ActionOrigin origin = ActionOrigin.SelvaLinTab;
            // A null or empty Tag keeps SelvaLinTab. TryParse also accepts numbers, so Tag '3'
            // gives FileTab, and an undefined '99' succeeds and comes out as '99'.
            if (!string.IsNullOrEmpty(control.Tag))
            {
                // An unknown Tag keeps SelvaLinTab; parsing is case-sensitive.
                if (!Enum.TryParse(control.Tag, out origin))
                {
                    // Enum.TryParse sets origin to 0 (taskPane) when it fails, so the fallback has
                    // to be assigned again.
                    origin = ActionOrigin.SelvaLinTab;
                }
            }

            return origin.ToString();
        }

        /// <summary>
        /// 获取Control来源
        /// </summary>
        /// <param name="control"></param>
        /// <returns></returns>
        public static ActionOrigin GetControlActionOrigin(IRibbonControl control)
        {
            ActionOrigin origin = ActionOrigin.SelvaLinTab;
            if (!string.IsNullOrEmpty(control.Tag))
            {
                // Same parsing as GetControlOrigin, including numeric Tags; the reassignment
                // undoes the taskPane value TryParse leaves on failure.
                if (!Enum.TryParse(control.Tag, out origin))
                {
                    origin = ActionOrigin.SelvaLinTab;
                }
            }

            return origin;
        }

        /// <summary>
        /// 根据URL设置key
        /// </summary>
        /// <param name="url"></param>
        /// <returns></returns>
        public static string ConvertUriToPageKey(string url)
        {
            Regex regex = new Regex(@"https://[^/]+/(.*?)(\.|/)");
            Match match = regex.Match(url);

            if (!match.Success)
            {
                return string.Empty;
            }

            return match.Groups[1].Value;
        }

        // For debounce after window size change
        /// <summary>
        /// 增加随机数
        /// </summary>
        /// <returns></returns>
        public static double GenerateRandomFloatNumber()
        {
            // A new Random is seeded from Environment.TickCount on each call, so calls that read
            // the same tick value return the same number in [0, 1).
            return new Random(Environment.TickCount).NextDouble();
        }

        /// <summary>
        /// 添加UTM参数
        /// </summary>
        /// <param name="query"></param>
        /// <param name="kvpair"></param>
        /// <returns></returns>
        public static string AddNewParamToQuery(string query, KeyValuePair<string, string> kvpair)
        {
            System.Collections.Specialized.NameValueCollection queryNameValueCollection;

            try
            {
                // If parsing throws, for example on a null query, the pair is added to a new empty
                // collection instead.
                queryNameValueCollection = HttpUtility.ParseQueryString(query);
            }
            catch
            {
                queryNameValueCollection = new System.Collections.Specialized.NameValueCollection();
            }

            // Add appends rather than replaces, so an existing key keeps its old value and gains
            // the new one.
            queryNameValueCollection.Add(kvpair.Key, kvpair.Value);

            // The parsed collection's ToString re-encodes the pairs as a query string: 'a=1' plus
            // (utm_source, mail) gives 'a=1&utm_source=mail'.
            return queryNameValueCollection.ToString();
        }

        /// <summary>
        /// 判断是否为英文
        /// </summary>
        /// <param name="c"></param>
        /// <returns></returns>
        public static bool IsEnglish(char c)
        {
            // Only ASCII letters and digits match; accented letters, full-width digits and '_'
            // return false.
            return Regex.IsMatch(c.ToString(), "[a-zA-Z0-9]");
        }

        /// <summary>
        /// 判断是否为中文
        /// </summary>
        /// <param name="c"></param>
        /// <returns></returns>
        public static bool IsChinese(char c)
        {
            // Only U+4E00 to U+9FA5 match, so CJK punctuation such as '，' and ideographs outside
            // that range return false, and a lone surrogate char never matches.
            return Regex.IsMatch(c.ToString(), "[\\u4e00-\\u9fa5]");
        }

        /// <summary>
        /// 转换驼峰命名法
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        public static string ToCamelCase(string input)
        {
            // null, empty, whitespace-only and already-lowercase input come back unchanged; a
            // leading digit or symbol passes through ToLower unchanged.
            if (string.IsNullOrWhiteSpace(input) || char.IsLower(input[0]))
            {
                return input;
            }

            // Only the first character is lowered, using the current culture: 'URLPath' becomes
            // 'uRLPath' and 'Name' becomes 'name'.
            return char.ToLower(input[0]) + input.Substring(1);
        }

        /// <summary>
        /// 判断文件是否存在并可写
        /// HRESULT value of -2147024864 indicates that a file is locked by another process.
        /// </summary>
        /// <param name="filePath"></param>
        /// <returns></returns>
        public static bool IsFileLocked(string filePath)
        {
            bool isLocked = false;

            try
            {
                // Opening with FileShare.None fails while any other handle on the file is open;
                // the empty block closes the stream at once.
                using (System.IO.File.Open(filePath, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.None))
                {
                }
            }
            catch (System.IO.IOException ioException)
            {
                // Only this HRESULT counts as locked; other IOExceptions, such as
                // FileNotFoundException for a missing path, give false, and
                // UnauthorizedAccessException is not caught at all.
                if (ioException.HResult == -2147024864)
                {
                    isLocked = true;
                }
            }

            return isLocked;
        }

        /// <summary>
        /// The regex is anchored and built from the escaped name and extension, so it matches
        /// 'report (12).pdf' but not 'report (1) copy.pdf'; the set holds the paths from
        /// Directory.GetFiles, which is the form GetNewFileNameIfFileExists compares against.
        /// </summary>
        private static HashSet<string> GetExistingFileSet(string fileDirectory, string fileName, string fileExtension)
        {
            // 匹配转换后的文件名同名，文件名(数字).后缀名
            Regex regex = new Regex("^" + Regex.Escape(fileName) + " \\((\\d+)\\)" + Regex.Escape(fileExtension) + "$");

            var existingFilesCount = System.IO.Directory.GetFiles(fileDirectory).Where<string>(f => regex.IsMatch(System.IO.Path.GetFileName(f))).ToHashSet();

            return existingFilesCount;
        }

        private static HashSet<string> GetExistingDirectorySet(string fileDirectory, string fileName)
        {
            // There is no '$' anchor, so any folder whose name starts with 'name (digits)'
            // matches; the caller uses the set only to size the attempt limit and to filter
            // candidates.
            Regex regex = new Regex("^" + Regex.Escape(fileName) + " \\((\\d+)\\)");
            var existingFilesCount = System.IO.Directory.GetDirectories(fileDirectory).Where<string>(f => regex.IsMatch(System.IO.Path.GetFileName(f))).ToHashSet();

            return existingFilesCount;
        }
    }
}
