/*
 * Checks how a typed service address becomes the app URL, and how the chosen address is saved and
 * loaded. Policy.NormalizeAppUrl must trim the text, add https, lowercase the host and end the URL
 * with a slash, or return null when it refuses the text. AppConfig.Load and AppConfig.Save then
 * run against a temp folder that is thrown away afterwards. Load returns the default when the
 * folder is empty or when entry.txt holds an address that is refused.
 */
using System;
using System.IO;
using Xunit;

public class EntryTests {
    [Theory]
    [InlineData("Chat.Example", "https://chat.example/")]
    [InlineData("  https://chat.example:8443/sales_web  ", "https://chat.example:8443/sales_web/")]
    [InlineData("https://chat.example/sales_web/", "https://chat.example/sales_web/")]
    public void NormalizesEntry(string text, string expected) {
        // A bare host gains https and a trailing slash and is lowercased; surrounding spaces are
        // trimmed, while a non-default port and the sales_web path are kept.
        Assert.Equal(expected, Policy.NormalizeAppUrl(text));
    }

    [Theory]
    [InlineData(null)]
    [InlineData("   ")]
    [InlineData("http://chat.example/")]
    [InlineData("ftp://chat.example/")]
    [InlineData("https://user@chat.example/")]
    [InlineData("https://chat.example/?")]
    [InlineData("https://chat.example/#top")]
    [InlineData("https://chat.example/other/")]
    [InlineData("https://chat.example/sales_web/more")]
    public void RefusesInvalidEntry(string text) {
        // Null and blank text, a scheme other than https, user info, an empty query, a fragment,
        // and any path other than the root or sales_web itself all give null.
        Assert.Null(Policy.NormalizeAppUrl(text));
    }

    [Fact]
    public void SavedEntryIsLoadedAndBadFilesGiveTheDefault() {
        string directory = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        try {
            // The folder does not exist yet, so this is the default, and the default must itself
            // pass normalization.
            string fallback = AppConfig.Load(directory);
            Assert.NotNull(Policy.NormalizeAppUrl(fallback));
            Assert.True(AppConfig.Save(directory, "https://chat.example/sales_web/"));
            Assert.Equal("https://chat.example/sales_web/", AppConfig.Load(directory));
            // Overwriting the saved file with a refused path makes the next Load ignore it and
            // return the same default as the empty folder did.
            File.WriteAllText(Path.Combine(directory, "entry.txt"), "https://chat.example/other/");
            Assert.Equal(fallback, AppConfig.Load(directory));
            // A file where the folder should be makes the save fail, so the dialog stays open.
            string blocked = Path.Combine(directory, "blocked");
            File.WriteAllText(blocked, "");
            Assert.False(AppConfig.Save(blocked, "https://chat.example/"));
        } finally {
            // A recursive delete removes entry.txt and the blocking file together.
            Directory.Delete(directory, true);
        }
    }
}
