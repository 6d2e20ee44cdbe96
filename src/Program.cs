/*
 * Waits for a parent process to exit, silently runs an installer, then relaunches a target program
 * with an argument reporting the result. Main checks the three required arguments, then calls
 * WaitForParent, RunInstaller and StartToolbox in that order. It returns 2 for bad arguments (with
 * no relaunch), 3 if the parent is still running after the wait, and otherwise the installer's
 * exit code.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;

namespace ToolboxUpdater
{
    internal static class Program
    {
        /// <summary>
        /// Both limits are in milliseconds: one minute for the parent to exit and five minutes for
        /// the installer.
        /// </summary>
        private const int ParentWaitMilliseconds = 60000;
        private const int InstallerWaitMilliseconds = 300000;

        [STAThread]
        private static int Main(string[] args)
        {
            string installerPath;
            string targetPath;
            string parentPidText;
            int parentPid;

            // Short-circuiting means parentPidText is parsed only after it has been found.
            if (!TryGetArgument(args, "--installer", out installerPath)
                || !TryGetArgument(args, "--target", out targetPath)
                || !TryGetArgument(args, "--parent-pid", out parentPidText)
                || !int.TryParse(parentPidText, NumberStyles.Integer, CultureInfo.InvariantCulture, out parentPid)
                || !File.Exists(installerPath)
                || !File.Exists(targetPath))
            {
                return 2;
            }

            // On timeout the installer is never started, and the target is relaunched reporting
            // failure.
            if (!WaitForParent(parentPid))
            {
                StartToolbox(targetPath, "--update-failed");
                return 3;
            }

            int installResult = RunInstaller(installerPath);
            bool succeeded = installResult == 0;
            StartToolbox(targetPath, succeeded ? "--update-success" : "--update-failed");
            return succeeded ? 0 : installResult;
        }

        /// <summary>
        /// Returns true when the process is gone, and false only if it is still running after the
        /// wait. GetProcessById throws ArgumentException for an unknown id, and both caught
        /// exceptions are treated as already exited.
        /// </summary>
        private static bool WaitForParent(int processId)
        {
            try
            {
                using (Process parent = Process.GetProcessById(processId))
                {
                    if (parent.HasExited)
                    {
                        return true;
                    }

                    return parent.WaitForExit(ParentWaitMilliseconds);
                }
            }
            catch (ArgumentException)
            {
                return true;
            }
            catch (InvalidOperationException)
            {
                return true;
            }
        }

        private static int RunInstaller(string installerPath)
        {
            try
            {
                var startInfo = new ProcessStartInfo();
                startInfo.FileName = installerPath;
                startInfo.Arguments = "/S";
                startInfo.WorkingDirectory = Path.GetDirectoryName(installerPath);
                startInfo.UseShellExecute = false;
                startInfo.CreateNoWindow = true;

                using (Process installer = Process.Start(startInfo))
                {
                    // If no process was started or the wait ran out, a still-running installer is
                    // killed and 1 is reported.
                    if (installer == null || !installer.WaitForExit(InstallerWaitMilliseconds))
                    {
                        if (installer != null && !installer.HasExited)
                        {
                            installer.Kill();
                        }

                        return 1;
                    }

                    return installer.ExitCode;
                }
            }
            catch (Exception)
            {
                return 1;
            }
        }

        private static void StartToolbox(string targetPath, string resultArgument)
        {
            try
            {
                var startInfo = new ProcessStartInfo();
                startInfo.FileName = targetPath;
                startInfo.Arguments = resultArgument;
                startInfo.WorkingDirectory = Path.GetDirectoryName(targetPath);
                // A launch failure is swallowed, so Main's exit code does not show whether the
                // target started.
                startInfo.UseShellExecute = true;
                Process.Start(startInfo);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Takes the element after the first case-insensitive match of name. The loop stops before
        /// the last element, so a trailing name yields false, as does a whitespace-only value.
        /// </summary>
        private static bool TryGetArgument(string[] args, string name, out string value)
        {
            value = null;
            if (args == null)
            {
                return false;
            }

            for (int index = 0; index < args.Length - 1; index++)
            {
                if (string.Equals(args[index], name, StringComparison.OrdinalIgnoreCase))
                {
                    value = args[index + 1];
                    return !string.IsNullOrWhiteSpace(value);
                }
            }

            return false;
        }
    }
}
