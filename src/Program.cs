using System;
using System.IO;
using System.Windows.Forms;

internal static class Program {
    internal const string WindowTitle = "LANVORIO";
    private static readonly object LogLock = new object();

    internal static string ConfigurationDirectory {
        get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), WindowTitle); }
    }

    /// <summary>
    /// The browser profile, kept apart from the settings so it can be cleared on its own.
    /// </summary>
    internal static string ProfileDirectory {
        get { return Path.Combine(ConfigurationDirectory, "WebView2"); }
    }

    [STAThread]
    private static void Main() {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new BrowserForm(true, null, null));
    }

    /// <summary>
    /// Logging must never take the program down, so every failure here is swallowed.
    /// </summary>
    internal static void Log(string text) {
        try {
            lock (LogLock) {
                Directory.CreateDirectory(ConfigurationDirectory);
                File.AppendAllText(Path.Combine(ConfigurationDirectory, "program.log"),
                    DateTimeOffset.Now.ToString("yyyy-MM-dd HH:mm:ss.fff zzz") + " " + text + Environment.NewLine);
            }
        } catch {
        }
    }
}
