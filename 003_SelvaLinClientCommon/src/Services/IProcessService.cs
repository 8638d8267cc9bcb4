namespace SelvaLin.Client.Common.Services
{
    public interface IProcessService
    {
        /// <summary>
        /// Runs the file elevated, waits for it to exit and returns its exit code. A declined
        /// elevation prompt throws a Win32Exception with HResult E_FAIL.
        /// </summary>
        int StartProcessWithElevation(string fileName, string arguments);
    }
}
