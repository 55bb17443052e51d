/*
 * Runs InstallTools.exe under mono as a child process and checks the exit code of each verb, along
 * with what it leaves in the registry. Every test creates its own registry keys or folders and
 * removes them in a finally block.
 */
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Tests
{
    [Collection("Process environment")]
    public class InstallToolsTests
    {
        /// <summary>
        /// The test output folder, which must hold InstallTools.exe and the assemblies it loads.
        /// </summary>
        private static readonly string Folder = AppDomain.CurrentDomain.BaseDirectory;

        /// <summary>
        /// Runs InstallTools.exe from the given folder under mono, as a user does, and returns its exit code.
        /// </summary>
        private static int Run(string folder, string arguments)
        {
            var start = new ProcessStartInfo("mono", "\"" + Path.Combine(folder, "InstallTools.exe") + "\" " + arguments) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            using (var process = Process.Start(start))
            {
                // Output is read and discarded; only the exit code reaches the caller.
                process.StandardOutput.ReadToEnd();
                process.StandardError.ReadToEnd();
                process.WaitForExit();
                return process.ExitCode;
            }
        }

        [Fact]
        public void SecretSessionKeyGenerateWritesANewKeyIntoTheRegistry()
        {
            // A fresh key name on each run keeps earlier runs from colliding with this one.
            var path = @"SOFTWARE\AdfsPluginTests\Session" + Guid.NewGuid().ToString("N");
            Assert.Equal(0, Run(Folder, "secretSessionKey -o generate -r '" + path + "' -n secretSessionKey"));
            try
            {
                using (var key = Registry.LocalMachine.OpenSubKey(path))
                    Assert.Equal(40, Convert.FromBase64String(Assert.IsType<string>(key.GetValue("secretSessionKey"))).Length);
            }
            finally
            {
                Registry.LocalMachine.DeleteSubKeyTree(path);
            }
        }

        [Fact]
        public void WrongCommandLineExitsWithTheParsingError()
        {
            // Exit code 3 covers both a verb missing its required options and a verb that does not
            // exist.
            Assert.Equal(3, Run(Folder, "secretSessionKey -o generate"));
            Assert.Equal(3, Run(Folder, "unknownVerb"));
        }

        [Fact]
        public void CheckAdfsTellsWhetherAdfsIsInstalled()
        {
            // Exit code 4 means the ADFS key is absent. Creating the empty key alone turns the
            // result into 0, so the check is only whether the key exists.
            Assert.Equal(4, Run(Folder, "checkADFS"));
            Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\ADFS").Dispose();
            try
            {
                Assert.Equal(0, Run(Folder, "checkADFS"));
            }
            finally
            {
                Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Microsoft\ADFS");
            }
        }

        [Fact]
        public void ModuleIsAddedAndRemovedThroughTheScriptsBesideTheProgram()
        {
            const string add = "addADFSModule -t token -k secret -f bypass -a http://127.0.0.1:9 -r state";
            // Run from the build folder, both adding and removing the module succeed.
            Assert.Equal(0, Run(Folder, add));
            Assert.Equal(0, Run(Folder, "removeADFSModule"));

            var bare = Path.Combine(Path.GetTempPath(), "adfs-plugin-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(bare);
            try
            {
                // Only the assemblies and the program are copied, so nothing else from the build
                // folder is beside it.
                foreach (var file in Directory.GetFiles(Folder, "*.dll"))
                    File.Copy(file, Path.Combine(bare, Path.GetFileName(file)));
                File.Copy(Path.Combine(Folder, "InstallTools.exe"), Path.Combine(bare, "InstallTools.exe"));
                // Without the build folder's other files, adding exits with 1 and removing with 2,
                // so each verb has its own failure code.
                Assert.Equal(1, Run(bare, add));
                Assert.Equal(2, Run(bare, "removeADFSModule"));
            }
            finally
            {
                Directory.Delete(bare, true);
            }
        }
    }
}
