// Stand-in for Microsoft.Web.WebView2.Core.CoreWebView2 off Windows: one headless Chromium page,
// driven over the DevTools protocol. See CoreWebView2Environment.cs.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text;
using System.Threading.Tasks;

namespace Microsoft.Web.WebView2.Core {
    /// <summary>
    /// Runs one page over the DevTools protocol, with every call going through the environment
    /// under this page's session id, so Attach must set that session before the other calls mean
    /// anything. Attach turns on the Page, Network and Fetch domains. OnEvent then lets the
    /// NavigationStarting handlers cancel each paused document request, and builds
    /// NavigationCompleted and SourceChanged from the network and lifecycle events it sees.
    /// Screencast frames are acknowledged and drawn on the control, and each event is also passed
    /// to any receiver registered for its name.
    /// </summary>
    public class CoreWebView2 {
        private readonly CoreWebView2Environment environment;
        private readonly WinForms.WebView2 control;
        private readonly Dictionary<string, CoreWebView2DevToolsProtocolEventReceiver> receivers =
            new Dictionary<string, CoreWebView2DevToolsProtocolEventReceiver>();
        private string sessionId;
        private string documentRequest;
        private int documentStatus;
        private string failedLoader;
        private string openedUrl;

        internal CoreWebView2(CoreWebView2Environment environment, WinForms.WebView2 control) {
            this.environment = environment;
            this.control = control;
            Settings = new CoreWebView2Settings();
            Source = "about:blank";
        }

        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2SourceChangedEventArgs> SourceChanged;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<object> WindowCloseRequested;
#pragma warning disable 67
        // Headless Chromium reports no permission prompt and no external scheme launch.
        public event EventHandler<CoreWebView2PermissionRequestedEventArgs> PermissionRequested;
        public event EventHandler<CoreWebView2LaunchingExternalUriSchemeEventArgs> LaunchingExternalUriScheme;
#pragma warning restore 67

        public CoreWebView2Settings Settings { get; private set; }
        public string Source { get; private set; }
        public uint BrowserProcessId { get { return environment.ProcessId; } }
        /// <summary>
        /// Always false here, even while the page plays sound, whereas WebView2 reports whether the
        /// document is playing audio.
        /// </summary>
        public bool IsDocumentPlayingAudio { get { return false; } }
        internal string TargetId { get; private set; }

        public void Navigate(string uri) {
            Call("Page.navigate", new { url = uri });
        }

        public void Reload() {
            Call("Page.reload", null);
        }

        /// <summary>
        /// Shown as a data: address, reported as about:blank as WebView2 does.
        /// </summary>
        public void NavigateToString(string htmlContent) {
            control.BeginInvoke(new Action(delegate {
                CoreWebView2NavigationStartingEventArgs starting = new CoreWebView2NavigationStartingEventArgs("about:blank");
                if (NavigationStarting != null) {
                    NavigationStarting(this, starting);
                }
                if (starting.Cancel) {
                    Completed(false, 0, CoreWebView2WebErrorStatus.OperationCanceled);
                    return;
                }
                Navigate("data:text/html;charset=utf-8;base64," + Convert.ToBase64String(Encoding.UTF8.GetBytes(htmlContent)));
            }));
        }

        public async Task<string> ExecuteScriptAsync(string javaScript) {
            Dictionary<string, object> result = await Call("Runtime.evaluate", new { expression = javaScript, returnByValue = true });
            object value;
            Dictionary<string, object> remote = CoreWebView2Environment.Map(result, "result");
            return result.ContainsKey("exceptionDetails") || remote == null || !remote.TryGetValue("value", out value)
                ? "null" : CoreWebView2Environment.Json.Serialize(value);
        }

        public async Task<string> CallDevToolsProtocolMethodAsync(string methodName, string parametersAsJson) {
            return CoreWebView2Environment.Json.Serialize(
                await Call(methodName, CoreWebView2Environment.Json.DeserializeObject(parametersAsJson)));
        }

        public CoreWebView2DevToolsProtocolEventReceiver GetDevToolsProtocolEventReceiver(string eventName) {
            CoreWebView2DevToolsProtocolEventReceiver receiver;
            if (!receivers.TryGetValue(eventName, out receiver)) {
                receivers[eventName] = receiver = new CoreWebView2DevToolsProtocolEventReceiver();
            }
            return receiver;
        }

        internal async Task Attach(string session, string targetId) {
            sessionId = session;
            TargetId = targetId;
            environment.Register(this, session);
            // Document requests pause in the Fetch domain, so NavigationStarting can cancel them.
            await Call("Page.enable", null);
            await Call("Page.setLifecycleEventsEnabled", new { enabled = true });
            await Call("Network.enable", null);
            await Call("Fetch.enable", new { patterns = new[] { new { urlPattern = "*", resourceType = "Document" } } });
            Resize(control.ClientSize);
            await Call("Page.startScreencast", new { format = "jpeg", quality = 80 });
            await Call("Runtime.runIfWaitingForDebugger", null);
        }

        internal void Resize(Size size) {
            Call("Emulation.setDeviceMetricsOverride",
                new { width = Math.Max(size.Width, 1), height = Math.Max(size.Height, 1), deviceScaleFactor = 1, mobile = false });
        }

        internal void Click(string type, Point point) {
            Call("Input.dispatchMouseEvent", new { type = type, x = point.X, y = point.Y, button = "left", clickCount = 1 });
        }

        internal void Close() {
            environment.Unregister(sessionId);
            environment.Call("Target.closeTarget", new { targetId = TargetId }, null);
        }

        internal void OnClosedByPage() {
            if (WindowCloseRequested != null) {
                WindowCloseRequested(this, null);
            }
        }

        /// <summary>
        /// A page that this one opened waits, paused, until the handlers of NewWindowRequested and
        /// their deferral decide where it goes.
        /// </summary>
        internal async void OnNewWindow(string session, string targetId) {
            CoreWebView2NewWindowRequestedEventArgs request = new CoreWebView2NewWindowRequestedEventArgs(openedUrl ?? "about:blank");
            openedUrl = null;
            if (NewWindowRequested != null) {
                NewWindowRequested(this, request);
            }
            await request.Decided;
            if (request.NewWindow != null) {
                request.NewWindow.Close();
                await request.NewWindow.Attach(session, targetId);
            } else if (request.Handled) {
                environment.Call("Target.closeTarget", new { targetId = targetId }, null);
            } else {
                environment.Call("Runtime.runIfWaitingForDebugger", null, session);
            }
        }

        internal void OnEvent(string method, Dictionary<string, object> parameters) {
            Dictionary<string, object> request = CoreWebView2Environment.Map(parameters, "request");
            Dictionary<string, object> frame = CoreWebView2Environment.Map(parameters, "frame");
            string requestId = CoreWebView2Environment.Text(parameters, "requestId");
            bool mainFrame = (frame == null ? CoreWebView2Environment.Text(parameters, "frameId") : (string)frame["id"]) == TargetId;
            if (method == "Fetch.requestPaused") {
                string url = (string)request["url"] + CoreWebView2Environment.Text(request, "urlFragment");
                CoreWebView2NavigationStartingEventArgs starting = new CoreWebView2NavigationStartingEventArgs(url);
                if (mainFrame && !url.StartsWith("data:", StringComparison.Ordinal) && NavigationStarting != null) {
                    NavigationStarting(this, starting);
                }
                Call(starting.Cancel ? "Fetch.failRequest" : "Fetch.continueRequest",
                    starting.Cancel ? (object)new { requestId = requestId, errorReason = "Aborted" } : new { requestId = requestId });
            } else if (method == "Network.requestWillBeSent" && mainFrame && CoreWebView2Environment.Text(parameters, "type") == "Document") {
                documentRequest = requestId;
                documentStatus = 0;
            } else if (method == "Network.responseReceived" && requestId == documentRequest) {
                documentStatus = (int)CoreWebView2Environment.Map(parameters, "response")["status"];
            } else if (method == "Network.loadingFailed" && requestId == documentRequest) {
                // Chromium's own error page for this load follows under the same loader id, and
                // counts for nothing: the built-in error page is off.
                failedLoader = requestId;
                documentRequest = null;
                string error = (string)parameters["errorText"];
                if (documentStatus > 0) {
                    Completed(true, documentStatus, CoreWebView2WebErrorStatus.Unknown);
                } else {
                    Completed(false, 0, ErrorStatus(error));
                }
            } else if (method == "Page.lifecycleEvent" && mainFrame && (string)parameters["name"] == "load" &&
                       (string)parameters["loaderId"] != failedLoader) {
                Completed(true, documentStatus, CoreWebView2WebErrorStatus.Unknown);
            } else if (method == "Page.frameNavigated" && mainFrame) {
                string url = CoreWebView2Environment.Text(frame, "unreachableUrl") ??
                    (string)frame["url"] + CoreWebView2Environment.Text(frame, "urlFragment");
                Changed(url.StartsWith("data:", StringComparison.Ordinal) ? "about:blank" : url, true);
            } else if (method == "Page.navigatedWithinDocument" && mainFrame) {
                Changed((string)parameters["url"], false);
            } else if (method == "Page.windowOpen") {
                openedUrl = (string)parameters["url"];
            } else if (method == "Page.screencastFrame") {
                Call("Page.screencastFrameAck", new { sessionId = parameters["sessionId"] });
                control.ShowFrame(Convert.FromBase64String((string)parameters["data"]));
            }
            CoreWebView2DevToolsProtocolEventReceiver receiver;
            if (receivers.TryGetValue(method, out receiver)) {
                receiver.Raise(CoreWebView2Environment.Json.Serialize(parameters));
            }
        }

        private static readonly (string, CoreWebView2WebErrorStatus)[] Errors = {
            ("ERR_ABORTED", CoreWebView2WebErrorStatus.OperationCanceled), ("NAME_NOT_RESOLVED", CoreWebView2WebErrorStatus.HostNameNotResolved),
            ("TIMED_OUT", CoreWebView2WebErrorStatus.Timeout), ("CONNECTION_RESET", CoreWebView2WebErrorStatus.ConnectionReset),
            ("CONNECTION_ABORTED", CoreWebView2WebErrorStatus.ConnectionAborted), ("CERT", CoreWebView2WebErrorStatus.CertificateIsInvalid),
            ("CONNECTION_REFUSED", CoreWebView2WebErrorStatus.CannotConnect), ("CONNECTION_FAILED", CoreWebView2WebErrorStatus.CannotConnect),
            ("ADDRESS_UNREACHABLE", CoreWebView2WebErrorStatus.ServerUnreachable), ("INTERNET_DISCONNECTED", CoreWebView2WebErrorStatus.Disconnected)
        };

        private static CoreWebView2WebErrorStatus ErrorStatus(string error) {
            foreach ((string, CoreWebView2WebErrorStatus) known in Errors) {
                if (error.Contains(known.Item1)) {
                    return known.Item2;
                }
            }
            return CoreWebView2WebErrorStatus.Unknown;
        }

        private void Changed(string url, bool newDocument) {
            // As in WebView2, a reload of the address already shown changes no source.
            if (url == Source) {
                return;
            }
            Source = url;
            if (SourceChanged != null) {
                SourceChanged(this, new CoreWebView2SourceChangedEventArgs(newDocument));
            }
        }

        private void Completed(bool success, int status, CoreWebView2WebErrorStatus error) {
            if (NavigationCompleted != null) {
                NavigationCompleted(this, new CoreWebView2NavigationCompletedEventArgs(success, status, error));
            }
        }

        private Task<Dictionary<string, object>> Call(string method, object parameters) {
            return environment.Call(method, parameters, sessionId);
        }
    }
}
