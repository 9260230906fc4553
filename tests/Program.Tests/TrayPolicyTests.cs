/*
 * Checks the pure decisions TrayPolicy makes for the tray icon: what closing a window does, which
 * state a restored window returns to, and when the icon blinks.
 */
using System.Windows.Forms;
using Xunit;

public class TrayPolicyTests {
    [Fact]
    public void UserCloseOfMainHidesToTrayOnlyWhenItCan() {
        // Only a user close of the main window, with the first flag true and the third false, can
        // hide it, and only when the fourth flag is true; the fifth flag true keeps the window
        // visible instead. A shutdown, a window that is not the main one, or the third flag true
        // closes it outright.
        Assert.Equal(CloseAction.Hide, TrayPolicy.Closing(true, CloseReason.UserClosing, false, true, false));
        Assert.Equal(CloseAction.KeepVisible, TrayPolicy.Closing(true, CloseReason.UserClosing, false, true, true));
        Assert.Equal(CloseAction.Close, TrayPolicy.Closing(true, CloseReason.UserClosing, false, false, false));
        Assert.Equal(CloseAction.Close, TrayPolicy.Closing(true, CloseReason.UserClosing, true, true, true));
        Assert.Equal(CloseAction.Close, TrayPolicy.Closing(true, CloseReason.WindowsShutDown, false, true, false));
        Assert.Equal(CloseAction.Close, TrayPolicy.Closing(false, CloseReason.UserClosing, false, true, false));
    }

    [Fact]
    public void RestoreBringsBackTheLastShownState() {
        // A normal window stays normal; a minimized one returns to the last shown state, and if
        // that state was also minimized it falls back to Normal.
        Assert.Equal(FormWindowState.Normal, TrayPolicy.RestoreState(FormWindowState.Normal, FormWindowState.Maximized));
        Assert.Equal(FormWindowState.Maximized, TrayPolicy.RestoreState(FormWindowState.Minimized, FormWindowState.Maximized));
        Assert.Equal(FormWindowState.Normal, TrayPolicy.RestoreState(FormWindowState.Minimized, FormWindowState.Minimized));
    }

    [Fact]
    public void TrayBlinksOnlyForPendingAlertsInTheBackground() {
        // Blinking needs the first two flags true and the last flag false.
        Assert.True(TrayPolicy.ShouldBlink(true, true, true, false));
        Assert.False(TrayPolicy.ShouldBlink(false, true, true, false));
        Assert.False(TrayPolicy.ShouldBlink(true, false, true, false));
        Assert.False(TrayPolicy.ShouldBlink(true, true, true, true));
    }
}
