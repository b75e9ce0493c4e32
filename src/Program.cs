/*
 * Main chooses between a silent run and a Windows Forms window, and both paths end in DoInstall,
 * which runs its steps in a fixed order and reports progress through an optional callback. Running
 * copies are stopped first so their files can be overwritten. The embedded zip is then copied to a
 * temp file and extracted, the shortcuts and uninstall key are written, and the app is started.
 * InstallerForm runs DoInstall on a worker thread and marshals each report onto the UI thread,
 * using the button caption as its only state.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Threading;
using Microsoft.Win32;
using System.Windows.Forms;
using System.Drawing;

namespace SpCrmInstaller
{
    internal static class Program
    {
        /// <summary>
        /// STAThread is required for Windows Forms and for the COM shell object used to make
        /// shortcuts.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // Check command line arguments for silent installation
            bool silent = false;
            // Any one of the three switches, in any letter case, turns on silent mode; all other
            // arguments are ignored.
            foreach (var arg in args)
            {
                if (arg.Equals("/S", StringComparison.OrdinalIgnoreCase) || 
                    arg.Equals("/SILENT", StringComparison.OrdinalIgnoreCase) ||
                    arg.Equals("/VERYSILENT", StringComparison.OrdinalIgnoreCase))
                {
                    silent = true;
                }
            }

            if (silent)
            {
                // With both callbacks null, a silent run shows nothing and any failure caught in
                // DoInstall goes unreported.
                DoInstall(null, null);
            }
            else
            {
                Application.Run(new InstallerForm());
            }
        }

        /// <summary>
        /// Runs on whichever thread calls it. progressCallback gets a percent and a message, or -1
        /// with the error text, and onComplete runs only if no exception reaches the outer catch.
        /// Shortcut, registry, process-kill and launch failures are swallowed where they happen, so
        /// they never stop the install.
        /// </summary>
        public static void DoInstall(Action<int, string> progressCallback, Action onComplete)
        {
            try
            {
                UpdateStatus(progressCallback, 10, "Closing existing SP-CRM instances...");
                
                // Kill any running instance of desktop_app.exe
                foreach (var proc in Process.GetProcessesByName("desktop_app"))
                {
                    // Stopping running copies first frees their files so ExtractToFile can
                    // overwrite them. Each process gets up to three seconds to exit, and one that
                    // cannot be killed is skipped.
                    try
                    {
                        proc.Kill();
                        proc.WaitForExit(3000);
                    }
                    catch { }
                }

                // Determine install directory under LocalAppData (no administrator required)
                string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                string installDir = Path.Combine(localAppData, "Programs", "SP-CRM");

                if (!Directory.Exists(installDir))
                {
                    Directory.CreateDirectory(installDir);
                }

                UpdateStatus(progressCallback, 30, "Extracting application components...");

                // Extract payload zip from embedded resources
                Assembly asm = Assembly.GetExecutingAssembly();
                using (Stream stream = asm.GetManifestResourceStream("payload.zip"))
                {
                    if (stream == null)
                    {
                        throw new InvalidOperationException("Embedded installer payload not found.");
                    }

                    // ZipFile.OpenRead needs a file path, so the resource stream is first copied
                    // to a temp file. The GUID in N format (32 hex digits, no hyphens) gives each
                    // run its own file name.
                    string tempPayload = Path.Combine(Path.GetTempPath(), "spcrm_setup_payload_" + Guid.NewGuid().ToString("N") + ".zip");
                    using (FileStream fs = new FileStream(tempPayload, FileMode.Create, FileAccess.Write))
                    {
                        stream.CopyTo(fs);
                    }

                    try
                    {
                        using (ZipArchive archive = ZipFile.OpenRead(tempPayload))
                        {
                            int totalEntries = archive.Entries.Count;
                            int extractedCount = 0;

                            foreach (var entry in archive.Entries)
                            {
                                extractedCount++;
                                // Progress runs from 30 to 75 across the entries. With 4 entries, the
                                // second gives 30 + 0.5 * 45 = 52 (22.5 truncated) and the last gives
                                // 75. An empty archive never enters the loop, so no division by zero
                                // occurs.
                                int progressPercent = 30 + (int)((double)extractedCount / totalEntries * 45);
                                UpdateStatus(progressCallback, progressPercent, "Installing: " + Path.GetFileName(entry.FullName));

                                // GetFullPath resolves any .. segments in the entry name, and entries
                                // whose resolved path does not start with the install folder path are
                                // skipped instead of written.
                                string destPath = Path.GetFullPath(Path.Combine(installDir, entry.FullName));
                                if (!destPath.StartsWith(installDir, StringComparison.OrdinalIgnoreCase))
                                {
                                    continue;
                                }

                                // An entry with an empty Name has a FullName ending in a separator and
                                // stands for a folder.
                                if (string.IsNullOrEmpty(entry.Name))
                                {
                                    // Directory
                                    Directory.CreateDirectory(destPath);
                                }
                                else
                                {
                                    // File
                                    string parentDir = Path.GetDirectoryName(destPath);
                                    if (parentDir != null && !Directory.Exists(parentDir))
                                    {
                                        Directory.CreateDirectory(parentDir);
                                    }
                                    // Overwrite is on, so a reinstall replaces existing files.
                                    entry.ExtractToFile(destPath, true);
                                }
                            }
                        }
                    }
                    finally
                    {
                        try
                        {
                            File.Delete(tempPayload);
                        }
                        catch { }
                    }
                }

                UpdateStatus(progressCallback, 80, "Creating desktop and Start Menu shortcuts...");

                // Shortcuts, the uninstall icon and the final launch all point at this name inside
                // the extracted files; its existence is not checked here.
                string targetExe = Path.Combine(installDir, "desktop_app.exe");

                // Desktop shortcut (no elevation required for current user desktop)
                string desktopDir = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                string desktopLnk = Path.Combine(desktopDir, "SP-CRM.lnk");
                CreateShortcut(desktopLnk, targetExe, installDir, "SP-CRM Desktop Workstation");

                // Start Menu shortcut
                string startMenuDir = Environment.GetFolderPath(Environment.SpecialFolder.Programs);
                string startMenuFolder = Path.Combine(startMenuDir, "SP-CRM");
                if (!Directory.Exists(startMenuFolder))
                {
                    Directory.CreateDirectory(startMenuFolder);
                }
                string startMenuLnk = Path.Combine(startMenuFolder, "SP-CRM.lnk");
                CreateShortcut(startMenuLnk, targetExe, installDir, "SP-CRM Desktop Workstation");

                UpdateStatus(progressCallback, 90, "Configuring Windows program registry...");

                // Register uninstaller in Windows registry under CurrentUser (no elevation required)
                RegisterUninstall(installDir, targetExe, desktopLnk, startMenuFolder);

                UpdateStatus(progressCallback, 100, "Installation completed successfully!");

                // Launch the application
                try
                {
                    var psi = new ProcessStartInfo(targetExe)
                    {
                        WorkingDirectory = installDir
                    };
                    Process.Start(psi);
                }
                catch { }

                // Called even when the launch above fails, since that failure is swallowed.
                onComplete?.Invoke();
            }
            catch (Exception ex)
            {
                // The form leaves the bar unchanged for -1 and shows only the message. onComplete
                // is not called, so the form's button stays disabled.
                progressCallback?.Invoke(-1, "Error during installation: " + ex.Message);
            }
        }

        private static void UpdateStatus(Action<int, string> callback, int progress, string text)
        {
            callback?.Invoke(progress, text);
        }

        private static void CreateShortcut(string shortcutPath, string targetPath, string workingDir, string description)
        {
            // Use COM WScript.Shell for shell link creation
            try
            {
                // Late-bound COM through dynamic needs no interop assembly reference. If the
                // ProgID is not registered or any call throws, no shortcut is made and the install
                // goes on.
                Type shellType = Type.GetTypeFromProgID("WScript.Shell");
                if (shellType != null)
                {
                    dynamic shell = Activator.CreateInstance(shellType);
                    var shortcut = shell.CreateShortcut(shortcutPath);
                    shortcut.TargetPath = targetPath;
                    shortcut.WorkingDirectory = workingDir;
                    // The ",0" suffix selects the first icon stored inside the executable.
                    shortcut.IconLocation = targetPath + ",0";
                    shortcut.Description = description;
                    shortcut.Save();
                }
            }
            catch { }
        }

        private static void RegisterUninstall(string installDir, string targetExe, string desktopLnk, string startMenuFolder)
        {
            try
            {
                string regPath = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\SPCRM";
                // CreateSubKey opens the key if it already exists, so a reinstall overwrites the
                // same values. Entries under the current user's Uninstall key show in the
                // installed programs list for this user only.
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(regPath))
                {
                    if (key != null)
                    {
                        key.SetValue("DisplayName", "SP-CRM Desktop Workstation");
                        key.SetValue("DisplayIcon", targetExe + ",0");
                        key.SetValue("DisplayVersion", "1.1.14");
                        key.SetValue("Publisher", "KK Valroria (OPC) Private Limited");
                        key.SetValue("InstallLocation", installDir);
                        // Uninstalling runs rd /s /q, which deletes the install folder and
                        // everything in it without prompting, then deletes this key, the desktop
                        // shortcut and the Start Menu folder.
                        key.SetValue("UninstallString", "cmd.exe /c rd /s /q \"" + installDir + "\" & reg delete \"HKCU\\" + regPath
                            + "\" /f & del /f /q \"" + desktopLnk + "\" & rd /s /q \"" + startMenuFolder + "\"");
                        // NoModify and NoRepair set to 1 hide the modify and repair options for
                        // this entry.
                        key.SetValue("NoModify", 1, RegistryValueKind.DWord);
                        key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
                    }
                }
            }
            catch { }
        }
    }

    /// <summary>
    /// Window that starts the install on a button click and shows progress reported from the worker
    /// thread.
    /// </summary>
    public class InstallerForm : Form
    {
        private ProgressBar progressBar;
        private Label statusLabel;
        private Label headerTitle;
        private Label headerSubtitle;
        private Button actionButton;

        public InstallerForm()
        {
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            this.Text = "SP-CRM Setup - Windows Installer";
            this.Size = new Size(520, 360);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.BackColor = Color.FromArgb(248, 250, 252);

            // Header Panel
            Panel headerPanel = new Panel();
            headerPanel.Dock = DockStyle.Top;
            headerPanel.Height = 85;
            headerPanel.BackColor = Color.FromArgb(15, 23, 42);
            this.Controls.Add(headerPanel);

            headerTitle = new Label();
            headerTitle.Text = "SP-CRM Desktop Workstation";
            headerTitle.Font = new Font("Segoe UI", 14, FontStyle.Bold);
            headerTitle.ForeColor = Color.White;
            headerTitle.Location = new Point(24, 18);
            headerTitle.AutoSize = true;
            headerPanel.Controls.Add(headerTitle);

            headerSubtitle = new Label();
            headerSubtitle.Text = "Enterprise Cloud-Connected Client Setup Wizard (x64)";
            headerSubtitle.Font = new Font("Segoe UI", 9, FontStyle.Regular);
            headerSubtitle.ForeColor = Color.FromArgb(148, 163, 184);
            headerSubtitle.Location = new Point(25, 48);
            headerSubtitle.AutoSize = true;
            headerPanel.Controls.Add(headerSubtitle);

            // Welcome descriptive text
            Label welcomeText = new Label();
            welcomeText.Text = "This wizard will install SP-CRM Desktop onto your computer and configure desktop shortcuts, start menu entries, and licensing bindings.";
            welcomeText.Font = new Font("Segoe UI", 9, FontStyle.Regular);
            welcomeText.ForeColor = Color.FromArgb(51, 65, 85);
            welcomeText.Location = new Point(25, 110);
            welcomeText.Size = new Size(460, 40);
            this.Controls.Add(welcomeText);

            // Progress Bar
            progressBar = new ProgressBar();
            progressBar.Location = new Point(25, 165);
            progressBar.Size = new Size(455, 26);
            progressBar.Style = ProgressBarStyle.Continuous;
            this.Controls.Add(progressBar);

            // Status Label
            statusLabel = new Label();
            statusLabel.Text = "Ready to install. Click 'Install' to begin.";
            statusLabel.Font = new Font("Segoe UI", 8.5f, FontStyle.Regular);
            statusLabel.ForeColor = Color.FromArgb(100, 116, 139);
            statusLabel.Location = new Point(25, 205);
            statusLabel.Size = new Size(455, 30);
            this.Controls.Add(statusLabel);

            // Footer Panel
            Panel footerPanel = new Panel();
            footerPanel.Dock = DockStyle.Bottom;
            footerPanel.Height = 65;
            footerPanel.BackColor = Color.FromArgb(241, 245, 249);
            this.Controls.Add(footerPanel);

            // Action Button
            actionButton = new Button();
            actionButton.Text = "Install SP-CRM";
            actionButton.Font = new Font("Segoe UI", 9.5f, FontStyle.Bold);
            actionButton.BackColor = Color.FromArgb(15, 118, 110);
            actionButton.ForeColor = Color.White;
            actionButton.FlatStyle = FlatStyle.Flat;
            actionButton.FlatAppearance.BorderSize = 0;
            actionButton.Size = new Size(130, 36);
            actionButton.Location = new Point(350, 14);
            actionButton.Click += ActionButton_Click;
            footerPanel.Controls.Add(actionButton);
        }

        private void ActionButton_Click(object sender, EventArgs e)
        {
            // The caption doubles as state: onComplete sets it to Finish, after which a click
            // closes the window instead of installing again.
            if (actionButton.Text == "Finish")
            {
                this.Close();
                return;
            }

            // Start install
            actionButton.Enabled = false;
            statusLabel.Text = "Preparing installation...";

            // The install runs off the UI thread so the window keeps responding. As a background
            // thread it does not keep the process alive, so closing the window mid-install ends
            // the install with it.
            new Thread(() =>
            {
                Program.DoInstall(
                    (progress, msg) =>
                    {
                        // BeginInvoke needs a window handle, so updates are skipped when there is
                        // none. BeginInvoke queues the change on the UI thread without blocking
                        // the worker.
                        if (this.IsHandleCreated)
                        {
                            this.BeginInvoke(new MethodInvoker(() =>
                            {
                                if (progress >= 0)
                                {
                                    // The clamp keeps the value inside the bar's default 0 to 100
                                    // range, outside of which setting Value throws.
                                    progressBar.Value = Math.Min(100, Math.Max(0, progress));
                                }
                                statusLabel.Text = msg;
                            }));
                        }
                    },
                    () =>
                    {
                        if (this.IsHandleCreated)
                        {
                            this.BeginInvoke(new MethodInvoker(() =>
                            {
                                progressBar.Value = 100;
                                statusLabel.Text = "Installation finished! SP-CRM is starting...";
                                statusLabel.ForeColor = Color.FromArgb(15, 118, 110);
                                actionButton.Text = "Finish";
                                actionButton.Enabled = true;
                            }));
                        }
                    }
                );
            })
            {
                IsBackground = true
            }.Start();
        }
    }
}
