/*
 * Tests the uninstaller window against a fake installation that the constructor builds for each
 * test. That installation has a copied sleep binary running from a scratch install folder, a
 * second copy running from another folder, a desktop shortcut, a Start-menu folder and an HKLM
 * uninstall key. Dispose kills any leftover processes and deletes the key, the scratch folder and
 * any new rap-uninstall-*.cmd scripts in the temp folder. ClickUninstall answers the modal message
 * boxes from a timer and records their titles in boxes, which the tests compare with the expected
 * dialog sequence. The Desinstalar tests set ComSpec to a stub shell or clear it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using RentAPhoneSetup;
using Xunit;

// One class, so that the tests, which share the working directory, ComSpec and HKLM, run one at a time.
public class UninstallerFormTests : IDisposable {
    const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\RaP";
    /// <summary>
    /// Resolves four levels above the test output folder to the stubs/cmd file, which the success
    /// test puts into ComSpec.
    /// </summary>
    static readonly string Cmd = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/cmd"));
    readonly string scratch = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "rap-test-" + Guid.NewGuid().ToString("N"))).FullName;
    readonly string oldDirectory = Environment.CurrentDirectory;
    /// <summary>
    /// Snapshot of scripts already in temp, taken before the test, so later checks and Dispose only
    /// consider scripts this test created.
    /// </summary>
    readonly string[] oldScripts = Scripts();
    readonly string installDir, shortcut, startMenu;
    /// <summary>
    /// installed runs inside installDir and should be stopped by a successful uninstall; elsewhere
    /// runs the same file name from another folder and must survive it.
    /// </summary>
    readonly Process installed, elsewhere;
    readonly UninstallerForm form = new UninstallerForm();
    readonly List<string> boxes = new List<string>();

    public UninstallerFormTests() {
        // Mono gives empty desktop and Start-menu folders, so the shortcut and the folder land in the working directory.
        Environment.CurrentDirectory = scratch;
        installDir = Path.Combine(scratch, "install");
        shortcut = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory), "Rent-A-Phone.lnk");
        startMenu = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "Rent-A-Phone");
        installed = StartApp(installDir);
        elsewhere = StartApp(Path.Combine(scratch, "other"));
        File.WriteAllText(shortcut, "");
        Directory.CreateDirectory(startMenu);
        Registry.LocalMachine.CreateSubKey(UninstallKey).SetValue("DisplayName", "Rent-A-Phone");
        form.Show();
    }

    public void Dispose() {
        form.Dispose();
        foreach (Process p in new[] { installed, elsewhere }) if (!p.HasExited) p.Kill();
        // Passing false lets Dispose succeed when the success test has already removed the key.
        Registry.LocalMachine.DeleteSubKeyTree(UninstallKey, false);
        Environment.CurrentDirectory = oldDirectory;
        Directory.Delete(scratch, true);
        foreach (string script in Scripts().Except(oldScripts)) File.Delete(script);
    }

    static Process StartApp(string dir) {
        // Each app is a copy of /bin/sleep renamed Rent-A-Phone.exe, so both processes share one
        // name and differ only by folder; the argument 60 keeps each alive for a minute unless
        // killed.
        File.Copy("/bin/sleep", Path.Combine(Directory.CreateDirectory(dir).FullName, "Rent-A-Phone.exe"));
        return Process.Start(Path.Combine(dir, "Rent-A-Phone.exe"), "60");
    }

    static string[] Scripts() => Directory.GetFiles(Path.GetTempPath(), "rap-uninstall-*.cmd");

    /// <summary>
    /// Recursive walk yielding every nested control, each parent before its children.
    /// </summary>
    static IEnumerable<Control> All(Control parent) => parent.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));

    /// <summary>
    /// Single throws unless exactly one button carries this text.
    /// </summary>
    Button ButtonNamed(string text) => All(form).OfType<Button>().Single(b => b.Text == text);

    // Points the form at the scratch install folder, clicks Desinstalar and answers its message boxes in turn.
    void ClickUninstall(params DialogResult[] answers) {
        // Sets the private installDir field so removal targets the scratch install folder.
        typeof(UninstallerForm).GetField("installDir", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(form, installDir);
        Queue<DialogResult> queue = new Queue<DialogResult>(answers);
        Form answered = null;
        // PerformClick blocks while a modal box runs its own message loop; the Windows Forms timer
        // still ticks inside that loop, which is how the boxes get answered.
        using (System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 50 }) {
            timer.Tick += delegate {
                // Skipping answered stops the box just closed from being answered again if it is
                // still listed for a tick.
                Form box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f != form && f != answered && f.Visible);
                if (box == null) return;
                boxes.Add(box.Text);
                answered = box;
                // Setting DialogResult closes the modal box; any box beyond the supplied answers
                // gets Cancel.
                box.DialogResult = queue.Count > 0 ? queue.Dequeue() : DialogResult.Cancel;
            };
            timer.Start();
            ButtonNamed("Desinstalar").PerformClick();
        }
    }

    void AssertButtonsEnabled() {
        Assert.True(ButtonNamed("Desinstalar").Enabled);
        Assert.True(ButtonNamed("Cancelar").Enabled);
    }

    void AssertNothingRemoved() {
        Assert.False(installed.HasExited);
        Assert.True(File.Exists(shortcut));
        Assert.True(Directory.Exists(startMenu));
        Assert.NotNull(Registry.LocalMachine.OpenSubKey(UninstallKey));
        Assert.True(Directory.Exists(installDir));
    }

    [Fact]
    public void WindowShowsTitleInstallPathLogoAndButtons() {
        Assert.Equal("Rent-A-Phone Uninstall", form.Text);
        List<string> labels = All(form).OfType<Label>().Select(l => l.Text).ToList();
        Assert.Contains("Desinstalador do Softphone Rent-A-Phone", labels);
        Assert.Contains("O Rent-A-Phone será removido do caminho:\r\n" + Path.GetDirectoryName(new Uri(typeof(UninstallerForm).Assembly.CodeBase).LocalPath), labels);
        Assert.NotNull(All(form).OfType<PictureBox>().Single().Image);
        AssertButtonsEnabled();
    }

    [Fact]
    public void CancelarClosesAndRemovesNothing() {
        ButtonNamed("Cancelar").PerformClick();
        Assert.True(form.IsDisposed);
        AssertNothingRemoved();
    }

    [Fact]
    public void DesinstalarYesRemovesTheAppAndCloses() {
        // Points the shell at the stub so any script the form launches runs under it.
        Environment.SetEnvironmentVariable("ComSpec", Cmd);
        ClickUninstall(DialogResult.Yes, DialogResult.OK);
        Assert.Equal(new[] { "Rent-A-Phone Uninstall", "Desinstalação concluída" }, boxes);
        Assert.True(form.IsDisposed);
        // Waits up to 5 seconds for the installed copy to exit, while the same-named copy
        // elsewhere must keep running.
        Assert.True(installed.WaitForExit(5000));
        Assert.False(elsewhere.HasExited);
        Assert.False(File.Exists(shortcut));
        Assert.False(Directory.Exists(startMenu));
        Assert.Null(Registry.LocalMachine.OpenSubKey(UninstallKey));
        // Folder and script removal may finish after the form closes, so this polls up to 100
        // times at 100 ms each, about 10 seconds.
        for (int i = 0; i < 100 && (Directory.Exists(installDir) || Scripts().Except(oldScripts).Any()); i++) Thread.Sleep(100);
        Assert.False(Directory.Exists(installDir));
        Assert.Empty(Scripts().Except(oldScripts));
    }

    [Fact]
    public void DesinstalarNoRemovesNothing() {
        ClickUninstall(DialogResult.No);
        Assert.Equal(new[] { "Rent-A-Phone Uninstall" }, boxes);
        AssertNothingRemoved();
        AssertButtonsEnabled();
    }

    [Fact]
    public void DesinstalarErrorShowsItAndEnablesTheButtons() {
        // With ComSpec cleared, the test expects the error box instead of the completion box.
        Environment.SetEnvironmentVariable("ComSpec", null);
        ClickUninstall(DialogResult.Yes, DialogResult.OK);
        Assert.Equal(new[] { "Rent-A-Phone Uninstall", "Erro na desinstalação" }, boxes);
        // The status label, found by its vertical position, is expected to be empty after the
        // error.
        Assert.Equal("", All(form).OfType<Label>().Single(l => l.Location.Y == 108).Text);
        Assert.True(Directory.Exists(installDir));
        AssertButtonsEnabled();
    }
}
