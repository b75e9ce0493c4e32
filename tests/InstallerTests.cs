/*
 * Tests the installer under Mono, both as a silent separate process and as a window driven inside
 * this test process. The silent test runs the built assembly with /S and a temporary HOME. It then
 * checks that a running desktop_app was ended, that files were extracted, that the uninstall
 * values were written to the registry and that the installed app started. The window tests point
 * LocalApplicationData at a temporary folder, click the install button through ClickInstall, and
 * poll the controls with WaitFor and Find while pumping messages.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Linq;
using SpCrmInstaller;
using Xunit;

namespace SpCrmInstaller.Tests
{
    // One class, so that no two installs run at once: each one ends every desktop_app process.
    public class InstallerTests
    {
        private static string NewTempDir()
        {
            string dir = Path.Combine(Path.GetTempPath(), "spcrm_test_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>
        /// Checks the condition every 20 ms and fails the test once 60 seconds pass. DoEvents runs
        /// between checks so the form, which lives on this thread, can apply pending text and
        /// button changes during the install.
        /// </summary>
        private static void WaitFor(Func<bool> condition)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(watch.Elapsed < TimeSpan.FromSeconds(60), "timed out");
                Application.DoEvents();
                Thread.Sleep(20);
            }
        }

        /// <summary>
        /// Searches depth-first and returns the first match, checking each child before that
        /// child's descendants, or null when nothing matches.
        /// </summary>
        private static T Find<T>(Control parent, Func<T, bool> match) where T : Control
        {
            foreach (Control child in parent.Controls)
            {
                if (child is T found && match(found)) return found;
                T inner = Find(child, match);
                if (inner != null) return inner;
            }
            return null;
        }

        [Fact]
        public void SilentInstallExtractsRegistersStartsAndStopsOldCopy()
        {
            string home = NewTempDir();
            string installDir = Path.Combine(home, ".local", "share", "Programs", "SP-CRM");

            // Mono names a managed process mono-sgen, so the running copy is a native one.
            string oldCopy = Path.Combine(home, "desktop_app");
            // A copy of /bin/sleep named desktop_app gives a native process with that name for the
            // installer to end; the argument 120 keeps it alive well past the install unless it is
            // killed.
            File.Copy("/bin/sleep", oldCopy);
            Process.Start("chmod", "+x " + oldCopy).WaitForExit();
            Process running = Process.Start(oldCopy, "120");
            try
            {
                var psi = new ProcessStartInfo("mono", "\"" + typeof(InstallerForm).Assembly.Location + "\" /S")
                {
                    UseShellExecute = false,
                    WorkingDirectory = home
                };
                // Mono places the local data folder, the Desktop and its registry under HOME, so
                // every path asserted below lies inside the temporary folder. XDG_DATA_HOME is
                // removed so it cannot redirect the install folder away from HOME/.local/share.
                psi.EnvironmentVariables["HOME"] = home;
                psi.EnvironmentVariables.Remove("XDG_DATA_HOME");
                using (Process installer = Process.Start(psi))
                {
                    // The silent install gets up to 120 seconds, and any nonzero exit code fails
                    // the test.
                    Assert.True(installer.WaitForExit(120000));
                    Assert.Equal(0, installer.ExitCode);
                }

                Assert.True(running.WaitForExit(5000), "the running desktop_app was not ended");
                Assert.True(File.Exists(Path.Combine(installDir, "desktop_app.exe")));

                // Mono keeps registry keys as values.xml files with lowercased key names, so the
                // SPCRM key is read back by mapping each value element's name attribute to its
                // text.
                string values = Path.Combine(home, ".mono", "registry", "CurrentUser", "software", "microsoft",
                    "windows", "currentversion", "uninstall", "spcrm", "values.xml");
                var read = XDocument.Load(values).Root.Elements("value")
                    .ToDictionary(v => (string)v.Attribute("name"), v => v.Value);
                Assert.Equal("SP-CRM Desktop Workstation", read["DisplayName"]);
                Assert.Equal("1.1.14", read["DisplayVersion"]);
                Assert.Equal("KK Valroria (OPC) Private Limited", read["Publisher"]);
                Assert.Equal(installDir, read["InstallLocation"]);
                // Under Mono the desktop is HOME/Desktop and the Start Menu folder is made in the working folder.
                Assert.Equal("cmd.exe /c rd /s /q \"" + installDir + "\" & reg delete \"HKCU\\Software\\Microsoft\\Windows"
                    + "\\CurrentVersion\\Uninstall\\SPCRM\" /f & del /f /q \"" + Path.Combine(home, "Desktop", "SP-CRM.lnk")
                    + "\" & rd /s /q \"SP-CRM\"", read["UninstallString"]);

                string started = Path.Combine(installDir, "started.txt");
                // The app writes started.txt only after the installer launches it, so the test
                // waits for the file; finding the install folder in its text shows the app ran
                // from there.
                WaitFor(() => File.Exists(started));
                Assert.Contains(installDir, File.ReadAllText(started));
            }
            finally
            {
                // Kills the sleep copy only if the installer did not end it, so a failed assertion
                // leaves no stray process behind.
                if (!running.HasExited) running.Kill();
            }
        }

        // Runs the window against LocalApplicationData in a temporary folder, from which Mono takes
        // XDG_DATA_HOME, and clicks "Install SP-CRM".
        private static InstallerForm ClickInstall(string dataHome, out Button button, out Label status)
        {
            // This is set on the test process itself, so it stays in effect for tests that run
            // later in the same run.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", dataHome);
            // Mono has no Start Menu folder, so that SP-CRM folder is made in the working folder.
            Environment.CurrentDirectory = dataHome;
            var form = new InstallerForm();
            form.Show();
            button = Find<Button>(form, b => b.Text == "Install SP-CRM");
            // The label is found by its starting text, which must match exactly; the reference
            // stays valid after the text changes.
            status = Find<Label>(form, l => l.Text == "Ready to install. Click 'Install' to begin.");
            button.PerformClick();
            // No messages have been pumped yet, so the disabled button and the new status must
            // come directly from the click handler.
            Assert.False(button.Enabled);
            Assert.Equal("Preparing installation...", status.Text);
            return form;
        }

        [Fact]
        public void InteractiveInstallEndsWithFinishWhichClosesTheWindow()
        {
            string dataHome = NewTempDir();
            InstallerForm form = ClickInstall(dataHome, out Button button, out Label status);
            WaitFor(() => button.Text == "Finish" && button.Enabled);

            // The progress bar reaching 100 and the extracted exe existing show the whole install
            // ran before the button became Finish.
            Assert.Equal(100, Find<ProgressBar>(form, p => true).Value);
            Assert.Equal("Installation finished! SP-CRM is starting...", status.Text);
            Assert.True(File.Exists(Path.Combine(dataHome, "Programs", "SP-CRM", "desktop_app.exe")));
            WaitFor(() => File.Exists(Path.Combine(dataHome, "Programs", "SP-CRM", "started.txt")));

            button.PerformClick();
            // A form opened with Show is disposed when it closes, so this proves the Finish click
            // closed the window.
            Assert.True(form.IsDisposed);
        }

        [Fact]
        public void FailedInstallShowsErrorAndKeepsButtonDisabled()
        {
            string dataHome = NewTempDir();
            Directory.CreateDirectory(Path.Combine(dataHome, "Programs"));
            // A plain file sitting where the install folder should go makes creating that folder
            // fail, which drives the install to its error path.
            File.WriteAllText(Path.Combine(dataHome, "Programs", "SP-CRM"), "a file where the install folder goes");
            InstallerForm form = ClickInstall(dataHome, out Button button, out Label status);
            try
            {
                WaitFor(() => status.Text.StartsWith("Error during installation: "));
                // Let any further report arrive before checking that none turned the button to Finish.
                Thread.Sleep(500);
                Application.DoEvents();
                Assert.False(button.Enabled);
                Assert.Equal("Install SP-CRM", button.Text);
            }
            finally
            {
                // Closes the form even when an assertion fails, so the window does not outlive the
                // test.
                form.Close();
            }
        }
    }
}
