/*
 * Installs the app by extracting a zip embedded as a manifest resource into a per-user folder,
 * then adding shortcuts and per-user registry entries, either headlessly or through a window. Main
 * picks the mode from the command line. The silent path calls InstallCore.Install with a no-op
 * progress callback, starts Telemetry.SendInstallPing and waits on it through Flush before
 * exiting. InstallCore.Log appends to a temp-folder log that both classes write to, and Telemetry
 * keeps the latest ping task in a static field so Flush can wait on it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace JunkmochiInstaller
{
    public class App
    {
        /// <summary>
        /// STAThread is required because the window path hosts WPF, which needs a single-threaded
        /// apartment.
        /// </summary>
        [STAThread]
        public static void Main()
        {
            bool silent = false;
            // Every argument, including the executable path, is lowercased before comparing, so
            // "/S", "--SILENT" or "/Quiet" all select headless mode, and unknown arguments are
            // ignored.
            foreach (string arg in Environment.GetCommandLineArgs())
            {
                string a = arg.ToLowerInvariant();
                if (a == "/s" || a == "-s" || a == "/silent" || a == "--silent" || a == "/quiet") silent = true;
            }

            if (silent)
            {
                // Headless install — same payload, no UI.
                try
                {
                    // Installs under LocalApplicationData\Programs\Junkmochi, a per-user location
                    // that matches the HKCU-only registry writes in InstallCore.
                    string silentTarget = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "Junkmochi");
                    // Progress is discarded here because there is no UI to show it.
                    InstallCore.Install(silentTarget, delegate(string m,double f){});
                    Telemetry.SendInstallPing();
                    // Environment.Exit ends the process at once, so without this wait of up to 8
                    // seconds the ping task would be cut off.
                    Telemetry.Flush(8000);
                    Environment.Exit(0);
                }
                catch { Environment.Exit(1); }
                return;
            }

            // app.Run blocks until the window closes, so the Flush below runs only after that.
            RunWindow();

            // Wait for the install ping to land before the process tears down.
            Telemetry.Flush(8000);
        }

        // Apart from Main, so that /S starts where WPF is absent (Mono).
        static void RunWindow()
        {
            var app = new System.Windows.Application();
            app.Run(new MainWindow());
        }
    }

    internal static class Telemetry
    {
        private const string POSTHOG_KEY = "YOUR_POSTHOG_PROJECT_KEY";
        private const string POSTHOG_URL = "https://eu.i.posthog.com/capture/";
        /// <summary>
        /// Holds only the most recently started ping, and Flush waits on that one.
        /// </summary>
        private static Task _pending;

        /// <summary>
        /// Returns at once if no ping was started. A timeout or a faulted task is swallowed, so
        /// shutdown waits at most maxMs.
        /// </summary>
        public static void Flush(int maxMs)
        {
            try { if (_pending != null) _pending.Wait(maxMs); }
            catch { }
        }

        public static void SendInstallPing()
        {
            try
            {
                // The request runs on a pool thread so the caller is not blocked, and failures
                // inside are logged rather than thrown.
                _pending = Task.Run(delegate()
                {
                    try
                    {
                        // Uses |= so that TLS 1.2 is added to the protocols already enabled rather
                        // than replacing them.
                        System.Net.ServicePointManager.SecurityProtocol |= System.Net.SecurityProtocolType.Tls12;
                        // A fresh GUID for each ping means the event carries no identifier that
                        // links one install to another.
                        string id = Guid.NewGuid().ToString();
                        string osver = Environment.OSVersion.Version.ToString();
                        // Built by concatenation. The inserted values are a GUID and a dotted
                        // version number, so they need no JSON escaping.
                        string json = "{\"api_key\":\"" + POSTHOG_KEY + "\",\"event\":\"installer_completed\",\"distinct_id\":\"" + id + "\",\"properties\":{"
                          + "\"$process_person_profile\":false,"
                          + "\"$geoip_disable\":true,"
                          + "\"app\":\"Junkmochi\",\"app_version\":\"1.0.0\","
                          + "\"os\":\"windows\",\"os_version\":\"" + osver + "\""
                          + "}}";
                        byte[] data = System.Text.Encoding.UTF8.GetBytes(json);
                        var req = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(POSTHOG_URL);
                        req.Method = "POST"; req.ContentType = "application/json"; req.Timeout = 8000;
                        req.ContentLength = data.Length;
                        using (var s = req.GetRequestStream()) s.Write(data, 0, data.Length);
                        // Only the status code is logged, and the response body is not read.
                        using (var resp = (System.Net.HttpWebResponse)req.GetResponse())
                            InstallCore.Log("install ping: HTTP " + (int)resp.StatusCode);
                    }
                    catch (Exception ex) { InstallCore.Log("install ping failed: " + ex.GetType().Name + " " + ex.Message); }
                });
            }
            catch { }
        }
    }

    internal static class InstallCore
    {
        /// <summary>
        /// The log is appended to across runs and never truncated here.
        /// </summary>
        static readonly string LogPath = Path.Combine(Path.GetTempPath(), "junkmochi-installer.log");
        // Fallback total for the progress bar when the archive reports no sizes.
        const long EXPECTED_BYTES = 244716773L;

        internal static void Log(string m)
        {
            // Produces lines such as "14:05:09.123  extract done". Errors are swallowed so that
            // logging can't abort an install.
            try { File.AppendAllText(LogPath, DateTime.Now.ToString("HH:mm:ss.fff") + "  " + m + "\r\n"); } catch { }
        }

        public static string ExePathFor(string target) { return Path.Combine(target, "Junkmochi.exe"); }

        /// <summary>
        /// report receives a status text and a fraction. The fraction rises through 0.03 and 0.06,
        /// reaches at most 0.92 during extraction, then goes to 0.93, 0.98 and 1.0. Shortcut,
        /// uninstall-key and app-id failures are swallowed, so only directory and extraction errors
        /// reach the caller.
        /// </summary>
        public static void Install(string target, Action<string, double> report)
        {
            report("Preparing…", 0.03);
            // Running copies are stopped first so that their files are not held open when the old
            // folder is deleted.
            KillJunkmochi();

            // Clean any previous install (fresh directory always).
            if (Directory.Exists(target))
            {
                // If deletion fails, CreateDirectory still succeeds on the existing folder, and
                // FileMode.Create later overwrites files with the same names.
                try { Directory.Delete(target, true); } catch { }
            }
            Directory.CreateDirectory(target);

            report("Extracting files…", 0.06);
            ExtractPayload(target, report);
            Log("extract done");

            report("Creating shortcuts…", 0.93);
            CreateShortcuts(target);
            report("Finishing…", 0.98);
            WriteUninstall(target);
            RegisterToastAppId();

            report("", 1.0);
        }

        static void RegisterToastAppId()
        {
            try
            {
                // Creates or opens the per-user AppUserModelId key for this id and gives it a
                // display name.
                using (RegistryKey k = Registry.CurrentUser.CreateSubKey(@"Software\Classes\AppUserModelId\com.junkmochi.app")) {
                    k.SetValue("DisplayName", "Junkmochi");
                }
                Log("AUMID registered OK");
            }
            catch (Exception ex) { Log("RegisterToastAppId EX: " + ex); }
        }

        static void KillJunkmochi()
        {
            try
            {
                foreach (Process p in Process.GetProcessesByName("Junkmochi"))
                {
                    // Waits up to 3 seconds for each process. A failure on one process is ignored
                    // so the loop still reaches the others.
                    try { p.Kill(); p.WaitForExit(3000); } catch { }
                }
            }
            catch { }
        }

        static void ExtractPayload(string target, Action<string, double> report)
        {
            string root = Path.GetFullPath(target);
            // The trailing separator makes the prefix check strict. With root C:\A\Junkmochi\, an
            // entry that resolves to C:\A\JunkmochiX\f no longer matches as a prefix.
            if (!root.EndsWith(Path.DirectorySeparatorChar.ToString())) root += Path.DirectorySeparatorChar;

            var asm = Assembly.GetExecutingAssembly();
            using (Stream input = asm.GetManifestResourceStream("Junkmochi.payload.zip"))
            using (var archive = new ZipArchive(input, ZipArchiveMode.Read))
            {
                long totalEntryBytes = 0;
                foreach (var e in archive.Entries) totalEntryBytes += e.Length;
                // Sums the uncompressed sizes, and uses the fixed total only if that sum is zero.
                if (totalEntryBytes <= 0) totalEntryBytes = EXPECTED_BYTES;
                long written = 0;
                double lastReport = 0.06;

                // A single 128 KB buffer is reused for every entry.
                var buffer = new byte[128 * 1024];
                foreach (var entry in archive.Entries)
                {
                    // GetFullPath collapses "..", so an entry such as "../x" resolves outside
                    // root, throws, and aborts the install.
                    string dest = Path.GetFullPath(Path.Combine(root, entry.FullName));
                    if (!dest.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                        throw new Exception("Unsafe path in archive: " + entry.FullName);

                    // Directory entries end in a slash and have an empty Name, so they only create
                    // a folder.
                    if (entry.FullName.EndsWith("/") || entry.FullName.EndsWith("\\") || entry.Name.Length == 0)
                    {
                        Directory.CreateDirectory(dest);
                        continue;
                    }

                    Directory.CreateDirectory(Path.GetDirectoryName(dest));
                    using (Stream src = entry.Open())
                    using (FileStream dst = new FileStream(dest, FileMode.Create, FileAccess.Write))
                    {
                        int read;
                        while ((read = src.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            dst.Write(buffer, 0, read);
                            written += read;
                            // Maps bytes written onto 0.06–0.92. For example, half the total gives
                            // 0.06 + 0.86 × 0.5 = 0.49. Min caps the value at 0.92 when the sizes
                            // understate the data.
                            double p = 0.06 + 0.86 * Math.Min(1.0, (double)written / totalEntryBytes);
                            // Reports only after a rise of at least 0.004, which keeps extraction
                            // to about 215 updates however many buffers are read.
                            if (p - lastReport >= 0.004) { lastReport = p; report("Extracting files…", p); }
                        }
                    }
                }
            }
        }

        static void CreateShortcuts(string target)
        {
            try
            {
                string startMenu = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "Junkmochi.lnk");
                string desktop = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Junkmochi.lnk");
                // MakeShortcut catches its own errors, so a failed Start Menu link does not
                // prevent the desktop one.
                MakeShortcut(startMenu, target);
                MakeShortcut(desktop, target);
            }
            catch { }
        }

        static void MakeShortcut(string lnkPath, string target)
        {
            try
            {
                // COM shortcut via WScript.Shell (available on all Windows).
                dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell"));
                // Uses late-bound COM through dynamic. ",0" selects the first icon embedded in the
                // exe.
                dynamic sc = shell.CreateShortcut(lnkPath);
                sc.TargetPath = ExePathFor(target);
                sc.WorkingDirectory = target;
                sc.IconLocation = ExePathFor(target) + ",0";
                sc.Description = "Junkmochi — the pet that eats your junk files";
                sc.Save();
            }
            catch { }
        }

        static void WriteUninstall(string target)
        {
            try
            {
                using (RegistryKey k = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\Junkmochi"))
                {
                    // The path is quoted so that install folders containing spaces parse as one
                    // command, and the quiet variant adds /S.
                    string uninst = "\"" + Path.Combine(target, "Uninstall.exe") + "\"";
                    k.SetValue("DisplayName", "Junkmochi");
                    k.SetValue("DisplayVersion", "1.0.0");
                    k.SetValue("Publisher", "Privovan Software OU");
                    k.SetValue("DisplayIcon", ExePathFor(target));
                    k.SetValue("InstallLocation", target);
                    k.SetValue("UninstallString", uninst);
                    k.SetValue("QuietUninstallString", uninst + " /S");
                    k.SetValue("URLInfoAbout", "https://app-homepage.example");
                    // Both values are written as DWORD 1, the registry kind these flags use.
                    k.SetValue("NoModify", 1, RegistryValueKind.DWord);
                    k.SetValue("NoRepair", 1, RegistryValueKind.DWord);
                    k.SetValue("EstimatedSize", 239000, RegistryValueKind.DWord);
                }
                Log("uninstall key written OK");
            }
            catch (Exception ex) { Log("WriteUninstall EX: " + ex); }
        }
    }
}
