namespace SelvaLin.Client.Common.Services
{
    public interface IProcessService
    {
        /// <summary>
        /// Runs the file elevated, waits for it to exit and returns its exit code. A declined
        /// elevation prompt throws a Win32Exception with HResult E_FAIL.
        /// </summary>
        int StartProcessWithElevation(string fileName, string arguments);

        /// <summary>
        /// Opens the uri with the program the shell gives it, e.g. the default browser.
        /// </summary>
        void OpenUri(string uri);

        /// <summary>
        /// Opens the uri like OpenUri, waits for the opening process to exit and returns its exit
        /// code; 0 when the shell handed the uri to a program already running.
        /// </summary>
        int OpenUriWaitExit(string uri);
    }
}
