/*
 * Covers three small helpers: a time-based gate that limits alert sounds, the choice of string
 * table from a locale name, and parsing a script result into a message position.
 */
using System;
using Xunit;

public class HelperTests {
    [Fact]
    public void SoundGatePlaysOnceInAShortSpan() {
        AlertSoundGate gate = new AlertSoundGate();
        DateTimeOffset now = DateTimeOffset.UtcNow;
        Assert.True(gate.ShouldPlay(now));
        // One second later is refused and ten seconds later plays again, so the quiet span ends
        // somewhere between the two.
        Assert.False(gate.ShouldPlay(now.AddSeconds(1)));
        Assert.True(gate.ShouldPlay(now.AddSeconds(10)));
    }

    [Theory]
    [InlineData("zh_TW", "zh-TW")]
    [InlineData("zh-Hans-HK", "zh-TW")]
    [InlineData("zh-Hant", "zh-TW")]
    [InlineData("zh", "zh-CN")]
    [InlineData("fr-FR", "en")]
    [InlineData(null, "en")]
    public void CopyFollowsTheLocale(string locale, string language) {
        Copy copy = Copy.ForLocale(locale);
        Assert.Equal(language, copy.Language);
        // Each TextId value needs one string in the table, whatever language was picked.
        Assert.Equal(Enum.GetValues(typeof(TextId)).Length, copy.Strings.Length);
    }

    [Theory]
    [InlineData("3", 3L)]
    [InlineData("null", null)]
    [InlineData("\"3\"", null)]
    [InlineData("2.5", null)]
    [InlineData("-1", null)]
    public void NavigationPositionIsAWholeNumber(string result, long? expected) {
        // Only a bare non-negative integer is accepted; a quoted number, a fraction, a negative
        // number or the JSON null all give null.
        Assert.Equal(expected, MessageNavigation.Position(result));
    }
}
