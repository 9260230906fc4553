using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using Xunit;

/// <summary>
/// The main window as Program starts it, against the service stand-in, in the WebView2 stand-in
/// off Windows, on the display that xvfb-run gives; it reads what the program logs.
/// </summary>
public class BrowserFormTests {
    [Fact]
    public void MainWindowLoadsTheEntryAndAlertsForMessagesAndNotices() {
        string root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../.."));
        TcpListener free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        int port = ((IPEndPoint)free.LocalEndpoint).Port;
        free.Stop();
        string entry = "https://localhost:" + port + "/";
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")));
        string log = Path.Combine(Program.ConfigurationDirectory, "program.log");
        Process service = null;
        Form form = null;
        try {
            Run("dotnet", "build -nologo -v q \"" + Path.Combine(root, "stubs/service") + "\"");
            service = Process.Start("dotnet", "\"" + Path.Combine(root, "stubs/service/bin/Debug/net10.0/Service.dll") + "\" " + port);
            for (int i = 0; i < 300 && Run("curl", "-sk -o /dev/null " + entry) != 0; i++) {
                Thread.Sleep(100);
            }
            Assert.True(AppConfig.Save(Program.ConfigurationDirectory, entry));
            Thread ui = new Thread(() => {
                form = new BrowserForm(true, null, null);
                Application.Run(form);
            });
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
            Assert.True(Wait(log, "NAVIGATION main=True success=True status=200", 300));
            Assert.True(MessageAlerts(log, entry, "c1"));
            // Notices are read when the socket signs in or renews.
            Run("curl", "-sk -X POST " + entry + "control/notice?channel=Shop");
            Run("curl", "-sk -X POST " + entry + "control/session?scope=account-1");
            Assert.True(Wait(log, "ALERT_CHANNEL_SHOWN", 300));
            // Refresh reloads the page, and messages on its new socket still alert.
            File.Delete(log);
            form.Invoke(new Action(() => form.Controls.OfType<ToolStrip>().Single().Items[1].PerformClick()));
            Assert.True(Wait(log, "NAVIGATION main=True success=True status=200", 300));
            Assert.True(MessageAlerts(log, entry, "c2"));
            form.Invoke(new Action(Application.Exit));
            ui.Join(10000);
        } finally {
            if (service != null) {
                service.Kill();
            }
        }
    }

    // The page opens its socket after it has loaded, so a message may come before it: messages are
    // sent again until one alerts.
    static bool MessageAlerts(string log, string entry, string conversation) {
        for (int i = 0; i < 20 && !Wait(log, "ALERT_MESSAGE_SOUND", 10); i++) {
            Run("curl", "-sk -X POST " + entry + "control/message?conversation=" + conversation);
        }
        return Wait(log, "ALERT_MESSAGE_SOUND", 10);
    }

    static int Run(string file, string arguments) {
        using (Process process = Process.Start(new ProcessStartInfo(file, arguments) { UseShellExecute = false })) {
            process.WaitForExit();
            return process.ExitCode;
        }
    }

    static bool Wait(string log, string text, int tenths) {
        for (int i = 0; i < tenths; i++) {
            Thread.Sleep(100);
            if (File.Exists(log)) {
                using (StreamReader reader = new StreamReader(new FileStream(log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))) {
                    if (reader.ReadToEnd().Contains(text)) {
                        return true;
                    }
                }
            }
        }
        return false;
    }
}
