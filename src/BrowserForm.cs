/*
 * Hosts a WebView2 browser in a WinForms window: the main window loads the configured app address,
 * and popups become owned BrowserForms that share its environment and root. In the main window,
 * DevTools Protocol WebSocket events are fed to MessageAttention. That drives window flashing, a
 * blinking tray icon, message sounds, and paged reads of channel notices run through
 * Runtime.evaluate, which end in a dismissible banner. Revision counters are incremented on reset,
 * activation, hiding and owned-window returns, so async continuations that captured an older value
 * stop acting. Closing the main window asks TrayPolicy whether to really close, hide to the tray,
 * or keep an owned window in front.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

internal sealed class BrowserForm : Form
{
  /// <summary>
  /// Win32 activation message id; WndProc treats a nonzero low word of wParam as the window
  /// becoming active.
  /// </summary>
  private const int WM_ACTIVATE = 0x0006;
  private readonly bool main;
  /// <summary>
  /// The main window for popups and the form itself for the main window; shared state such as
  /// appUrl, activationRevision and attention stopping is always read through it.
  /// </summary>
  private readonly BrowserForm root;
  private readonly Copy copy;
  private readonly WebView2 view = new WebView2();
  private readonly Panel startupPanel = new Panel();
  /// <summary>
  /// Tracks pending chat messages that activation may later open; channelNotices keeps track of
  /// which channel notices were already seen.
  /// </summary>
  private readonly MessageAttention attention = new MessageAttention();
  private readonly ChannelNoticeAttention channelNotices = new ChannelNoticeAttention();
  /// <summary>
  /// Separate gates for message sounds and channel alerts, each asked with the current UTC time
  /// before a system sound plays.
  /// </summary>
  private readonly AlertSoundGate messageSound = new AlertSoundGate();
  private readonly AlertSoundGate channelSound = new AlertSoundGate();
  private TableLayoutPanel channelBanner;
  private Label channelBannerText;
  private Timer channelBannerTimer;
  private Timer channelRetryTimer;
  /// <summary>
  /// Distinct alert texts, joined by newlines into the banner label; cleared when the banner is
  /// closed or when a new alert arrives while the banner is hidden and nothing is pending.
  /// </summary>
  private readonly System.Collections.Generic.List<string> channelBannerAlerts = new System.Collections.Generic.List<string>();
  /// <summary>
  /// Set when a channel alert arrived while no window of the app was in the foreground;
  /// StopAttention uses it to show the banner again, then clears it.
  /// </summary>
  private bool channelAlertPending;
  /// <summary>
  /// Single-flight channel reader: Running marks a loop in progress, Again asks it for one more
  /// pass, Failures counts consecutive incomplete reads for the retry limit.
  /// </summary>
  private bool channelReadRunning;
  private bool channelReadAgain;
  private int channelReadFailures;
  private CoreWebView2Environment environment;
  private bool starting;
  private bool closing;
  private bool offline;
  private bool attentionEnabled;
  private string retryUrl;
  private string appUrl;
  /// <summary>
  /// Bumped by ResetAttention, so DevTools handlers, reads and sounds that captured the older value
  /// do nothing more.
  /// </summary>
  private long attentionRevision;
  /// <summary>
  /// Bumped on activation, deactivation, hiding and owned returns; OpenPendingAsync stops when its
  /// captured value no longer matches.
  /// </summary>
  private long activationRevision;
  private long ownedReturnRevision;
  /// <summary>
  /// Set by WndProc on each activation: true when the window losing activation is not one of this
  /// app's windows.
  /// </summary>
  private bool activationFromOutside;
  /// <summary>
  /// True from an owned window closing until the message posted by ReturnFromOwned runs; it blocks
  /// pending-message navigation during that gap.
  /// </summary>
  private bool ownedReturn;
  private NotifyIcon tray;
  private ContextMenuStrip trayMenu;
  private Timer trayTimer;
  private Icon trayNormalIcon;
  private Icon trayAlertIcon;
  private bool trayReady;
  private bool trayAlertFrame;
  private bool trayHidden;
  /// <summary>
  /// Guards RestoreFromTrayAsync against re-entry and makes the Activated handler skip navigation,
  /// because the restore does its own.
  /// </summary>
  private bool restoringFromTray;
  private bool explicitExit;
  /// <summary>
  /// Last Normal or Maximized state, reapplied when the window comes back from the tray.
  /// </summary>
  private FormWindowState restoreState = FormWindowState.Maximized;
  /// <summary>
  /// Receivers and the exact delegates attached to them are kept so DetachAttention can unsubscribe
  /// precisely those handlers.
  /// </summary>
  private CoreWebView2DevToolsProtocolEventReceiver createdReceiver;
  private CoreWebView2DevToolsProtocolEventReceiver receivedReceiver;
  private CoreWebView2DevToolsProtocolEventReceiver closedReceiver;
  private EventHandler<CoreWebView2DevToolsProtocolEventReceivedEventArgs> createdHandler;
  private EventHandler<CoreWebView2DevToolsProtocolEventReceivedEventArgs> receivedHandler;
  private EventHandler<CoreWebView2DevToolsProtocolEventReceivedEventArgs> closedHandler;

  /// <summary>
  /// Popups pass their owner and the shared environment; the main window passes no owner and
  /// becomes its own root.
  /// </summary>
  internal BrowserForm(bool isMain, BrowserForm owner, CoreWebView2Environment sharedEnvironment)
  {
    copy = Copy.ForLocale(System.Globalization.CultureInfo.CurrentUICulture.Name);
    main = isMain;
    root = owner ?? this;
    // Only the main window reads the saved configuration; popups copy root's address so navigation
    // policy checks use the same entry.
    appUrl = main ? AppConfig.Load(Program.ConfigurationDirectory) : root.appUrl;
    retryUrl = root.appUrl;
    environment = sharedEnvironment;
    this.Text = Program.WindowTitle;
    // Layout is authored at 96 DPI and scaled to the monitor's DPI.
    this.AutoScaleDimensions = new SizeF(96F, 96F);
    this.AutoScaleMode = AutoScaleMode.Dpi;
    Size = main ? new Size(1280, 800) : new Size(900, 780);
    MinimumSize = main ? new Size(1024, 680) : new Size(360, 600);
    if (main)
    {
      WindowState = FormWindowState.Maximized;
    }
    StartPosition = FormStartPosition.CenterScreen;
    Icon = System.Drawing.Icon.ExtractAssociatedIcon(Application.ExecutablePath);
    Panel content = new Panel { Dock = DockStyle.Fill };
    Controls.Add(content);
    view.Dock = DockStyle.Fill;
    content.Controls.Add(view);
    startupPanel.Dock = DockStyle.Fill;
    startupPanel.BackColor = Color.FromArgb(244, 247, 251);
    startupPanel.Visible = false;
    // The startup panel shares the content panel with the view; it stays hidden until
    // ShowStartupError fills it and brings it to front.
    content.Controls.Add(startupPanel);
    if (main)
    {
      // The tray is set up first, so trayReady is known before any close request reaches
      // TrayPolicy.
      InitializeTray();
      ToolStrip toolbar = new ToolStrip
      {
        Dock = DockStyle.Top,
        GripStyle = ToolStripGripStyle.Hidden,
        CanOverflow = false
      };
      ToolStripButton domain = new ToolStripButton(copy.T(TextId.DomainSettings))
      {
        DisplayStyle = ToolStripItemDisplayStyle.Text,
        AccessibleName = copy.T(TextId.DomainSettings)
      };
      ToolStripButton refreshButton = new ToolStripButton(copy.T(TextId.Refresh))
      {
        DisplayStyle = ToolStripItemDisplayStyle.Text,
        AccessibleName = copy.T(TextId.Refresh)
      };
      domain.Click += delegate { SetDomain(); };
      refreshButton.Click += async delegate { await RefreshAsync(); };
      toolbar.Items.Add(domain);
      toolbar.Items.Add(refreshButton);
      Controls.Add(toolbar);
      // Banner for channel alerts, docked at the top of the content panel and hidden until
      // ShowChannelOffline shows it.
      channelBanner = new TableLayoutPanel
      {
        Dock = DockStyle.Top,
        AutoSize = true,
        ColumnCount = 2,
        Padding = new Padding(12, 8, 12, 8),
        BackColor = SystemColors.Info,
        Visible = false
      };
      channelBanner.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
      channelBanner.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
      channelBannerText = new Label
      {
        AutoSize = true,
        ForeColor = SystemColors.InfoText,
        MaximumSize = new Size(1100, 0),
        Anchor = AnchorStyles.Left | AnchorStyles.Right
      };
      Button channelBannerClose = new Button
      {
        Text = "×",
        AutoSize = true,
        AccessibleName = copy.T(TextId.CloseAlert),
        FlatStyle = FlatStyle.Flat,
        Anchor = AnchorStyles.Top | AnchorStyles.Right
      };
      // Dismissing also forgets the collected texts, so the next alert starts a fresh list.
      channelBannerClose.Click += delegate { channelBanner.Visible = false; channelBannerAlerts.Clear(); };
      channelBanner.Controls.Add(channelBannerText, 0, 0);
      channelBanner.Controls.Add(channelBannerClose, 1, 0);
      content.Controls.Add(channelBanner);
      // Keeps the banner above the view in z-order so it is not drawn behind it.
      channelBanner.BringToFront();
      content.Resize += delegate {
        // Label wrap width follows the content width minus 100 with a floor of 200; for example,
        // width 900 gives 800, and width 250 gives 200.
        channelBannerText.MaximumSize = new Size(Math.Max(200, content.ClientSize.Width - 100), 0);
      };
      // Auto-hide runs every 15 seconds, but the banner only hides once an app window is in the
      // foreground; until then the timer keeps ticking and checks again.
      channelBannerTimer = new Timer { Interval = 15000 };
      channelBannerTimer.Tick += delegate {
        if (!WindowAttention.FamilyForeground(Handle))
        {
          return;
        }
        channelBannerTimer.Stop();
        channelBanner.Visible = false;
      };
      // One-shot retry: the tick stops the timer, then queues a fresh channel read.
      channelRetryTimer = new Timer { Interval = 5000 };
      channelRetryTimer.Tick += delegate {
        channelRetryTimer.Stop();
        QueueChannelNotices();
      };
    }
    // Each activation makes older pending-open tasks stale and stops flashing and blinking;
    // navigation to a pending message only happens when ShouldNavigate agrees and no tray restore
    // is running.
    Activated += async delegate
    {
      long revision = ++root.activationRevision;
      root.StopAttention();
      if (restoringFromTray || !MessageAttention.ShouldNavigate(
        main, activationFromOutside, WindowAttention.GetForegroundWindow() == Handle,
        attention.HasPending, ownedReturn))
      {
        return;
      }
      await OpenPendingAsync(revision);
    };
    // A deactivation makes an in-flight OpenPendingAsync fail its next CurrentFocus check.
    Deactivate += delegate { root.activationRevision++; };
    if (main)
    {
      // Minimized states and resizes while hidden in the tray are not recorded, so restoring
      // returns to the last real size state.
      Resize += delegate {
        if (!trayHidden && (WindowState == FormWindowState.Normal || WindowState == FormWindowState.Maximized))
        {
          restoreState = WindowState;
        }
      };
    }
    if (main)
    {
      Shown += delegate {
        Program.Log("WINDOW_MAIN version=" + Assembly.GetExecutingAssembly().GetName().Version +
                    " hwnd=" + Handle.ToInt64() + " pid=" + Process.GetCurrentProcess().Id);
      };
    }
    if (main)
    {
      Shown += async delegate { await StartMainAsync(); };
    }
    // TrayPolicy decides from the close reason, explicit exit, tray availability and whether an
    // owned window is visible. A cancelled close either brings that owned window forward or hides
    // to the tray.
    FormClosing += delegate(object sender, FormClosingEventArgs e)
    {
      Form ownedVisible = VisibleOwnedWindow();
      CloseAction decision = TrayPolicy.Closing(main, e.CloseReason, explicitExit, trayReady,
                                               ownedVisible != null);
      if (decision != CloseAction.Close)
      {
        e.Cancel = true;
        if (decision == CloseAction.KeepVisible)
        {
          Program.Log("TRAY_HIDE_DEFERRED owned=True");
          ownedVisible.Activate();
        }
        else
        {
          HideToTray();
        }
        return;
      }
      closing = true;
      // A closing popup tells the root, so the main window's next activation does not jump to a
      // pending message.
      if (!main)
      {
        root.ReturnFromOwned();
      }
      if (main)
      {
        // A real close of the main window clears all attention state, including seen notices, and
        // closes every popup.
        ResetAttention(true);
        foreach (Form owned in OwnedForms)
        {
          owned.Close();
        }
      }
    };
    // Popups never create tray objects or banner timers, so these null checks make the cleanup a
    // no-op for them.
    FormClosed += delegate {
      if (channelBannerTimer != null) { channelBannerTimer.Dispose(); }
      if (channelRetryTimer != null) { channelRetryTimer.Dispose(); }
      DisposeTray(); view.Dispose();
    };
  }

  /// <summary>
  /// Returns the first owned form that is visible and not disposed, or null when there is none.
  /// </summary>
  private Form VisibleOwnedWindow()
  {
    foreach (Form owned in OwnedForms)
    {
      if (!owned.IsDisposed && owned.Visible)
      {
        return owned;
      }
    }
    return null;
  }

  /// <summary>
  /// Icons are cloned so the tray owns copies that DisposeTray can dispose. Any failure tears down
  /// what was built and leaves trayReady false, which TrayPolicy then receives on close.
  /// </summary>
  private void InitializeTray()
  {
    try
    {
      trayNormalIcon = (Icon)Icon.Clone();
      trayAlertIcon = (Icon)SystemIcons.Information.Clone();
      trayMenu = new ContextMenuStrip();
      trayMenu.Items.Add(copy.T(TextId.TrayOpen), null, async delegate { await RestoreFromTrayAsync(); });
      trayMenu.Items.Add(copy.T(TextId.TrayExit), null, delegate {
        explicitExit = true;
        Program.Log("TRAY_EXIT");
        Close();
      });
      tray = new NotifyIcon { Icon = trayNormalIcon, Text = Program.WindowTitle, ContextMenuStrip = trayMenu };
      tray.MouseClick += async delegate(object sender, MouseEventArgs e)
      {
        if (e.Button == MouseButtons.Left)
        {
          await RestoreFromTrayAsync();
        }
      };
      // Blinking swaps the normal and alert icons every 600 ms.
      trayTimer = new Timer { Interval = 600 };
      trayTimer.Tick += delegate {
        trayAlertFrame = !trayAlertFrame;
        if (tray != null) { tray.Icon = trayAlertFrame ? trayAlertIcon : trayNormalIcon; }
      };
      tray.Visible = true;
      // trayReady is taken from Visible after setting it, so the tray only counts as ready if
      // showing it held.
      trayReady = tray.Visible;
    }
    catch
    {
      DisposeTray();
      Program.Log("TRAY_UNAVAILABLE");
    }
  }

  /// <summary>
  /// A start while already blinking is ignored, so the blink phase is not reset. A stop always puts
  /// back the normal icon. Nothing happens without a ready tray.
  /// </summary>
  private void SetTrayAttention(bool start)
  {
    if (trayTimer == null || tray == null || !trayReady || (start && trayTimer.Enabled)) { return; }
    if (start)
    {
      trayTimer.Start();
      return;
    }
    trayTimer.Stop();
    trayAlertFrame = false;
    tray.Icon = trayNormalIcon;
  }

  private void HideToTray()
  {
    // The state is recorded before hiding, because a hidden window's state no longer reflects what
    // to restore.
    restoreState = TrayPolicy.RestoreState(WindowState, restoreState);
    trayHidden = true;
    // Invalidates any focus task in flight, since the window is about to leave the foreground.
    activationRevision++;
    Hide();
    // Blinks only if a message or channel alert is still pending.
    SetTrayAttention(TrayPolicy.ShouldBlink(true, attention.HasPending || channelAlertPending, trayReady, closing));
    Program.Log("TRAY_HIDE");
  }

  /// <summary>
  /// Shows the main window in its remembered state. If an owned window is visible it gets
  /// activation and no pending message is opened. Otherwise, after 80 ms, a pending message is
  /// opened only if this window really is foreground and no owned window just closed.
  /// </summary>
  private async System.Threading.Tasks.Task RestoreFromTrayAsync()
  {
    if (!main || closing || IsDisposed || restoringFromTray) { return; }
    restoringFromTray = true;
    try
    {
      // A window that is visible but minimized asks TrayPolicy for the state; a hidden one uses
      // the remembered state directly.
      FormWindowState state = trayHidden ? restoreState : TrayPolicy.RestoreState(WindowState, restoreState);
      Show();
      WindowState = state;
      restoreState = state;
      trayHidden = false;
      Form owned = VisibleOwnedWindow();
      if (owned != null)
      {
        owned.Activate();
        StopAttention();
        return;
      }
      Activate();
      StopAttention();
      Program.Log("TRAY_RESTORE");
      await System.Threading.Tasks.Task.Delay(80);
      if (!closing && !IsDisposed && Visible && WindowAttention.GetForegroundWindow() == Handle && !ownedReturn)
      {
        await OpenPendingAsync(++activationRevision);
      }
    }
    finally
    {
      restoringFromTray = false;
    }
  }

  /// <summary>
  /// Safe to call more than once: each object is released and its field set to null, and trayReady
  /// is cleared first so SetTrayAttention stops acting.
  /// </summary>
  private void DisposeTray()
  {
    trayReady = false;
    if (trayTimer != null) { trayTimer.Stop(); trayTimer.Dispose(); trayTimer = null; }
    if (tray != null) { tray.Visible = false; tray.Dispose(); tray = null; }
    if (trayMenu != null) { trayMenu.Dispose(); trayMenu = null; }
    if (trayAlertIcon != null) { trayAlertIcon.Dispose(); trayAlertIcon = null; }
    if (trayNormalIcon != null) { trayNormalIcon.Dispose(); trayNormalIcon = null; }
  }

  protected override void WndProc(ref Message message)
  {
    // The low word of wParam is nonzero for active and click-active; lParam names the window being
    // deactivated, which FamilyWindow checks against this window.
    if (main && message.Msg == WM_ACTIVATE && (((long)message.WParam) & 0xffff) != 0)
    {
      activationFromOutside = !WindowAttention.FamilyWindow(message.LParam, Handle);
    }
    base.WndProc(ref message);
  }

  /// <summary>
  /// Marks that an owned window is closing and makes current activations stale. The posted delegate
  /// clears the flag only if no later return happened: if two returns capture 1 and 2, the first
  /// delegate sees 1 ≠ 2 and leaves the flag set, and the second clears it.
  /// </summary>
  private void ReturnFromOwned()
  {
    ownedReturn = true;
    long revision = ++ownedReturnRevision;
    activationRevision++;
    if (!closing && IsHandleCreated)
    {
      BeginInvoke(new Action(delegate {
        if (revision == ownedReturnRevision) { ownedReturn = false; }
      }));
    }
  }

  private async System.Threading.Tasks.Task InitializeCoreAsync()
  {
    // Popups receive the main window's environment; only the main window creates one, in the
    // profile directory.
    if (environment == null)
    {
      string profile = Program.ProfileDirectory;
      Directory.CreateDirectory(profile);
      environment = await CoreWebView2Environment.CreateAsync(null, profile);
      Program.Log("ENVIRONMENT_READY");
    }
    // The form may close while these awaits are pending, so each await is followed by a check
    // before the core is touched.
    if (closing || IsDisposed) { return; }
    await view.EnsureCoreWebView2Async(environment);
    if (closing || IsDisposed) { return; }
    CoreWebView2 core = view.CoreWebView2;
    // Host objects and web messages are turned off, and the built-in error page is disabled so
    // ShowOffline's page is used instead.
    core.Settings.AreHostObjectsAllowed = false;
    core.Settings.IsWebMessageEnabled = false;
    core.Settings.IsBuiltInErrorPageEnabled = false;
    core.NavigationStarting += OnNavigationStarting;
    // Every new document in the main window drops old attention state (seen items kept) and
    // reattaches the WebSocket handlers with a fresh revision.
    if (main) { core.SourceChanged += delegate(object sender, CoreWebView2SourceChangedEventArgs e) {
      if (e.IsNewDocument) { ResetAttention(false); if (attentionEnabled) { AttachAttention(core); } }
    }; }
    core.NavigationCompleted += OnNavigationCompleted;
    core.NewWindowRequested += OnNewWindowRequested;
    core.PermissionRequested += OnPermissionRequested;
    // External URI scheme launches are always cancelled.
    core.LaunchingExternalUriScheme += delegate(object sender, CoreWebView2LaunchingExternalUriSchemeEventArgs e) { e.Cancel = true; };
    // Popups close when their page asks to close the window; the close is posted rather than run
    // inside the event.
    if (!main) { core.WindowCloseRequested += delegate { if (!closing) { BeginInvoke(new Action(Close)); } }; }
    if (main)
    {
      try
      {
        AttachAttention(core);
        // The WebSocket events only arrive once the DevTools Network domain is enabled. On failure
        // the handlers are removed and attentionEnabled stays false, so later navigations do not
        // reattach them.
        await core.CallDevToolsProtocolMethodAsync("Network.enable", "{}");
        attentionEnabled = true;
      }
      catch
      {
        DetachAttention();
        Program.Log("ATTENTION_UNAVAILABLE");
      }
    }
    Program.Log("INITIALIZED main=" + main + " runtime=" + environment.BrowserVersionString +
                " browserPid=" + core.BrowserProcessId);
  }

  private void OnNavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e)
  {
    Program.Log("NAVIGATION main=" + main + " success=" + e.IsSuccess + " status=" + e.HttpStatusCode +
                " error=" + e.WebErrorStatus);
    // Events for the offline page itself and cancelled navigations are ignored; any failure or an
    // HTTP status of 400 or more, such as 404, replaces the page with the offline page.
    if (closing || offline || e.WebErrorStatus == CoreWebView2WebErrorStatus.OperationCanceled) { return; }
    if (!e.IsSuccess || e.HttpStatusCode >= 400)
    {
      ShowOffline();
    }
  }

  private async System.Threading.Tasks.Task StartMainAsync()
  {
    // starting blocks overlapping starts from Shown, Retry, Refresh and SetDomain.
    if (starting || closing) { return; }
    starting = true;
    startupPanel.Visible = false;
    view.Visible = true;
    try
    {
      if (view.CoreWebView2 == null)
      {
        // The core is created once; a retry after a navigation failure reuses it.
        await InitializeCoreAsync();
      }
      if (!closing && !IsDisposed)
      {
        offline = false;
        retryUrl = appUrl;
        view.CoreWebView2.Navigate(appUrl);
      }
    }
    catch (Exception ex)
    {
      Program.Log("START_ERROR " + ex.GetType().Name + " hresult=" + ex.HResult);
      if (!closing)
      {
        // Access and IO errors lead to a data-access message showing the profile path; any other
        // error leads to the runtime hint and install link.
        ShowStartupError(ex is UnauthorizedAccessException || ex is IOException);
      }
    }
    finally
    {
      starting = false;
    }
  }

  private void ShowStartupError(bool dataAccessFailure)
  {
    // The previous view is disposed with its controls, so rebuilding it leaves no handles behind.
    Control[] previous = new Control[startupPanel.Controls.Count];
    startupPanel.Controls.CopyTo(previous, 0);
    startupPanel.Controls.Clear();
    foreach (Control old in previous) { old.Dispose(); }
    // Six rows: the 50% rows at top and bottom center the four auto-sized rows vertically.
    TableLayoutPanel layout = new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=1,RowCount=6,Padding=new Padding(28)};
    layout.RowStyles.Add(new RowStyle(SizeType.Percent,50F)); layout.RowStyles.Add(new RowStyle(SizeType.AutoSize)); layout.RowStyles.Add(new RowStyle(SizeType.AutoSize)); layout.RowStyles.Add(new RowStyle(SizeType.AutoSize)); layout.RowStyles.Add(new RowStyle(SizeType.AutoSize)); layout.RowStyles.Add(new RowStyle(SizeType.Percent,50F));
    Font titleFont=new Font(SystemFonts.MessageBoxFont.FontFamily,18F);
    Label title=new Label{Text=copy.T(TextId.Startup),AutoSize=true,Anchor=AnchorStyles.None,Font=titleFont};
    // The font is created here, so it is disposed together with the title label.
    title.Disposed+=delegate { titleFont.Dispose(); };
    Label body=new Label{Text=dataAccessFailure ? copy.T(TextId.DataAccess) + Environment.NewLine + Program.ProfileDirectory : copy.T(TextId.RuntimeHint),AutoSize=true,Anchor=AnchorStyles.None,MaximumSize=new Size(380,0),Margin=new Padding(0,12,0,20)};
    Button retry=new Button{Text=copy.T(TextId.Retry),AutoSize=true,Anchor=AnchorStyles.None,Padding=new Padding(20,4,20,4)};
    retry.Click+=async delegate { await StartMainAsync(); };
    layout.Controls.Add(title,0,1); layout.Controls.Add(body,0,2); layout.Controls.Add(retry,0,3);
    if (!dataAccessFailure)
    {
      LinkLabel install=new LinkLabel{Text=copy.T(TextId.InstallRuntime),AutoSize=true,Anchor=AnchorStyles.None,Margin=new Padding(0,16,0,0)};
      install.LinkClicked+=delegate { OpenExternal(new Uri("https://developer.microsoft.com/microsoft-edge/webview2/")); };
      layout.Controls.Add(install,0,4);
    }
    // Hides the view and raises the panel; StartMainAsync reverses this on its next attempt.
    startupPanel.Controls.Add(layout); view.Visible=false; startupPanel.Visible=true; startupPanel.BringToFront();
  }

  private void ShowOffline()
  {
    if (closing || IsDisposed) { return; }
    // Only the main window has attention state to drop; seen notices are kept.
    if (main) { ResetAttention(false); }
    // offline is set before navigating, so OnNavigationCompleted ignores the offline page and
    // OnNavigationStarting applies its offline-only rules.
    offline = true;
    view.CoreWebView2.NavigateToString(Policy.OfflineHtml(copy));
  }

  private void StopAttention()
  {
    // Attention is always handled on the root, so a popup's activation also stops the main
    // window's flashing and blinking.
    if (root != this) { root.StopAttention(); return; }
    // A channel alert that arrived while away shows the banner again and restarts its 15-second
    // timer, so the user sees it on return.
    if (channelAlertPending && channelBanner != null && channelBannerAlerts.Count > 0)
    {
      channelBanner.Visible = true;
      channelBannerTimer.Stop();
      channelBannerTimer.Start();
    }
    if (IsHandleCreated && !IsDisposed) { WindowAttention.Flash(Handle, false); }
    SetTrayAttention(false);
    channelAlertPending = false;
  }

  private void DetachAttention()
  {
    // Each handler is removed only if both its receiver and delegate were stored, so this is safe
    // before attaching or after a failed attach.
    if (createdReceiver != null && createdHandler != null) { createdReceiver.DevToolsProtocolEventReceived -= createdHandler; }
    if (receivedReceiver != null && receivedHandler != null) { receivedReceiver.DevToolsProtocolEventReceived -= receivedHandler; }
    if (closedReceiver != null && closedHandler != null) { closedReceiver.DevToolsProtocolEventReceived -= closedHandler; }
    createdReceiver = receivedReceiver = closedReceiver = null;
    createdHandler = receivedHandler = closedHandler = null;
  }

  /// <summary>
  /// Bumping both revisions makes every handler, channel read, sound check and focus task started
  /// earlier stop at its next check. clearSeen is passed to MessageAttention and also decides
  /// whether channel notice memory is cleared.
  /// </summary>
  private void ResetAttention(bool clearSeen)
  {
    activationRevision++;
    attentionRevision++;
    DetachAttention();
    attention.Reset(clearSeen);
    StopAttention();
    if (channelRetryTimer != null) { channelRetryTimer.Stop(); }
    if (channelBannerTimer != null) { channelBannerTimer.Stop(); }
    if (channelBanner != null) { channelBanner.Visible = false; }
    channelBannerAlerts.Clear();
    if (clearSeen) { channelNotices.Reset(); }
  }

  /// <summary>
  /// Clears visible channel alerts and timers; resetNotices is true when the identity scope
  /// changed, so notices seen in the old scope do not hide those in the new one.
  /// </summary>
  private void ResetChannelAlerts(bool resetNotices)
  {
    if (resetNotices) { channelNotices.Reset(); }
    StopAttention();
    channelBannerAlerts.Clear();
    if (channelBanner != null)
    {
      channelBanner.Visible = false;
      channelBannerText.Text = "";
    }
    if (channelBannerTimer != null) { channelBannerTimer.Stop(); }
    if (channelRetryTimer != null) { channelRetryTimer.Stop(); }
  }

  private bool CurrentAttention(long revision)
  {
    // Attention work only counts in the main window, while it is open, on the revision it started
    // with, and while the page is still within the app address.
    return main && !closing && !IsDisposed && revision == attentionRevision &&
           view.CoreWebView2 != null && Policy.IsAppUrl(view.CoreWebView2.Source, appUrl);
  }

  private void AttachAttention(CoreWebView2 core)
  {
    if (!main || closing) { return; }
    DetachAttention();
    // Captured once: every handler built here becomes inert after the next ResetAttention.
    long revision = attentionRevision;
    createdReceiver = core.GetDevToolsProtocolEventReceiver("Network.webSocketCreated");
    receivedReceiver = core.GetDevToolsProtocolEventReceiver("Network.webSocketFrameReceived");
    closedReceiver = core.GetDevToolsProtocolEventReceiver("Network.webSocketClosed");
    createdHandler = delegate(object sender, CoreWebView2DevToolsProtocolEventReceivedEventArgs e) {
      // Errors in the handlers are swallowed, so a frame that cannot be read is simply ignored.
      try { if (CurrentAttention(revision)) { attention.Created(e.ParameterObjectAsJson, appUrl, core.Source); } }
      catch { }
    };
    receivedHandler = delegate(object sender, CoreWebView2DevToolsProtocolEventReceivedEventArgs e) {
      try
      {
        if (!CurrentAttention(revision)) { return; }
        long previous = attention.NotificationRevision;
        string previousScope = attention.IdentityScope;
        bool wasMessage = attention.Received(e.ParameterObjectAsJson, appUrl, core.Source);
        // A new notification revision means the identity changed. With no scope, alerts are
        // cleared. With a new scope, alerts and seen notices are reset. In both cases with a
        // scope, failures reset and a read is queued.
        if (previous != attention.NotificationRevision)
        {
          if (attention.CurrentScope == null) { ResetChannelAlerts(false); }
          else
          {
            if (previousScope != attention.CurrentScope) { ResetChannelAlerts(true); }
            channelReadFailures = 0;
            QueueChannelNotices();
          }
        }
        // Frames that are not messages only clear attention when nothing is pending.
        if (!wasMessage)
        {
          if (!attention.HasPending && !channelAlertPending) { StopAttention(); }
          return;
        }
        // needsAttention is true when no app window is foreground; RememberPending stores it so a
        // later activation can open the message.
        bool needsAttention = !WindowAttention.FamilyForeground(Handle);
        attention.RememberPending(needsAttention);
        SetTrayAttention(TrayPolicy.ShouldBlink(needsAttention, attention.HasPending || channelAlertPending, trayReady, closing));
        if (MessageAttention.ShouldFlash(main, !needsAttention))
        {
          WindowAttention.Flash(Handle, true);
        }
        else
        {
          StopAttention();
        }
        // Not awaited: the sound check runs on its own and rechecks currency after each await.
        PlayMessageSoundAsync(revision, attention.CurrentScope);
      }
      catch { }
    };
    closedHandler = delegate(object sender, CoreWebView2DevToolsProtocolEventReceivedEventArgs e) {
      try
      {
        if (!CurrentAttention(revision)) { return; }
        attention.Closed(e.ParameterObjectAsJson);
        if (attention.CurrentScope == null) { ResetChannelAlerts(false); }
      }
      catch { }
    };
    createdReceiver.DevToolsProtocolEventReceived += createdHandler;
    receivedReceiver.DevToolsProtocolEventReceived += receivedHandler;
    closedReceiver.DevToolsProtocolEventReceived += closedHandler;
  }

  /// <summary>
  /// Runs an expression through Runtime.evaluate, awaiting any promise and returning the value by
  /// JSON. Returns null when the response is not an object, reports an exception, lacks a result,
  /// or the value is not an object. The serializer caps input at 2,097,152 characters and nesting
  /// at 24.
  /// </summary>
  private async System.Threading.Tasks.Task<System.Collections.Generic.Dictionary<string, object>> ReadPageScriptAsync(
    string script)
  {
    JavaScriptSerializer serializer = new JavaScriptSerializer();
    serializer.MaxJsonLength = 2097152;
    serializer.RecursionLimit = 24;
    string parameters = serializer.Serialize(new {
      expression = script,
      awaitPromise = true,
      returnByValue = true
    });
    string response = await view.CoreWebView2.CallDevToolsProtocolMethodAsync(
      "Runtime.evaluate", parameters);
    var record = serializer.DeserializeObject(response) as System.Collections.Generic.Dictionary<string, object>;
    object outcome;
    if (record == null || record.ContainsKey("exceptionDetails") || !record.TryGetValue("result", out outcome))
    {
      return null;
    }
    var wrapper = outcome as System.Collections.Generic.Dictionary<string, object>;
    object value;
    return wrapper != null && wrapper.TryGetValue("value", out value)
      ? value as System.Collections.Generic.Dictionary<string, object> : null;
  }

  /// <summary>
  /// True only for a real boolean true; a null record, a missing key or the string "true" all give
  /// false.
  /// </summary>
  private static bool True(System.Collections.Generic.Dictionary<string, object> record, string key)
  {
    object value;
    return record != null && record.TryGetValue(key, out value) && value is bool && (bool)value;
  }

  /// <summary>
  /// A notification stays current only while the scope is unchanged, the authorization revision
  /// matches and the attention revision is still live.
  /// </summary>
  private bool CurrentNotification(long revision, string identity, long authorization)
  {
    return identity != null && authorization == attention.AuthorizationRevision &&
      CurrentAttention(revision) && attention.CurrentScope == identity;
  }

  private async void PlayMessageSoundAsync(long revision, string identity)
  {
    try
    {
      // Authorization is captured before the first await, so a sign-in change during the script
      // read cancels the sound.
      long authorization = attention.AuthorizationRevision;
      if (!CurrentNotification(revision, identity, authorization)) { return; }
      System.Collections.Generic.Dictionary<string, object> preferences =
        await ReadPageScriptAsync(ChannelNotificationReader.SoundPreferenceScript(appUrl, identity));
      if (!CurrentNotification(revision, identity, authorization) ||
        !True(preferences, "ok") || !True(preferences, "messageSoundEnabled")) { return; }
      // After a 150 ms wait, the sound is skipped when the page itself is already playing audio.
      await System.Threading.Tasks.Task.Delay(150);
      if (!CurrentNotification(revision, identity, authorization) ||
        view.CoreWebView2.IsDocumentPlayingAudio) { return; }
      if (messageSound.ShouldPlay(DateTimeOffset.UtcNow))
      {
        System.Media.SystemSounds.Asterisk.Play();
        Program.Log("ALERT_MESSAGE_SOUND");
      }
    }
    catch { }
  }

  /// <summary>
  /// Requests only set the rerun flag while a read is running; the running loop picks it up, so at
  /// most one reader is active.
  /// </summary>
  private void QueueChannelNotices()
  {
    if (!main || closing || IsDisposed || attention.CurrentScope == null) { return; }
    channelReadAgain = true;
    if (!channelReadRunning) { ReadChannelNoticesAsync(); }
  }

  private async void ReadChannelNoticesAsync()
  {
    channelReadRunning = true;
    try
    {
      do
      {
        channelReadAgain = false;
        // Each pass snapshots revision, scope and authorization, and stops as soon as any of them
        // changes.
        long currentRevision = attentionRevision;
        string scope = attention.CurrentScope;
        long authorization = attention.AuthorizationRevision;
        if (!CurrentNotification(currentRevision, scope, authorization)) { return; }
        if (attention.AuthStartedAt.HasValue)
          channelNotices.Begin(scope, attention.AuthStartedAt.Value);
        var items = new System.Collections.Generic.List<object>();
        var olderCursors = new System.Collections.Generic.HashSet<string>();
        string cursor = "";
        bool complete = false;
        // Pages are read with the returned cursor, up to 100 pages. The read is complete when the
        // cursor comes back empty or channelNotices needs no older page. A bad payload, a partial
        // failure or a repeated cursor leaves it incomplete.
        for (int page = 0; page < 100; page++)
        {
        System.Collections.Generic.Dictionary<string, object> payload =
          await ReadPageScriptAsync(
            ChannelNotificationReader.Script(appUrl, scope, cursor));
        if (!CurrentNotification(currentRevision, scope, authorization)) { return; }
        object rawItems, rawCursor;
        if (True(payload, "ok") && !True(payload, "partialFailure") &&
          payload.TryGetValue("items", out rawItems) && rawItems is object[] &&
          payload.TryGetValue("nextCursor", out rawCursor) && rawCursor is string)
        {
          object[] pageItems = (object[])rawItems;
          items.AddRange(pageItems);
          string next = (string)rawCursor;
          if (next.Length == 0 || !channelNotices.NeedsOlderPage(scope, pageItems))
          {
            complete = true;
            break;
          }
          // A cursor seen before would loop forever, so it ends the read as incomplete.
          if (!olderCursors.Add(next)) { break; }
          cursor = next;
        }
        else { break; }
        }
        if (!CurrentNotification(currentRevision, scope, authorization)) { return; }
        if (!complete)
        {
          // Incomplete reads retry after 5 seconds up to three times in a row; the fourth failure
          // starts no timer until a success or a new notification revision resets the count.
          if (++channelReadFailures <= 3 && channelRetryTimer != null) { channelRetryTimer.Start(); }
          return;
        }
        channelReadFailures = 0;
        if (channelRetryTimer != null) { channelRetryTimer.Stop(); }
        // Accept returns the names to announce; each one gets a banner line.
        foreach (string text in channelNotices.Accept(scope, items.ToArray(), true)) { ShowChannelOffline(text); }
      }
      while (channelReadAgain && !closing && !IsDisposed);
    }
    catch
    {
      // Exceptions count toward the same three-retry limit as incomplete reads.
      if (!closing && !IsDisposed && attention.CurrentScope != null &&
          ++channelReadFailures <= 3 && channelRetryTimer != null)
      {
        channelRetryTimer.Start();
      }
    }
    finally
    {
      channelReadRunning = false;
      // A request that arrived after the loop decided to stop, or during an exception, starts a
      // new reader here.
      if (channelReadAgain && !closing && !IsDisposed && attention.CurrentScope != null) { QueueChannelNotices(); }
    }
  }

  /// <summary>
  /// Adds a formatted channel-offline line to the banner, restarts the 15-second hide timer and
  /// plays the channel sound when the gate allows.
  /// </summary>
  private void ShowChannelOffline(string name)
  {
    if (!main || closing || IsDisposed || string.IsNullOrWhiteSpace(name)) { return; }
    string text = string.Format(System.Globalization.CultureInfo.CurrentCulture, copy.T(TextId.ChannelOffline), name);
    // A hidden banner with no pending alert starts a new list; otherwise the line joins the ones
    // already shown, skipping duplicates.
    if (!channelBanner.Visible && !channelAlertPending) { channelBannerAlerts.Clear(); }
    if (!channelBannerAlerts.Contains(text)) { channelBannerAlerts.Add(text); }
    channelBannerText.Text = string.Join(Environment.NewLine, channelBannerAlerts.ToArray());
    Program.Log("ALERT_CHANNEL_SHOWN");
    channelBanner.Visible = true;
    channelBanner.BringToFront();
    channelBannerTimer.Stop();
    channelBannerTimer.Start();
    bool needsAttention = !WindowAttention.FamilyForeground(Handle);
    // Only when the app is not foreground: the alert is marked pending, the tray blinks, the
    // window flashes and a 10-second balloon shows the text.
    if (needsAttention)
    {
      channelAlertPending = true;
      SetTrayAttention(TrayPolicy.ShouldBlink(true, true, trayReady, closing));
      WindowAttention.Flash(Handle, true);
      if (trayReady && tray != null)
      {
        try { tray.ShowBalloonTip(10000, Program.WindowTitle, text, ToolTipIcon.Warning); }
        catch { }
      }
    }
    if (channelSound.ShouldPlay(DateTimeOffset.UtcNow))
    {
      try { System.Media.SystemSounds.Exclamation.Play(); Program.Log("ALERT_CHANNEL_SOUND"); }
      catch { }
    }
  }

  private bool CurrentFocus(AttentionCapture capture, long activation, long revision, string entry)
  {
    // Focus work continues only while attention is current, the app page is showing, activation
    // has not changed, the entry address matches, this window is foreground and the capture is
    // still the pending one.
    return CurrentAttention(revision) && !offline && !startupPanel.Visible &&
           activation == activationRevision && entry == appUrl &&
           WindowAttention.GetForegroundWindow() == Handle &&
           attention.IsCaptureCurrent(capture);
  }

  private async System.Threading.Tasks.Task OpenPendingAsync(long activation)
  {
    // Takes the pending message target; nothing to open returns at once.
    AttentionCapture capture = attention.CapturePending();
    if (capture == null) { return; }
    long revision = attentionRevision;
    string entry = appUrl;
    string details = " conversation=" + capture.Target.ConversationId +
                     " message=" + capture.Target.MessageId;
    try
    {
      // A 60 ms wait lets activation settle before the first currency check.
      await System.Threading.Tasks.Task.Delay(60);
      if (!CurrentFocus(capture, activation, revision, entry))
      {
        Program.Log("FOCUS_STALE" + details);
        return;
      }
      Program.Log("FOCUS_REQUEST" + details);
      string result = await view.CoreWebView2.ExecuteScriptAsync(
        MessageNavigation.Script(entry, capture.Target.ConversationId, capture.Target.MessageId));
      if (!CurrentFocus(capture, activation, revision, entry))
      {
        Program.Log("FOCUS_STALE" + details);
        return;
      }
      // The navigation script's result must yield a position, which the probe script then uses.
      long? position = MessageNavigation.Position(result);
      if (!position.HasValue)
      {
        Program.Log("FOCUS_FAILED" + details);
        return;
      }
      string probe = MessageNavigation.Probe(entry, position.Value, capture.Target.MessageId);
      // Polls every 100 ms, up to 80 times (about 8 seconds), checking currency before and after
      // each probe.
      for (int attempt = 0; attempt < 80; attempt++)
      {
        await System.Threading.Tasks.Task.Delay(100);
        if (!CurrentFocus(capture, activation, revision, entry))
        {
          Program.Log("FOCUS_STALE" + details);
          return;
        }
        string status = await view.CoreWebView2.ExecuteScriptAsync(probe);
        if (!CurrentFocus(capture, activation, revision, entry))
        {
          Program.Log("FOCUS_STALE" + details);
          return;
        }
        // ExecuteScriptAsync returns JSON, so a boolean true from the probe arrives as the text
        // "true"; the pending entry is only done once CompletePending accepts it.
        if (status == "true" && attention.CompletePending(capture, true, activation, activationRevision))
        {
          Program.Log("FOCUS_OK" + details);
          return;
        }
      }
      Program.Log("FOCUS_FAILED" + details);
    }
    catch
    {
      Program.Log("FOCUS_FAILED" + details);
    }
  }

  private async System.Threading.Tasks.Task RefreshAsync()
  {
    // Refresh drops attention state but keeps seen items; with no core or with the error panel
    // showing, it restarts from scratch.
    if (!main || closing || starting) { return; }
    ResetAttention(false);
    if (view.CoreWebView2 == null || startupPanel.Visible)
    {
      await StartMainAsync();
      return;
    }
    try
    {
      // From the offline page, retry goes back to the last allowed address instead of reloading
      // the offline page.
      if (offline)
      {
        offline = false;
        view.CoreWebView2.Navigate(retryUrl);
      }
      else
      {
        // A reload raises no source change, so the handlers the reset removed are attached here.
        view.CoreWebView2.Reload();
        if (attentionEnabled) { AttachAttention(view.CoreWebView2); }
      }
    }
    catch (Exception ex)
    {
      Program.Log("REFRESH_ERROR " + ex.GetType().Name);
      if (!closing) { ShowStartupError(ex is UnauthorizedAccessException || ex is IOException); }
    }
  }

  private void SetDomain()
  {
    if (!main || closing) { return; }
    string selected = null;
    using (Form dialog = new Form
    {
      Text = copy.T(TextId.DomainSettings),
      FormBorderStyle = FormBorderStyle.FixedDialog,
      ClientSize = new Size(510, 270),
      MaximizeBox = false,
      MinimizeBox = false,
      ShowInTaskbar = false,
      StartPosition = FormStartPosition.CenterParent
    })
    {
      // The modal dialog's activation invalidates pending opens and stops attention; its closing
      // marks an owned return so the main window's reactivation does not jump to a message.
      dialog.Activated += delegate { activationRevision++; StopAttention(); };
      dialog.FormClosing += delegate { ReturnFromOwned(); };
      TableLayoutPanel layout = new TableLayoutPanel {
        Dock = DockStyle.Fill,
        ColumnCount = 1,
        RowCount = 4,
        Padding = new Padding(18)
      };
      layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
      layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
      layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
      layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
      Label explanation = new Label {
        Text = copy.T(TextId.CurrentEntry) + Environment.NewLine + appUrl,
        AutoSize = true,
        MaximumSize = new Size(465, 0),
        Margin = new Padding(0, 0, 0, 12)
      };
      TextBox input = new TextBox {
        Text = appUrl,
        Dock = DockStyle.Top,
        MaxLength = 2048,
        AccessibleName = copy.T(TextId.DomainSettings)
      };
      Label hint = new Label {
        Text = copy.T(TextId.DomainHint),
        AutoSize = true,
        MaximumSize = new Size(465, 0),
        Margin = new Padding(0, 12, 0, 12)
      };
      FlowLayoutPanel buttons = new FlowLayoutPanel {
        Dock = DockStyle.Fill,
        AutoSize = true,
        FlowDirection = FlowDirection.RightToLeft
      };
      Button save = new Button {
        Text = copy.T(TextId.Save),
        AutoSize = true,
        Padding = new Padding(14, 3, 14, 3)
      };
      Button cancel = new Button {
        Text = copy.T(TextId.Cancel),
        AutoSize = true,
        DialogResult = DialogResult.Cancel,
        Padding = new Padding(14, 3, 14, 3)
      };
      save.Click += delegate {
        // A null result from normalization means the input was rejected; the dialog stays open
        // with focus back in the box.
        string normalized = Policy.NormalizeAppUrl(input.Text);
        if (normalized == null)
        {
          MessageBox.Show(dialog, copy.T(TextId.DomainInvalid), copy.T(TextId.DomainSettings),
                          MessageBoxButtons.OK, MessageBoxIcon.Information);
          input.Focus();
          return;
        }
        // The dialog only closes with OK after the address was saved, so the stored configuration
        // and the new appUrl stay in step.
        if (!AppConfig.Save(Program.ConfigurationDirectory, normalized))
        {
          MessageBox.Show(dialog, copy.T(TextId.DomainSaveError), copy.T(TextId.DomainSettings),
                          MessageBoxButtons.OK, MessageBoxIcon.Information);
          return;
        }
        selected = normalized;
        dialog.DialogResult = DialogResult.OK;
      };
      buttons.Controls.Add(cancel);
      buttons.Controls.Add(save);
      layout.Controls.Add(explanation, 0, 0);
      layout.Controls.Add(input, 0, 1);
      layout.Controls.Add(hint, 0, 2);
      layout.Controls.Add(buttons, 0, 3);
      dialog.Controls.Add(layout);
      dialog.AcceptButton = save;
      dialog.CancelButton = cancel;
      dialog.Activated += delegate { StopAttention(); };
      // The using block disposes the dialog; only an OK result reaches the switch below.
      if (dialog.ShowDialog(this) != DialogResult.OK) { return; }
    }
    if (closing || selected == null) { return; }
    // A new address clears all seen state and closes popups opened under the old address.
    ResetAttention(true);
    foreach (Form owned in OwnedForms) { owned.Close(); }
    appUrl = selected;
    retryUrl = selected;
    offline = false;
    if (view.CoreWebView2 == null || startupPanel.Visible)
    {
      // Not awaited; StartMainAsync handles its own errors.
      StartMainAsync(); return;
    }
    // Saving the address already shown raises no source change either, so they are attached here too.
    try { view.CoreWebView2.Navigate(appUrl); if (attentionEnabled) { AttachAttention(view.CoreWebView2); } }
    catch (Exception ex)
    {
      Program.Log("DOMAIN_NAVIGATION_ERROR " + ex.GetType().Name);
      if (!closing) { ShowStartupError(ex is UnauthorizedAccessException || ex is IOException); }
    }
  }

  private void OnNavigationStarting(object sender, CoreWebView2NavigationStartingEventArgs e)
  {
    // The offline page's retry address is cancelled, and the real retry navigation is posted so it
    // runs outside this event.
    if (offline && e.Uri == "https://lanvorio.desktop.invalid/retry")
    {
      e.Cancel = true;
      BeginInvoke(new Action(delegate { if (!closing) { offline = false; view.CoreWebView2.Navigate(retryUrl); } }));
      return;
    }
    if (offline && e.Uri == "about:blank") { return; }
    // The main window only allows app addresses; popups allow what CanOpenPopup permits.
    bool allowed = main ? Policy.IsAppUrl(e.Uri, root.appUrl) : Policy.CanOpenPopup(e.Uri);
    if (allowed)
    {
      offline = false;
      // Each allowed https address becomes the retry target, so retry from the offline page
      // returns to the last page rather than the entry.
      if (Policy.HttpsUrl(e.Uri) != null) { retryUrl = e.Uri; }
      return;
    }
    e.Cancel = true;
    Uri target = Policy.HttpsUrl(e.Uri);
    // Blocked https links from the main window open in the system browser; blocked popup
    // navigations are just cancelled.
    if (main && target != null) { OpenExternal(target); }
  }

  private void OpenExternal(Uri target)
  {
    // The shell launch runs off the UI thread; a failure is reported back through BeginInvoke
    // while the form is open.
    System.Threading.Tasks.Task.Run(delegate {
      try { Process.Start(new ProcessStartInfo(target.AbsoluteUri) { UseShellExecute = true }); }
      catch
      {
        if (!closing && !IsDisposed)
          BeginInvoke(new Action(delegate {
            MessageBox.Show(this, copy.T(TextId.BrowserError), Program.WindowTitle,
                            MessageBoxButtons.OK, MessageBoxIcon.Information);
          }));
      }
    });
  }

  private async void OnNewWindowRequested(object sender, CoreWebView2NewWindowRequestedEventArgs e)
  {
    // Handled is set first so WebView2 never opens its own window, even when the address is
    // refused.
    e.Handled = true;
    if (closing || !Policy.CanOpenPopup(e.Uri)) { return; }
    // The deferral holds the request until the popup's core exists, and finally always completes
    // it.
    CoreWebView2Deferral deferral = e.GetDeferral();
    BrowserForm popup = null;
    try
    {
      // The popup is owned by root and uses the same environment, and its core is assigned as the
      // new window only if nothing started closing meanwhile.
      popup = new BrowserForm(false, root, environment);
      popup.Show(root);
      await popup.InitializeCoreAsync();
      if (!closing && !root.closing && !popup.closing && !popup.IsDisposed)
      {
        e.NewWindow = popup.view.CoreWebView2;
      }
      else if (!popup.IsDisposed)
      {
        popup.Close();
      }
    }
    catch (Exception ex)
    {
      Program.Log("POPUP_ERROR " + ex.GetType().Name);
      if (popup != null && !popup.IsDisposed) { popup.Close(); }
      if (!closing && !root.closing)
      {
        BeginInvoke(new Action(delegate {
          MessageBox.Show(this, copy.T(TextId.PopupError), Program.WindowTitle,
                          MessageBoxButtons.OK, MessageBoxIcon.Information);
        }));
      }
    }
    finally
    {
      deferral.Complete();
    }
  }

  private void OnPermissionRequested(object sender, CoreWebView2PermissionRequestedEventArgs e)
  {
    // Deny and not saving are set first, so every early return and every failed path leaves the
    // permission denied.
    e.SavesInProfile = false;
    e.State = CoreWebView2PermissionState.Deny;
    if (closing || !Policy.CanAskPermission(e.Uri, view.CoreWebView2.Source, e.PermissionKind, root.appUrl)) { return; }
    CoreWebView2Deferral deferral = e.GetDeferral();
    try
    {
      // The question is posted and asked with No as default; the policy is checked again after the
      // dialog, since the page may have changed while it was open.
      BeginInvoke(new Action(delegate {
        try
        {
          if (closing || !Policy.CanAskPermission(e.Uri, view.CoreWebView2.Source, e.PermissionKind, root.appUrl)) { return; }
          TextId permission = e.PermissionKind == CoreWebView2PermissionKind.Camera ? TextId.Camera
            : e.PermissionKind == CoreWebView2PermissionKind.Microphone ? TextId.Microphone
            : e.PermissionKind == CoreWebView2PermissionKind.Notifications ? TextId.Notifications
            : TextId.Clipboard;
          DialogResult result = MessageBox.Show(this, copy.T(permission),
                                                copy.T(TextId.Permission), MessageBoxButtons.YesNo,
                                                MessageBoxIcon.Question, MessageBoxDefaultButton.Button2);
          if (result == DialogResult.Yes && !closing && Policy.CanAskPermission(
            e.Uri, view.CoreWebView2.Source, e.PermissionKind, root.appUrl))
          {
            e.State = CoreWebView2PermissionState.Allow;
          }
        }
        finally
        {
          deferral.Complete();
        }
      }));
    }
    catch
    {
      // If posting fails, completing the deferral keeps the denial set above.
      deferral.Complete();
    }
  }
}
