using System;
using System.Collections.Generic;
using System.Web.Script.Serialization;

/// <summary>
/// Follows the service's WebSockets through the DevTools Network events: which socket is signed
/// in as which account scope, and which incoming message is the newest one to bring the user to.
/// </summary>
internal sealed class MessageAttention {
    private readonly HashSet<string> sockets = new HashSet<string>();
    private readonly HashSet<string> seenMessages = new HashSet<string>();
    private string signedInSocket;
    private MessageTarget newest;
    private MessageTarget pending;
    private long pendingRevision;

    internal long AuthorizationRevision { get; private set; }
    internal long NotificationRevision { get; private set; }
    internal DateTimeOffset? AuthStartedAt { get; private set; }
    /// <summary>
    /// The last scope signed in; it outlives a sign-out and a new document, so a renewal under the
    /// same account is told apart from a change of account.
    /// </summary>
    internal string IdentityScope { get; private set; }
    internal string CurrentScope { get; private set; }

    internal bool HasPending {
        get { return pending != null; }
    }

    internal void Created(string json, string appUrl, string source) {
        Dictionary<string, object> record = Parse(json);
        string id = Text(record, "requestId");
        string url = Text(record, "url");
        // A socket counts only when the page that opened it is the service and it goes back to the
        // service's own host and port.
        if (id != null && url != null && url.StartsWith("wss://", StringComparison.OrdinalIgnoreCase) &&
            Policy.IsAppUrl(source, appUrl) && Policy.IsAppUrl("https://" + url.Substring(6), appUrl)) {
            sockets.Add(id);
        }
    }

    internal void Closed(string json) {
        string id = Text(Parse(json), "requestId");
        if (id == null || !sockets.Remove(id) || id != signedInSocket) {
            return;
        }
        SignOut();
    }

    /// <summary>
    /// True only for a new incoming message on the signed-in socket; session frames and sign-outs
    /// change the scope and the revisions instead.
    /// </summary>
    internal bool Received(string json, string appUrl, string source) {
        Dictionary<string, object> record = Parse(json);
        string id = Text(record, "requestId");
        Dictionary<string, object> response = Value(record, "response") as Dictionary<string, object>;
        // Opcode 1 is a text frame; binary frames carry no JSON.
        if (id == null || !sockets.Contains(id) || !(Value(response, "opcode") is int opcode) || opcode != 1 ||
            !Policy.IsAppUrl(source, appUrl)) {
            return false;
        }
        Dictionary<string, object> frame = Parse(Text(response, "payloadData"));
        string type = Text(frame, "type");
        if (type == "session") {
            string scope = Text(frame, "scope");
            if (string.IsNullOrEmpty(scope)) {
                return false;
            }
            if (scope != IdentityScope) {
                seenMessages.Clear();
            }
            signedInSocket = id;
            IdentityScope = scope;
            CurrentScope = scope;
            AuthStartedAt = DateTimeOffset.UtcNow;
            AuthorizationRevision++;
            NotificationRevision++;
            return false;
        }
        if (type == "signedOut") {
            SignOut();
            NotificationRevision++;
            return false;
        }
        string conversation = Text(frame, "conversationId");
        string message = Text(frame, "messageId");
        if (type != "message" || id != signedInSocket || CurrentScope == null || !(Value(frame, "incoming") is bool incoming) ||
            !incoming || string.IsNullOrEmpty(conversation) || string.IsNullOrEmpty(message) || !seenMessages.Add(message)) {
            return false;
        }
        newest = new MessageTarget(conversation, message);
        return true;
    }

    internal void RememberPending(bool needsAttention) {
        pending = needsAttention ? newest : null;
        pendingRevision++;
    }

    internal AttentionCapture CapturePending() {
        return pending == null ? null : new AttentionCapture(pending, pendingRevision);
    }

    internal bool IsCaptureCurrent(AttentionCapture capture) {
        return capture != null && pending != null && capture.Revision == pendingRevision;
    }

    /// <summary>
    /// An interrupted or unconfirmed jump leaves the alert pending for the next activation.
    /// </summary>
    internal bool CompletePending(AttentionCapture capture, bool shown, long activation, long currentActivation) {
        if (!shown || !IsCaptureCurrent(capture) || activation != currentActivation) {
            return false;
        }
        pending = null;
        pendingRevision++;
        return true;
    }

    internal void Reset(bool clearSeen) {
        sockets.Clear();
        SignOut();
        newest = null;
        pending = null;
        pendingRevision++;
        if (clearSeen) {
            IdentityScope = null;
            seenMessages.Clear();
        }
    }

    internal static bool ShouldNavigate(bool main, bool fromOutside, bool foreground, bool hasPending, bool ownedReturn) {
        return main && fromOutside && foreground && hasPending && !ownedReturn;
    }

    internal static bool ShouldFlash(bool main, bool foreground) {
        return main && !foreground;
    }

    private void SignOut() {
        signedInSocket = null;
        CurrentScope = null;
        AuthStartedAt = null;
    }

    private static Dictionary<string, object> Parse(string json) {
        try {
            return json == null ? null : new JavaScriptSerializer().DeserializeObject(json) as Dictionary<string, object>;
        } catch (ArgumentException) {
            return null;
        } catch (InvalidOperationException) {
            return null;
        }
    }

    private static object Value(Dictionary<string, object> record, string key) {
        object value;
        return record != null && record.TryGetValue(key, out value) ? value : null;
    }

    private static string Text(Dictionary<string, object> record, string key) {
        return Value(record, key) as string;
    }
}
