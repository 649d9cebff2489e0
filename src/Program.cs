/*
 * Starts the launcher by picking a game folder and opening the main window with the launch, news
 * and repair services. It passes RememberFolder so the window can save a chosen folder for the
 * current user. Unrecognised arguments end the run before any service is built.
 */
using System;
using System.IO;
using System.Text;
using System.Windows.Forms;

static class Program
{
    private static readonly string SettingsDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GarlaTo", "ShardwakeLauncher");
    private static readonly string SelectionFile = Path.Combine(SettingsDirectory, "Game-folder.txt");

    [STAThread]
    static void Main(string[] args)
    {
        ParallelFetch.Prepare();
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        string currentFolder = AppDomain.CurrentDomain.BaseDirectory;
        // A build manifest beside the executable takes priority over the remembered folder. With
        // neither, the selection is an empty string.
        string selection = File.Exists(Path.Combine(currentFolder, "Shardwake.build.json")) ? currentFolder : LastFolder();
        // Exactly "--install <folder>" overrides both choices, while any other non-empty argument
        // list shows usage and exits.
        if (args.Length == 2 && args[0] == "--install") selection = args[1];
        else if (args.Length != 0)
        {
            MessageBox.Show("Use ShardwakeLauncher.exe or ShardwakeLauncher.exe --install <game folder>.", "Shardwake Launcher", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        LauncherService service = new LauncherService(currentFolder, false);
        NewsService news = new NewsService(service, Path.Combine(SettingsDirectory, "News.signed.json"));
        Application.Run(new MainForm(service, selection, RememberFolder, news, new RepairService(service)));
    }
    /// <summary>
    /// Files of 32768 bytes or more are ignored, and read failures fall back to an empty selection.
    /// </summary>
    private static string LastFolder() { try { if (File.Exists(SelectionFile) && new FileInfo(SelectionFile).Length < 32768) return File.ReadAllText(SelectionFile).Trim(); } catch (IOException) { } catch (UnauthorizedAccessException) { } return ""; }
    /// <summary>
    /// Write failures are swallowed so saving never interrupts the window, and the text is written
    /// without a byte order mark.
    /// </summary>
    private static void RememberFolder(string selection) { try { Directory.CreateDirectory(Path.GetDirectoryName(SelectionFile)); File.WriteAllText(SelectionFile, selection, new UTF8Encoding(false)); } catch (IOException) { } catch (UnauthorizedAccessException) { } }
}
