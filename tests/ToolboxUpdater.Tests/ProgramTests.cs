/*
 * Runs the built ToolboxUpdater executable as a child process against shell stubs and checks its
 * exit code and captured standard output. Run starts the helper with the given arguments, puts
 * INSTALLER_EXIT in its environment and collects stdout. RunHelper fills in the usual call with
 * the toolbox stub as target. The tests expect 0 after the parent closes, the installer's own code
 * or 1 when the install fails, 3 when the parent never closes, and 2 with no output for a
 * malformed call.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace ToolboxUpdater.Tests
{
    public class ProgramTests
    {
        /// <summary>
        /// Climbs five folders up from the test binary directory to reach the stubs folder.
        /// </summary>
        private static readonly string Stubs =
            Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../stubs"));
        private static readonly string Installer = Path.Combine(Stubs, "installer.sh");
        private static readonly string Toolbox = Path.Combine(Stubs, "toolbox.sh");

        [Fact]
        public void AppliesAnUpdateOnceTheParentHasClosed()
        {
            // A one-second sleep stands in for a toolbox that closes soon after the helper starts
            // waiting.
            using (Process parent = Process.Start("sleep", "1"))
            {
                var (exitCode, output) = RunHelper("0", Installer, parent.Id);

                Assert.Equal(0, exitCode);
                // Expects the installer stub's line to show the /S argument and the stubs folder.
                Assert.Contains($"installer: /S in {Stubs}", output);
                Assert.Contains("toolbox: --update-success", output);
            }
        }

        [Fact]
        public void ReportsAFailedInstall()
        {
            // A process that has already exited, so there is no running parent to wait for.
            int goneParent = ExitedProcessId();

            var (exitCode, output) = RunHelper("7", Installer, goneParent);
            Assert.Equal(7, exitCode);
            Assert.Contains("toolbox: --update-failed", output);

            // A temp file has no run bit, so the installer cannot be started.
            string notRunnable = Path.GetTempFileName();
            try
            {
                (exitCode, output) = RunHelper("0", notRunnable, goneParent);
                // When the installer cannot be started, the helper exits with 1 rather than an
                // installer code.
                Assert.Equal(1, exitCode);
                Assert.Contains("toolbox: --update-failed", output);
            }
            finally
            {
                File.Delete(notRunnable);
            }
        }

        [Fact]
        public void GivesUpOnAToolboxThatDoesNotClose()
        {
            // A sleep of 120 seconds outlasts the helper's wait, so the helper gives up with 3 and
            // never runs the installer.
            using (Process parent = Process.Start("sleep", "120"))
            {
                try
                {
                    var (exitCode, output) = RunHelper("0", Installer, parent.Id);

                    Assert.Equal(3, exitCode);
                    Assert.Contains("toolbox: --update-failed", output);
                    Assert.DoesNotContain("installer:", output);
                }
                finally
                {
                    // Kills the sleep so it does not outlive the test.
                    parent.Kill();
                }
            }
        }

        [Theory]
        [InlineData("--installer INSTALLER --target TOOLBOX")]
        [InlineData("--installer INSTALLER --target TOOLBOX --parent-pid")]
        [InlineData("--installer INSTALLER --target TOOLBOX --parent-pid abc")]
        [InlineData("--installer /no/such/setup.sh --target TOOLBOX --parent-pid 1")]
        public void RefusesABadCall(string call)
        {
            // Swaps the INSTALLER and TOOLBOX placeholders for stub paths, giving a missing pid, a
            // pid flag without a value, a non-numeric pid and a nonexistent installer.
            string[] args = Array.ConvertAll(
                call.Split(' '), arg => arg == "INSTALLER" ? Installer : arg == "TOOLBOX" ? Toolbox : arg);

            var (exitCode, output) = Run(args, "0");

            Assert.Equal(2, exitCode);
            // No output means the toolbox was not restarted for a refused call.
            Assert.Equal("", output);
        }

        private static int ExitedProcessId()
        {
            using (Process process = Process.Start("true"))
            {
                process.WaitForExit();
                // The Id stays readable after exit.
                return process.Id;
            }
        }

        private static (int, string) RunHelper(string installerExit, string installer, int parentPid)
        {
            return Run(new[] { "--installer", installer, "--target", Toolbox, "--parent-pid", parentPid.ToString() }, installerExit);
        }

        private static (int, string) Run(string[] args, string installerExit)
        {
            var startInfo = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "ToolboxUpdater"));
            foreach (string arg in args)
            {
                startInfo.ArgumentList.Add(arg);
            }

            // The tests expect the helper's exit code to follow this value, as in the 7 case.
            startInfo.Environment["INSTALLER_EXIT"] = installerExit;
            startInfo.RedirectStandardOutput = true;
            using (Process helper = Process.Start(startInfo))
            {
                // Reads to the end, which also waits for the restarted toolbox.
                string output = helper.StandardOutput.ReadToEnd();
                // Waits after reading to the end so ExitCode is set.
                helper.WaitForExit();
                return (helper.ExitCode, output);
            }
        }
    }
}
