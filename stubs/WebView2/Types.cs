// Stand-in for the small types of Microsoft.Web.WebView2.Core off Windows that src/ uses: event
// arguments, settings, the deferral and the enums. See CoreWebView2Environment.cs.
using System;
using System.Threading.Tasks;

namespace Microsoft.Web.WebView2.Core {
    public enum CoreWebView2WebErrorStatus {
        Unknown = 0, CertificateIsInvalid = 5, ServerUnreachable = 6, Timeout = 7, ConnectionAborted = 9,
        ConnectionReset = 10, Disconnected = 11, CannotConnect = 12, HostNameNotResolved = 13, OperationCanceled = 14
    }

    public enum CoreWebView2PermissionKind {
        UnknownPermission = 0, Microphone = 1, Camera = 2, Geolocation = 3, Notifications = 4, OtherSensors = 5, ClipboardRead = 6
    }

    public enum CoreWebView2PermissionState {
        Default = 0, Allow = 1, Deny = 2
    }

    /// <summary>
    /// Each setting starts false in this stub, while WebView2 starts all three true.
    /// </summary>
    public class CoreWebView2Settings {
        public bool AreHostObjectsAllowed { get; set; }
        public bool IsWebMessageEnabled { get; set; }
        public bool IsBuiltInErrorPageEnabled { get; set; }
    }

    public class CoreWebView2Deferral {
        internal readonly TaskCompletionSource<bool> Done = new TaskCompletionSource<bool>();

        public void Complete() {
            Done.TrySetResult(true);
        }
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs {
        internal CoreWebView2NavigationStartingEventArgs(string uri) {
            Uri = uri;
        }

        public string Uri { get; private set; }
        public bool Cancel { get; set; }
    }

    public class CoreWebView2SourceChangedEventArgs : EventArgs {
        internal CoreWebView2SourceChangedEventArgs(bool isNewDocument) {
            IsNewDocument = isNewDocument;
        }

        public bool IsNewDocument { get; private set; }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs {
        internal CoreWebView2NavigationCompletedEventArgs(bool isSuccess, int httpStatusCode, CoreWebView2WebErrorStatus webErrorStatus) {
            IsSuccess = isSuccess;
            HttpStatusCode = httpStatusCode;
            WebErrorStatus = webErrorStatus;
        }

        public bool IsSuccess { get; private set; }
        public int HttpStatusCode { get; private set; }
        public CoreWebView2WebErrorStatus WebErrorStatus { get; private set; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs {
        private CoreWebView2Deferral deferral;

        internal CoreWebView2NewWindowRequestedEventArgs(string uri) {
            Uri = uri;
        }

        public string Uri { get; private set; }
        public bool Handled { get; set; }
        public CoreWebView2 NewWindow { get; set; }

        /// <summary>
        /// Done when the handlers have returned without a deferral, or when its Complete is called.
        /// </summary>
        internal Task Decided {
            get { return deferral == null ? Task.FromResult(true) : deferral.Done.Task; }
        }

        public CoreWebView2Deferral GetDeferral() {
            return deferral = new CoreWebView2Deferral();
        }
    }

    public class CoreWebView2PermissionRequestedEventArgs : EventArgs {
        public string Uri { get; private set; }
        public CoreWebView2PermissionKind PermissionKind { get; private set; }
        public CoreWebView2PermissionState State { get; set; }
        public bool SavesInProfile { get; set; }

        /// <summary>
        /// This stub keeps no deferral, so its Complete changes nothing, unlike WebView2, where the
        /// request waits for Complete before it applies State.
        /// </summary>
        public CoreWebView2Deferral GetDeferral() {
            return new CoreWebView2Deferral();
        }
    }

    public class CoreWebView2LaunchingExternalUriSchemeEventArgs : EventArgs {
        public bool Cancel { get; set; }
    }

    public class CoreWebView2DevToolsProtocolEventReceivedEventArgs : EventArgs {
        internal CoreWebView2DevToolsProtocolEventReceivedEventArgs(string parameterObjectAsJson) {
            ParameterObjectAsJson = parameterObjectAsJson;
        }

        public string ParameterObjectAsJson { get; private set; }
    }

    public class CoreWebView2DevToolsProtocolEventReceiver {
        public event EventHandler<CoreWebView2DevToolsProtocolEventReceivedEventArgs> DevToolsProtocolEventReceived;

        internal void Raise(string parameterObjectAsJson) {
            if (DevToolsProtocolEventReceived != null) {
                DevToolsProtocolEventReceived(this, new CoreWebView2DevToolsProtocolEventReceivedEventArgs(parameterObjectAsJson));
            }
        }
    }
}
