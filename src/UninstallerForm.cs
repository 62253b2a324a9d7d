/*
 * A Windows Forms dialog that uninstalls the application from the folder the running executable
 * itself sits in. After the user confirms, Uninstall stops any matching running copy, then deletes
 * shortcuts and the uninstall registry entries, and finally hands removal of the install folder to
 * a hidden command script. The folder is deleted only after this process has had time to exit,
 * because the uninstaller runs from inside it. Most steps swallow their own errors, so a failure
 * in one step does not stop the steps that follow.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;

namespace RentAPhoneSetup {
    public class UninstallerForm : Form {
        Button btnUninstall, btnCancel;
        Label statusLabel;
        string installDir;

        public UninstallerForm() {
            // The trailing separator is trimmed so the path joins cleanly in Path.Combine and in
            // the script, which adds its own backslash when testing for the folder.
            installDir = AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);

            Text = "Rent-A-Phone Uninstall";
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ClientSize = new Size(640, 320);
            Font = new Font("Segoe UI", 9F);
            // If icon extraction fails, the form keeps its default icon.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

            BuildHeader();
            BuildBody();
            BuildFooter();
        }

        void BuildHeader() {
            Panel header = new Panel { Dock = DockStyle.Top, Height = 82, BackColor = Color.White };
            Controls.Add(header);

            PictureBox logo = new PictureBox { Location = new Point(18, 12), Size = new Size(128, 58), SizeMode = PictureBoxSizeMode.Zoom };
            // GetResource returns null when the resource is missing, and the logo is then left
            // blank.
            using (Stream s = GetResource("RapLogo.png"))
                if (s != null) logo.Image = Image.FromStream(s);
            header.Controls.Add(logo);

            Label title = new Label { Location = new Point(165, 16), Size = new Size(430, 28), Font = new Font("Segoe UI", 12F, FontStyle.Bold), Text = "Desinstalador do Softphone Rent-A-Phone" };
            header.Controls.Add(title);

            Label subtitle = new Label { Location = new Point(167, 47), Size = new Size(420, 22), Text = "Este assistente irá remover o aplicativo deste computador." };
            header.Controls.Add(subtitle);
        }

        void BuildBody() {
            // The body starts below the 82-pixel header, and 82 + 178 + 60 (footer) fills the
            // 320-pixel client height.
            Panel body = new Panel { Location = new Point(0, 82), Size = new Size(640, 178) };
            Controls.Add(body);

            Label lbl = new Label { Location = new Point(30, 28), Size = new Size(570, 62), Text = "O Rent-A-Phone será removido do caminho:\r\n" + installDir };
            body.Controls.Add(lbl);

            // The status label stays empty until Uninstall writes progress or result text to it.
            statusLabel = new Label { Location = new Point(30, 108), Size = new Size(570, 40), Text = "" };
            body.Controls.Add(statusLabel);
        }

        void BuildFooter() {
            Panel footer = new Panel { Dock = DockStyle.Bottom, Height = 60, BackColor = SystemColors.Control };
            Controls.Add(footer);

            btnUninstall = new Button { Text = "Desinstalar", Location = new Point(420, 16), Size = new Size(96, 28) };
            btnCancel = new Button { Text = "Cancelar", Location = new Point(526, 16), Size = new Size(90, 28) };
            footer.Controls.Add(btnUninstall);
            footer.Controls.Add(btnCancel);

            btnUninstall.Click += delegate { Uninstall(); };
            btnCancel.Click += delegate { Close(); };
        }

        void Uninstall() {
            DialogResult result = MessageBox.Show(this, "Deseja remover o Rent-A-Phone deste computador?", "Rent-A-Phone Uninstall", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            // Any answer other than Yes leaves everything untouched.
            if (result != DialogResult.Yes) return;

            try {
                btnUninstall.Enabled = false;
                btnCancel.Enabled = false;
                statusLabel.Text = "Removendo. Aguarde...";
                // Refresh forces a repaint, so the status text appears before the blocking steps
                // run on the UI thread.
                Refresh();

                // The running app is stopped first so its files are no longer in use when the
                // folder removal runs.
                KillInstalledApp();
                RemoveShortcuts();
                RemoveRegistryKeys();
                ScheduleInstallDirRemoval();

                statusLabel.Text = "Desinstalação concluída.";
                MessageBox.Show(this, "Rent-A-Phone foi removido deste computador.", "Desinstalação concluída", MessageBoxButtons.OK, MessageBoxIcon.Information);
                Close();
            }
            catch (Exception ex) {
                // Steps that already succeeded are not undone. The buttons are re-enabled so the
                // user can retry or cancel.
                statusLabel.Text = "";
                MessageBox.Show(this, ex.Message, "Erro na desinstalação", MessageBoxButtons.OK, MessageBoxIcon.Error);
                btnUninstall.Enabled = true;
                btnCancel.Enabled = true;
            }
        }

        void KillInstalledApp() {
            string exePath = Path.Combine(installDir, "Rent-A-Phone.exe");
            // A process is killed only when its main module path matches the installed exe,
            // ignoring case. Processes whose module cannot be read throw and are skipped.
            foreach (Process p in Process.GetProcessesByName("Rent-A-Phone")) {
                try {
                    if (string.Equals(p.MainModule.FileName, exePath, StringComparison.OrdinalIgnoreCase)) p.Kill();
                }
                catch { }
            }
        }

        void RemoveShortcuts() {
            string desktopShortcut = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory), "Rent-A-Phone.lnk");
            string commonStartMenu = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms), "Rent-A-Phone");
            string userStartMenu = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "Rent-A-Phone");
            TryDeleteFile(desktopShortcut);
            TryDeleteDirectory(commonStartMenu);
            // When both start-menu paths resolve to the same folder, the second delete is skipped.
            if (!string.Equals(commonStartMenu, userStartMenu, StringComparison.OrdinalIgnoreCase)) TryDeleteDirectory(userStartMenu);
        }

        void RemoveRegistryKeys() {
            DeleteUninstallKey(RegistryView.Registry32);
            // On a 64-bit OS, the key is removed from both registry views because it may have been
            // written to either one. The 32-bit view is still tried on 32-bit systems.
            if (Environment.Is64BitOperatingSystem) DeleteUninstallKey(RegistryView.Registry64);
        }

        void DeleteUninstallKey(RegistryView view) {
            try {
                using (RegistryKey lm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view)) {
                    // With false, a missing key raises no error. Other errors are swallowed by the
                    // catch.
                    lm.DeleteSubKeyTree(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\RaP", false);
                }
            }
            catch { }
        }

        void ScheduleInstallDirRemoval() {
            // The GUID in "N" format (32 hex digits) gives each run its own script name in the
            // temp folder.
            string scriptPath = Path.Combine(Path.GetTempPath(), "rap-uninstall-" + Guid.NewGuid().ToString("N") + ".cmd");
            // The script waits 3 seconds, then makes up to 20 removal attempts one second apart,
            // stopping once the folder is gone. It then deletes itself through %~f0. Changing to
            // %TEMP% keeps cmd's working directory out of the folder being removed.
            string script = "@echo off\r\n"
                + "cd /d \"%TEMP%\"\r\n"
                + "timeout /t 3 /nobreak >nul\r\n"
                + "for /l %%i in (1,1,20) do (\r\n"
                + "  if exist \"%INSTALL_DIR%\\\" rmdir /s /q \"%INSTALL_DIR%\" >nul 2>nul\r\n"
                + "  if not exist \"%INSTALL_DIR%\\\" goto done\r\n"
                + "  timeout /t 1 /nobreak >nul\r\n"
                + ")\r\n"
                + ":done\r\n"
                + "del \"%~f0\"\r\n";
            File.WriteAllText(scriptPath, script, Encoding.ASCII);
            ProcessStartInfo psi = new ProcessStartInfo { FileName = Environment.GetEnvironmentVariable("ComSpec"), Arguments = "/c \"" + scriptPath + "\"", WindowStyle = ProcessWindowStyle.Hidden, WorkingDirectory = Path.GetTempPath(), CreateNoWindow = true, UseShellExecute = false };
            // The folder path reaches the script as an environment variable rather than as script
            // text, so it is not altered by the ASCII encoding. This requires UseShellExecute to
            // be false.
            psi.EnvironmentVariables["INSTALL_DIR"] = installDir;
            // The script is not waited on and keeps running after the form closes.
            Process.Start(psi);
        }

        void TryDeleteFile(string path) {
            try { if (File.Exists(path)) File.Delete(path); } catch { }
        }

        void TryDeleteDirectory(string path) {
            try { if (Directory.Exists(path)) Directory.Delete(path, true); } catch { }
        }

        Stream GetResource(string name) {
            // The name must match the manifest resource name exactly, or null is returned.
            return Assembly.GetExecutingAssembly().GetManifestResourceStream(name);
        }
    }
}
