/*
 * Installs or removes an MSI package by running msiexec.exe from the Windows system directory with
 * no window, no UI and no restart, and waits for it to finish. The two methods differ only in the
 * /i or /x switch and their log text, and each returns msiexec's exit code, or -1 when the package
 * or msiexec is missing or starting the process throws.
 */
using System;
using System.IO;
using System.Diagnostics;
namespace hydraDeploy
{
    class processDriver
    {
        /// <summary>
        /// Resolved once per instance from the system directory instead of relying on PATH.
        /// </summary>
        string msiexecPath = Path.Combine(Environment.SystemDirectory, "msiexec.exe");

        /* uninstall driver
         * return:
         *      0: sccuess
         * others: fail
         */
        public int unInstallDriver(string driverMsiPath)
        {
            int result = 0;
            try
            {
                // A missing package gives -1 before msiexec is looked for, so no process is
                // started.
                if (!File.Exists(driverMsiPath))
                {
                    LogRecord.LogRec("driver file is not exist,cant uninstall: " + driverMsiPath);
                    result = -1;
                    return result;
                }
                if (File.Exists(msiexecPath))
                {
                    using (Process p = new Process())
                    {
                        p.StartInfo.FileName = msiexecPath;
                        p.StartInfo.CreateNoWindow = true;
                        // /x removes the product of the given package; /qn runs with no UI and
                        // /norestart stops an automatic reboot. The path is quoted so spaces in it
                        // survive.
                        p.StartInfo.Arguments = string.Format("/x \"{0}\" /qn /norestart", driverMsiPath);
                        p.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                        p.Start();
                        // Blocks until msiexec ends, with no timeout, so the exit code is final
                        // when read.
                        p.WaitForExit();
                        // msiexec's code is passed through unchanged, so any non-zero value
                        // reaches the caller as is.
                        result = p.ExitCode;
                    }
                }
                else
                {
                    LogRecord.LogRec("file is not exist: " + msiexecPath);
                    result = -1;
                }
            }
            catch (Exception ex)
            {
                LogRecord.LogRec("unInstallDriver exception " + ex.ToString());
                result = -1;
            }
            return result;
        }

        /* install driver
         * return:
         *      0: sccuess
         * others: fail
         */
        public int InstallDriver(string driverMsiPath)
        {
            int result = 0;
            try
            {
                if (!File.Exists(driverMsiPath))
                {
                    LogRecord.LogRec("driver file is not exist,cant install: " + driverMsiPath);
                    result = -1;
                    return result;
                }
                if (File.Exists(msiexecPath))
                {
                    using (Process p = new Process())
                    {
                        p.StartInfo.FileName = msiexecPath;
                        p.StartInfo.CreateNoWindow = true;
                        // Same switches as uninstall, with /i to install the package.
                        p.StartInfo.Arguments = string.Format("/i \"{0}\" /qn /norestart", driverMsiPath);
                        p.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                        p.Start();
                        p.WaitForExit();
                        result = p.ExitCode;
                    }

                }
                else
                {
                    LogRecord.LogRec("file is not exist: " + msiexecPath);
                    result = -1;
                }
            }
            catch (Exception ex)
            {
                LogRecord.LogRec("InstallDriver exception " + ex.ToString());
                // Start or wait failures give -1, the same value as a missing file, so callers
                // cannot tell these cases apart by the result.
                result = -1;
            }
            return result;
        }

    }
}
