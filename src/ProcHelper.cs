/*
 * Starts a program with the given arguments, waits for it to end and returns true only when it
 * exits with code zero; exceptions are written to standard error and give false.
 */
namespace Ixdalin.Vms.Installer.Utility
{
    using System;
    using System.Diagnostics;

    internal static class ProcHelper
    {
        /// <summary>
        /// Process Runner
        /// </summary>
        public static bool RunProcessHidden(string processFilePath, string arguments)
        {
            var success = false;
            // Redirecting standard error requires UseShellExecute to be false; the captured text
            // is read and then discarded.
            ProcessStartInfo startInfo = new ProcessStartInfo(processFilePath)
            {
                WindowStyle = ProcessWindowStyle.Minimized,
                UseShellExecute = false,
                RedirectStandardError = true,
                Arguments = arguments
            };

            Process proc = null;
            try
            {
                proc = Process.Start(startInfo);
                // Start can return null, which leaves the result false.
                if (proc != null)
                {
                    // Standard error is read to its end first, so a child that fills the pipe does not block.
                    proc.StandardError.ReadToEnd();
                    proc.WaitForExit();

                    if (proc.HasExited && proc.ExitCode == 0)
                    {
                        success = true;
                    }
                }
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("Exception on running process: " + ex);
            }
            finally
            {
                if (proc != null)
                {
                    // Releases the process handle on every path, including after an exception.
                    proc.Close();
                }
            }

            return success;
        }
    }
}
