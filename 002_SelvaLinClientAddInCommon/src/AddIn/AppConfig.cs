/*
 * Reads the add-in's settings from the application's appSettings once, when the class's static
 * fields are first initialized, and exposes them as read-only static values. Static initializers
 * run in the order they are written. An entry read with bool.Parse must be present and hold "true"
 * or "false", or the whole type fails to initialize.
 */
using SelvaLin.Client.AddIn.Common.Properties;
using System;
using System.Configuration;
using System.IO;
using System.Text;

namespace SelvaLin.Client.AddIn.Common.AddIn
{
    public class AppConfig
    {
        public const string WebView2DLLInjectSolution = "https://aka.ms/OPWebview2QA";
        public const string WebView2DelEnvVarSolution = "https://aka.ms/OPWebview2DelEnvVarQA";

        public static readonly string
            WordCommonTemplateSubcategoryId = ConfigurationManager.AppSettings["WordCommonTemplateSubcategoryId"];

        public static readonly string LocalRibbonFonts = ConfigurationManager.AppSettings["LocalRibbonFonts"];
        public static readonly bool EnableWebView2RemoteDebugging = bool.Parse(ConfigurationManager.AppSettings["EnableWebView2RemoteDebugging"]);

        /// <summary>
        /// If the configured connection string is missing, empty or whitespace, a resource value is
        /// Base64-decoded and read as UTF-8 instead.
        /// </summary>
        public static readonly string ApplicationInsightsConnectionString =
            string.IsNullOrWhiteSpace(ConfigurationManager.AppSettings["ApplicationInsightsConnectionString"]) ? Encoding.UTF8.GetString(Convert.FromBase64String(ApplicationInsightsConnectionRef.ApplicationInsightsConnectionString)) : ConfigurationManager.AppSettings["ApplicationInsightsConnectionString"];

        /// <summary>
        /// This must stay above PagePath, which is built from it during initialization.
        /// </summary>
        public static readonly string AssemblyDirectoryPath = Utils.GetExecutingAssemblyDirectory();
        public static readonly string PagePath = Path.Combine(AssemblyDirectoryPath, "Pages") ?? "";
        public static readonly double SiteInMessageTimerInterval = 600;

        public static readonly bool EnableVersionNotification = bool.Parse(ConfigurationManager.AppSettings["EnableVersionNotification"]);
    }
}
