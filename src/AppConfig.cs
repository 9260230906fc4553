using System;
using System.IO;

/// <summary>
/// The saved entry address, one line in a text file in the configuration folder.
/// </summary>
internal static class AppConfig {
    private const string FileName = "entry.txt";
    private const string DefaultEntry = "https://localhost/";

    /// <summary>
    /// A missing, unreadable or invalid file gives the default entry, so the program always has an
    /// address to start with.
    /// </summary>
    internal static string Load(string directory) {
        try {
            return Policy.NormalizeAppUrl(File.ReadAllText(Path.Combine(directory, FileName))) ?? DefaultEntry;
        } catch (IOException) {
            return DefaultEntry;
        } catch (UnauthorizedAccessException) {
            return DefaultEntry;
        }
    }

    internal static bool Save(string directory, string url) {
        try {
            Directory.CreateDirectory(directory);
            File.WriteAllText(Path.Combine(directory, FileName), url);
            return true;
        } catch (IOException) {
            return false;
        } catch (UnauthorizedAccessException) {
            return false;
        }
    }
}
