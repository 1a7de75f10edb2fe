/*
 * A WPF window, built in code, installs the program under the user's local application data folder
 * and shows a status line, a progress bar and one button. The first click starts the install on a
 * background task. Progress, success and failure reach the controls through
 * Dispatcher.BeginInvoke, since the task cannot touch them directly. After a successful install
 * the `installed` flag turns the same button into a launcher that starts the installed executable
 * and closes the window.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace JunkmochiInstaller
{
    public class MainWindow : Window
    {
        /// <summary>
        /// The same path is shown in the status text and passed to InstallCore for installing and
        /// for finding the executable to launch.
        /// </summary>
        readonly string target = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "Junkmochi");
        readonly TextBlock status = new TextBlock();
        readonly ProgressBar progress = new ProgressBar();
        readonly Button button = new Button();
        bool installed;

        public MainWindow()
        {
            Title = "Junkmochi installer";
            Width = 420;
            SizeToContent = SizeToContent.Height;
            status.Text = "Junkmochi will be installed in " + target;
            // The 0 to 1 range matches the fraction argument that InstallCore.Install passes to
            // its progress callback.
            progress.Minimum = 0; progress.Maximum = 1; progress.Height = 16; progress.Margin = new Thickness(0, 12, 0, 12);
            button.Content = "Install";
            button.Click += delegate(object s, RoutedEventArgs e)
            {
                // `installed` is only set after a successful install, so any click before that,
                // including a retry after a failure, installs again.
                if (installed) { Process.Start(InstallCore.ExePathFor(target)); Close(); }
                else Install();
            };

            var panel = new StackPanel();
            panel.Margin = new Thickness(16);
            panel.Children.Add(status);
            panel.Children.Add(progress);
            panel.Children.Add(button);
            Content = panel;
        }

        void Install()
        {
            // Disabling the button stops a second click from starting another install while this
            // one runs; both the success path and the failure path enable it again.
            button.IsEnabled = false;
            Task.Run(delegate()
            {
                try
                {
                    InstallCore.Install(target, delegate(string m, double f)
                    {
                        Dispatcher.BeginInvoke(new Action(delegate()
                        {
                            // An empty message keeps the previous status text and only moves the
                            // bar, as with the final ("", 1.0) report.
                            if (m.Length > 0) status.Text = m;
                            progress.Value = f;
                        }));
                    });
                    // Main's Telemetry.Flush waits for this after the window closes.
                    Telemetry.SendInstallPing();
                    Dispatcher.BeginInvoke(new Action(delegate()
                    {
                        status.Text = "Junkmochi is installed.";
                        button.Content = "Launch Junkmochi";
                        installed = true;
                        button.IsEnabled = true;
                    }));
                }
                catch (Exception ex)
                {
                    InstallCore.Log("install failed: " + ex);
                    Dispatcher.BeginInvoke(new Action(delegate()
                    {
                        status.Text = ex.Message;
                        button.IsEnabled = true;
                    }));
                }
            });
        }
    }
}
