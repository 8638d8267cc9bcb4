/*
 * Font catalog contract that holds the private font collection, a language lookup dictionary and
 * the set of installed system font names. It maps between font ids, local names and Chinese or
 * English names. Callers ask which ids are missing locally or on the system, then load fonts by id
 * or by font info. InitSystemFonts is exposed as a Task property that callers can await.
 */
using SelvaLin.Client.AddIn.Common.Models;
using System.Collections.Generic;
using System.Drawing.Text;
using System.Threading.Tasks;
using SelvaLin.Client.AddIn.Common.Models.Enums;

namespace SelvaLin.Client.AddIn.Common.Services
{
    public interface IFontService
    {
        PrivateFontCollection PrivateFontCollection { get; }

        Dictionary<string, string> FontLanguageDict { get; }

        HashSet<string> SystemFontsSet { get; }

        bool IsCnFontNameEnv { get; }

        Task InitSystemFonts { get; }

        FontTheme CreateFontThemeEn(
            string majorLatinFontFamily,
            string majorEastAsiaFontFamily,
            string minorLatinFontFamily,
            string minorEastAsiaFontFamily);

        /// <summary>
        /// Returns one bool for all four families, so callers cannot tell which one is missing.
        /// </summary>
        bool CheckFontsInstalled(
            string majorLatinFontFamily,
            string majorEastAsiaFontFamily,
            string minorLatinFontFamily,
            string minorEastAsiaFontFamily);

        void NotifyFontsLoad(int hwnd);

        void LoadFonts(List<string> fontIds);

        void LoadSystemFonts(List<OPBaseFontInfo> fontInfos);

        void LoadSystemFonts(OPBaseFontInfo fontInfo);

        string GetCNFontName(string key);

        string GetENFontName(string fontId);

        string GetFontIdByLocalName(string name);

        string GetLocalFontName(string key);

        List<string> GetLocalNonExistentFontIds(List<string> fontIds);

        List<string> GetSystemNonExistentFontIds(List<OPBaseFontInfo> fontInfos);

        List<string> GetSystemNonExistentFontIds(List<OPFontInfoInFile> fontInfos);

        List<ThemeFontContent> GetRecomendedFonts();

        ushort GetSystemLangID();
    }
}
