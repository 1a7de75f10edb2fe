/*
 * xUnit tests for the installer. Three tests run the built installer assembly under mono as a
 * separate process, with HOME, XDG_DATA_HOME and TMPDIR pointing into a fresh temporary folder.
 * They check the extracted files, the uninstall entry in Mono's file-based registry, the
 * replacement of an earlier install, and the exit code for different silent flags. One test calls
 * InstallCore.Install in-process and checks the sequence of progress reports. The constructor
 * creates the folder layout and Dispose deletes the whole folder, ignoring errors.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace JunkmochiInstaller.Tests
{
    // One class, so that no two installs run at once.
    public class InstallTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so each test gets its own Guid-named home.
        /// </summary>
        readonly string home = Path.Combine(Path.GetTempPath(), "junkmochi-test-" + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// Mono maps LocalApplicationData to XDG_DATA_HOME, so with XDG_DATA_HOME set to home/data
        /// in RunInstaller this is the folder the installer targets.
        /// </summary>
        string Target { get { return Path.Combine(home, "data", "Programs", "Junkmochi"); } }

        public InstallTests()
        {
            Directory.CreateDirectory(Path.Combine(home, "tmp"));
        }

        public void Dispose()
        {
            try { Directory.Delete(home, true); } catch { }
        }

        // Runs the built installer as a user starts it, in a HOME of its own.
        int RunInstaller(string arg)
        {
            // The assembly path is quoted in case it contains spaces; the flag follows unquoted.
            var psi = new ProcessStartInfo("mono", "\"" + typeof(InstallCore).Assembly.Location + "\" " + arg);
            psi.UseShellExecute = false;
            psi.EnvironmentVariables["HOME"] = home;
            psi.EnvironmentVariables["XDG_DATA_HOME"] = Path.Combine(home, "data");
            psi.EnvironmentVariables["TMPDIR"] = Path.Combine(home, "tmp");
            using (Process p = Process.Start(psi))
            {
                p.WaitForExit();
                return p.ExitCode;
            }
        }

        [Fact]
        public void SilentInstallExtractsThePayloadAndWritesTheUninstallEntry()
        {
            Assert.Equal(0, RunInstaller("/S"));

            Assert.True(File.Exists(Path.Combine(Target, "Junkmochi.exe")));
            Assert.True(File.Exists(Path.Combine(Target, "Uninstall.exe")));
            // Mono stores registry keys as lowercased folders, each holding a values.xml of
            // name/value elements, which the next line reads into a dictionary.
            string key = Path.Combine(home, ".mono/registry/CurrentUser/software/microsoft/windows/currentversion/uninstall/junkmochi/values.xml");
            Dictionary<string, string> values = XDocument.Load(key).Root.Elements("value").ToDictionary(v => (string)v.Attribute("name"), v => v.Value);
            Assert.Equal(Target, values["InstallLocation"]);
            Assert.Equal("\"" + Path.Combine(Target, "Uninstall.exe") + "\"", values["UninstallString"]);
        }

        [Fact]
        public void ReinstallReplacesTheEarlierInstallAndEndsTheRunningApp()
        {
            Directory.CreateDirectory(Target);
            string stale = Path.Combine(Target, "stale.txt");
            File.WriteAllText(stale, "from an earlier install");
            string fakeApp = Path.Combine(home, "Junkmochi");
            // A copy of sleep named Junkmochi acts as a running app for 60 seconds; the test
            // expects the reinstall to end it within 5 seconds.
            File.Copy("/bin/sleep", fakeApp);

            using (Process running = Process.Start(fakeApp, "60"))
            {
                Assert.Equal(0, RunInstaller("/Quiet"));
                Assert.True(running.WaitForExit(5000));
            }
            Assert.False(File.Exists(stale));
            Assert.True(File.Exists(Path.Combine(Target, "Junkmochi.exe")));
        }

        [Fact]
        public void FailedSilentInstallExitsOne()
        {
            Directory.CreateDirectory(Path.Combine(home, "data"));
            // A plain file where the Programs folder belongs makes creating the target folder
            // fail, so the silent install should exit with 1.
            File.WriteAllText(Path.Combine(home, "data", "Programs"), "a file where the folder goes");

            Assert.Equal(1, RunInstaller("--SILENT"));
        }

        [Fact]
        public void InstallReportsProgressFromPreparingToDoneWithoutGoingBack()
        {
            var reports = new List<KeyValuePair<string, double>>();

            // This runs in the test process, so only Target lies under the temporary home.
            InstallCore.Install(Target, delegate(string m, double f) { reports.Add(new KeyValuePair<string, double>(m, f)); });

            Assert.Equal(new KeyValuePair<string, double>("Preparing…", 0.03), reports.First());
            // Fractions may repeat but never decrease between the fixed first and last reports.
            for (int i = 1; i < reports.Count; i++) Assert.True(reports[i].Value >= reports[i - 1].Value);
            Assert.Equal(new KeyValuePair<string, double>("", 1.0), reports.Last());
        }
    }
}
