/*
 * Drives the launcher window in two ways. It builds the window in-process over a fresh launcher
 * service to check its status text, buttons and remember callback. It also starts the launcher as
 * a separate mono process with its own HOME to check which folder it picks at start. The process
 * tests seed a remembered-folder file and watch for the launcher to rewrite it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// Needs a display: run under xvfb-run.
public class MainFormTests {
    /// <summary>
    /// Builds the window over an empty config folder, with news read from a file in another new
    /// folder. rememberFolder receives the folder the window accepts.
    /// </summary>
    private static MainForm Window(string selection, Action<string> rememberFolder) {
        var service = new LauncherService(TestServer.NewFolder(), false);
        return new MainForm(service, selection, rememberFolder, new NewsService(service, Path.Combine(TestServer.NewFolder(), "News.signed.json")), new RepairService(service));
    }

    /// <summary>
    /// Searches nested controls too and takes the first match. A missing name throws instead of
    /// returning null.
    /// </summary>
    private static Control Find(Form form, string name) { return form.Controls.Find(name, true)[0]; }

    [Fact]
    public void WindowShowsAValidFolderAndRemembersIt() {
        var install = TestServer.Install("b1");
        string remembered = null;
        using (var form = Window(install, folder => remembered = folder)) {
            // The callback gets the folder's full path, as DirectoryInfo gives it.
            Assert.Equal(new DirectoryInfo(install).FullName, remembered);
            Assert.Equal("Base build b1, installed version Base build.", Find(form, "status").Text);
            Assert.True(Find(form, "play").Enabled);
        }
    }

    [Fact]
    public void WindowRefusesAFolderThatAwaitsRepair() {
        var install = TestServer.Install("b1");
        File.WriteAllText(Path.Combine(install, RepairManifestFormat.MarkerName), "");
        string remembered = null;
        using (var form = Window(install, folder => remembered = folder)) {
            // A folder awaiting repair is never remembered, and both actions stay disabled.
            Assert.Null(remembered);
            Assert.Equal("Finish Verify & Repair before updating or playing this installation.", Find(form, "status").Text);
            Assert.False(Find(form, "update").Enabled);
            Assert.False(Find(form, "play").Enabled);
        }
    }

    /// <summary>
    /// Starts the launcher as its users do, with a home of its own, and returns the file in which
    /// it remembers the chosen folder.
    /// </summary>
    private static Process Start(string exe, string arguments, string remembered, out string selectionFile) {
        var home = TestServer.NewFolder();
        // With XDG_DATA_HOME removed below, the test expects the remembered-folder file under the
        // new HOME's .local/share.
        selectionFile = Path.Combine(home, ".local", "share", "GarlaTo", "ShardwakeLauncher", "Game-folder.txt");
        Directory.CreateDirectory(Path.GetDirectoryName(selectionFile));
        // The seed starts with spaces and ends with a newline, so Remembered can tell it apart
        // from a value the launcher has written back.
        if (remembered != null) File.WriteAllText(selectionFile, "  " + remembered + "\n");
        var start = new ProcessStartInfo("mono", "\"" + exe + "\" " + arguments) { UseShellExecute = false };
        start.EnvironmentVariables["HOME"] = home;
        start.EnvironmentVariables.Remove("XDG_DATA_HOME");
        return Process.Start(start);
    }

    /// <summary>
    /// The window remembers the folder it validated, trimmed and normalized.
    /// </summary>
    private static string Remembered(string selectionFile, Process process, int seconds) {
        // Polls every 100 ms for up to the given seconds. It returns the file once it no longer
        // starts with a space, with trailing slashes removed, or null if it never changes. The
        // launcher process is killed in every case.
        try {
            for (var wait = 0; wait < seconds * 10; wait++) {
                Thread.Sleep(100);
                var text = File.Exists(selectionFile) ? File.ReadAllText(selectionFile) : "";
                if (text.Length > 0 && !text.StartsWith(" ", StringComparison.Ordinal)) return text.TrimEnd('/');
            }
            return null;
        } finally {
            process.Kill();
        }
    }

    [Fact]
    public void StartPicksTheFolderBesideTheExeThenInstallThenTheRememberedOne() {
        var exe = typeof(MainForm).Assembly.Location;
        var beside = TestServer.Install("b1");
        var installed = Path.Combine(beside, "ShardwakeLauncher.exe");
        // A copy of the launcher inside an install makes that folder the one beside the exe.
        File.Copy(exe, installed);
        string file;
        // The remembered folder is a different install, yet the folder beside the exe wins.
        var process = Start(installed, "", TestServer.Install("b1"), out file);
        Assert.Equal(beside, Remembered(file, process, 60));
        var chosen = TestServer.Install("b1");
        // --install outranks a remembered folder.
        process = Start(exe, "--install \"" + chosen + "\"", beside, out file);
        Assert.Equal(chosen, Remembered(file, process, 60));
        process = Start(exe, "", chosen, out file);
        Assert.Equal(chosen, Remembered(file, process, 60));
        // Any other arguments show the usage box and build no window.
        process = Start(exe, "--install", chosen, out file);
        // With no window nothing is rewritten, and five seconds is enough to see that.
        Assert.Null(Remembered(file, process, 5));
    }
}
