// Stand-in for Microsoft.Web.WebView2 off Windows, where there is no WebView2 runtime: the members
// that src/ uses, backed by Debian's headless Chromium over the DevTools protocol. Chromium runs
// with --remote-debugging-pipe on the program's standard streams, so it ends with the program. It
// accepts the service stand-in's self-signed certificate.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace Microsoft.Web.WebView2.Core {
    public class CoreWebView2Environment {
        internal static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        private readonly object gate = new object();
        private readonly Dictionary<int, TaskCompletionSource<Dictionary<string, object>>> calls =
            new Dictionary<int, TaskCompletionSource<Dictionary<string, object>>>();
        // Pages by DevTools session, and the sessions that auto-attach gives new targets.
        private readonly Dictionary<string, CoreWebView2> views = new Dictionary<string, CoreWebView2>();
        private readonly Dictionary<string, TaskCompletionSource<string>> sessions = new Dictionary<string, TaskCompletionSource<string>>();
        private readonly SynchronizationContext ui = SynchronizationContext.Current ?? new SynchronizationContext();
        private Process browser;
        private Stream input;
        private int nextId;

        public string BrowserVersionString { get; private set; }
        internal uint ProcessId { get { return (uint)browser.Id; } }

        /// <summary>
        /// In this stub browserExecutableFolder is ignored and chromium is started from the path,
        /// unlike WebView2, which uses the runtime in that folder when one is given.
        /// </summary>
        public static async Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder) {
            CoreWebView2Environment environment = new CoreWebView2Environment();
            string sandbox = Environment.UserName == "root" ? " --no-sandbox" : "";
            environment.browser = Process.Start(new ProcessStartInfo("/bin/sh",
                "-c \"exec chromium --headless --disable-gpu --no-first-run --disable-background-networking" +
                " --disable-component-update --disable-sync --disable-quic --ignore-certificate-errors" + sandbox +
                " --remote-debugging-pipe --user-data-dir=\\\"$0\\\" about:blank 3<&0 4>&1 </dev/null >&2\" \"" +
                userDataFolder + "\"") {
                UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true
            });
            environment.input = environment.browser.StandardInput.BaseStream;
            Stream output = environment.browser.StandardOutput.BaseStream;
            new Thread(() => environment.Read(output)) { IsBackground = true }.Start();
            Dictionary<string, object> version = await environment.Call("Browser.getVersion", null, null);
            // In this stub the version is Chromium's, the text after the slash in its product
            // name, where WebView2 gives its runtime's version.
            environment.BrowserVersionString = ((string)version["product"]).Split('/')[1];
            await environment.Call("Target.setAutoAttach", new { autoAttach = true, waitForDebuggerOnStart = true, flatten = true }, null);
            return environment;
        }

        internal async Task<CoreWebView2> CreateView(WinForms.WebView2 control) {
            Dictionary<string, object> target = await Call("Target.createTarget", new { url = "about:blank" }, null);
            string targetId = (string)target["targetId"];
            CoreWebView2 view = new CoreWebView2(this, control);
            await view.Attach(await Session(targetId).Task, targetId);
            return view;
        }

        internal void Register(CoreWebView2 view, string sessionId) {
            views[sessionId] = view;
        }

        internal void Unregister(string sessionId) {
            views.Remove(sessionId);
        }

        internal Task<Dictionary<string, object>> Call(string method, object parameters, string sessionId) {
            TaskCompletionSource<Dictionary<string, object>> result = new TaskCompletionSource<Dictionary<string, object>>();
            lock (gate) {
                int id = ++nextId;
                calls[id] = result;
                Dictionary<string, object> message = new Dictionary<string, object> {
                    { "id", id }, { "method", method }, { "params", parameters ?? new object() }
                };
                if (sessionId != null) {
                    message["sessionId"] = sessionId;
                }
                byte[] data = Encoding.UTF8.GetBytes(Json.Serialize(message) + "\0");
                try {
                    input.Write(data, 0, data.Length);
                    input.Flush();
                } catch (IOException) {
                    calls.Remove(id);
                    result.SetException(new InvalidOperationException("Chromium is not running."));
                }
            }
            return result.Task;
        }

        private TaskCompletionSource<string> Session(string targetId) {
            TaskCompletionSource<string> session;
            if (!sessions.TryGetValue(targetId, out session)) {
                sessions[targetId] = session = new TaskCompletionSource<string>();
            }
            return session;
        }

        private void Read(Stream output) {
            byte[] buffer = new byte[65536];
            MemoryStream message = new MemoryStream();
            int count;
            try {
                while ((count = output.Read(buffer, 0, buffer.Length)) > 0) {
                    int start = 0;
                    for (int end; (end = Array.IndexOf(buffer, (byte)0, start, count - start)) >= 0; start = end + 1) {
                        message.Write(buffer, start, end - start);
                        Receive(Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length));
                        message.SetLength(0);
                    }
                    message.Write(buffer, start, count - start);
                }
            } catch (IOException) {
            }
            // Chromium has gone: every call still waiting fails, as WebView2 does without its runtime.
            lock (gate) {
                foreach (TaskCompletionSource<Dictionary<string, object>> call in calls.Values) {
                    call.TrySetException(new InvalidOperationException("Chromium is not running."));
                }
                calls.Clear();
                input = Stream.Null;
            }
        }

        private void Receive(string text) {
            Dictionary<string, object> message = (Dictionary<string, object>)Json.DeserializeObject(text);
            object id;
            if (!message.TryGetValue("id", out id)) {
                ui.Post(delegate { Dispatch(message); }, null);
                return;
            }
            TaskCompletionSource<Dictionary<string, object>> call;
            lock (gate) {
                if (!calls.TryGetValue((int)id, out call)) {
                    return;
                }
                calls.Remove((int)id);
            }
            Dictionary<string, object> error = Map(message, "error");
            if (error != null) {
                call.SetException(new InvalidOperationException((string)error["message"]));
            } else {
                call.SetResult(Map(message, "result") ?? new Dictionary<string, object>());
            }
        }

        private void Dispatch(Dictionary<string, object> message) {
            string method = (string)message["method"];
            Dictionary<string, object> parameters = Map(message, "params") ?? new Dictionary<string, object>();
            object session;
            CoreWebView2 view;
            if (message.TryGetValue("sessionId", out session)) {
                if (views.TryGetValue((string)session, out view)) {
                    view.OnEvent(method, parameters);
                }
                return;
            }
            string sessionId = Text(parameters, "sessionId");
            if (method == "Target.detachedFromTarget" && views.TryGetValue(sessionId, out view)) {
                Unregister(sessionId);
                view.OnClosedByPage();
                return;
            }
            if (method != "Target.attachedToTarget") {
                return;
            }
            Dictionary<string, object> target = Map(parameters, "targetInfo");
            string opener = Text(target, "openerId");
            CoreWebView2 openerView = null;
            foreach (CoreWebView2 candidate in views.Values) {
                if (opener != null && candidate.TargetId == opener) {
                    openerView = candidate;
                }
            }
            if (openerView != null) {
                openerView.OnNewWindow(sessionId, (string)target["targetId"]);
            } else if (Text(target, "type") == "page") {
                Session((string)target["targetId"]).TrySetResult(sessionId);
            } else {
                Call("Runtime.runIfWaitingForDebugger", null, sessionId);
            }
        }

        internal static Dictionary<string, object> Map(Dictionary<string, object> record, string key) {
            object value;
            return record != null && record.TryGetValue(key, out value) ? value as Dictionary<string, object> : null;
        }

        internal static string Text(Dictionary<string, object> record, string key) {
            object value;
            return record != null && record.TryGetValue(key, out value) ? value as string : null;
        }
    }
}
