/*
 * Starts programs through the Windows shell. One method runs a file elevated and waits for its
 * exit code. The other two open a uri with whatever program the shell assigns, one without waiting
 * and one waiting for the exit code.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace SelvaLin.Client.Common.Services
{
    public class ProcessService : IProcessService
    {
        public int StartProcessWithElevation(string fileName, string arguments)
        {
            // Elevation goes through the Windows shell's "runas" verb; no other system has it.
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                throw new PlatformNotSupportedException("Elevated processes need Windows.");
            }

            // A verb such as "runas" is only honoured when UseShellExecute is true.
            var startInfo = new ProcessStartInfo(fileName, arguments)
            {
                UseShellExecute = true,
                Verb = "runas",
            };

            using (var process = Process.Start(startInfo))
            {
                process.WaitForExit();
                return process.ExitCode;
            }
        }

        public void OpenUri(string uri)
        {
            // Start returns null when the shell reuses a running program; otherwise the handle is
            // disposed at once, since nothing waits on it.
            Process.Start(new ProcessStartInfo(uri) { UseShellExecute = true })?.Dispose();
        }

        public int OpenUriWaitExit(string uri)
        {
            using (var process = Process.Start(new ProcessStartInfo(uri) { UseShellExecute = true }))
            {
                // No new process means the uri went to a program already running, which is
                // reported as 0.
                if (process == null)
                {
                    return 0;
                }

                process.WaitForExit();
                return process.ExitCode;
            }
        }
    }
}
