/*
 * Pure decisions for a tray-based window: what a close request does, which state a restored window
 * takes, and whether the tray should blink. Callers pass in all window state.
 */
using System.Windows.Forms;

internal static class TrayPolicy {
    internal static CloseAction Closing(bool main, CloseReason reason, bool explicitExit, bool trayReady, bool ownedVisible) {
        // Only a user closing the main window without an explicit exit is intercepted; every other
        // case closes.
        if (!main || explicitExit || reason != CloseReason.UserClosing) {
            return CloseAction.Close;
        }
        if (ownedVisible) {
            return CloseAction.KeepVisible;
        }
        // Without a tray icon, a hidden window could not be reopened, so it closes instead.
        if (!trayReady) {
            return CloseAction.Close;
        }
        return CloseAction.Hide;
    }

    internal static FormWindowState RestoreState(FormWindowState current, FormWindowState remembered) {
        if (current == FormWindowState.Normal || current == FormWindowState.Maximized) {
            return current;
        }
        // A minimized window returns to Maximized only if that state was remembered, otherwise to
        // Normal.
        return remembered == FormWindowState.Maximized ? FormWindowState.Maximized : FormWindowState.Normal;
    }

    internal static bool ShouldBlink(bool background, bool pending, bool trayReady, bool closing) {
        return background && pending && trayReady && !closing;
    }
}

internal enum CloseAction {
    Close,
    KeepVisible,
    Hide
}
