/*
 * Drives MessageAttention with the JSON shapes of WebSocket events: a created event with requestId
 * and url, received frames carrying an opcode and a JSON payload string, and a closed event. Small
 * helpers build these events. The tests check when a new incoming message is reported as worth an
 * alert, how the signed-in scope and its revision counters change, and how a pending message is
 * captured and then completed against those counters.
 */
using System.Web.Script.Serialization;
using Xunit;

public class MessageAttentionTests {
    const string App = "https://chat.example/";
    const string Page = "https://chat.example/#/conversations";
    static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
    readonly MessageAttention attention = new MessageAttention();

    /// <summary>
    /// Registers a socket as if the page at source opened it; the default page and socket URL share
    /// the app's host and default port over wss.
    /// </summary>
    void Open(string socket, string url = "wss://chat.example/socket", string source = Page) {
        attention.Created(Json.Serialize(new { requestId = socket, url = url }), App, source);
    }

    bool Frame(string socket, object payload) {
        // Mirrors a text frame: opcode 1, unmasked, with the payload serialized twice so that
        // payloadData is a JSON string inside the outer JSON.
        string text = Json.Serialize(new { requestId = socket, response = new { opcode = 1, mask = false, payloadData = Json.Serialize(payload) } });
        return attention.Received(text, App, Page);
    }

    bool Session(string socket, string scope) {
        return Frame(socket, new { type = "session", scope = scope });
    }

    bool Message(string socket, string id, bool incoming = true) {
        return Frame(socket, new { type = "message", conversationId = "c1", messageId = id, incoming = incoming });
    }

    [Fact]
    public void NewIncomingMessageOnTheSignedInSocketAlertsOnce() {
        Open("s1");
        // Signing in never alerts by itself, but it records scope A, stamps AuthStartedAt and
        // brings both revision counters to one.
        Assert.False(Session("s1", "A"));
        Assert.Equal("A", attention.CurrentScope);
        Assert.Equal(1, attention.NotificationRevision);
        Assert.Equal(1, attention.AuthorizationRevision);
        Assert.NotNull(attention.AuthStartedAt);
        Assert.True(Message("s1", "m1"));
        // The same message id is reported only once, and an outgoing message does not alert.
        Assert.False(Message("s1", "m1"));
        Assert.False(Message("s1", "m2", false));
    }

    [Fact]
    public void FramesCountOnlyOnTrackedSignedInSockets() {
        Open("other-host", "wss://elsewhere.example/socket");
        Open("other-port", "wss://chat.example:8443/socket");
        Open("plain", "ws://chat.example/socket");
        Open("away", "wss://chat.example/socket", "https://elsewhere.example/");
        // A different host, a non-default port, plain ws, a socket opened from a foreign page and
        // an unknown requestId are all ignored, so none of them can set the scope.
        foreach (string socket in new[] { "other-host", "other-port", "plain", "away", "unknown" }) {
            Assert.False(Session(socket, "A"));
        }
        Assert.Null(attention.CurrentScope);
        Open("s1");
        Open("s2");
        // Before any session, messages on a tracked socket do not count.
        Assert.False(Message("s1", "m1"));
        Session("s1", "A");
        // Only the socket that carried the session counts; s2 is tracked but not signed in.
        Assert.False(Message("s2", "m1"));
        string binary = Json.Serialize(new { requestId = "s1", response = new { opcode = 2, payloadData = "{\"type\":\"message\"}" } });
        // Binary frames with opcode 2 are ignored even when the payload looks like a message, and
        // a payload that is not a JSON object is ignored too.
        Assert.False(attention.Received(binary, App, Page));
        Assert.False(Frame("s1", "not an object"));
    }

    [Fact]
    public void SignOutAndClosingTheSignedInSocketEndTheScope() {
        Open("s1");
        Open("s2");
        Session("s1", "A");
        // A signedOut frame ends the scope even when it comes from a socket that is not the
        // signed-in one. It clears AuthStartedAt, keeps IdentityScope and moves the notification
        // revision to two.
        Assert.False(Frame("s2", new { type = "signedOut" }));
        Assert.Null(attention.CurrentScope);
        Assert.Null(attention.AuthStartedAt);
        Assert.Equal("A", attention.IdentityScope);
        Assert.Equal(2, attention.NotificationRevision);
        Assert.False(Message("s1", "m1"));
        Session("s1", "A");
        // Closing a socket other than the signed-in one leaves the scope alone; closing s1 clears
        // it, and later frames on the closed socket are ignored.
        attention.Closed(Json.Serialize(new { requestId = "s2" }));
        Assert.Equal("A", attention.CurrentScope);
        attention.Closed(Json.Serialize(new { requestId = "s1" }));
        Assert.Null(attention.CurrentScope);
        Assert.False(Frame("s1", new { type = "session", scope = "A" }));
        Assert.Null(attention.CurrentScope);
    }

    [Fact]
    public void PendingMessageCompletesOnlyWhileCurrent() {
        Open("s1");
        Session("s1", "A");
        Message("s1", "m1");
        // RememberPending(false) stores nothing; with true, the last alerted message becomes the
        // pending target.
        attention.RememberPending(false);
        Assert.False(attention.HasPending);
        attention.RememberPending(true);
        AttentionCapture first = attention.CapturePending();
        Assert.Equal("c1", first.Target.ConversationId);
        Assert.Equal("m1", first.Target.MessageId);
        // The calls (false, 1, 1) and (true, 1, 2) both fail, while (true, 3, 3) succeeds below,
        // so the flag must be true and the two numbers must match.
        Assert.False(attention.CompletePending(first, false, 1, 1));
        Assert.False(attention.CompletePending(first, true, 1, 2));
        Message("s1", "m2");
        attention.RememberPending(true);
        // A newer pending message makes the earlier capture stale, so that capture cannot complete
        // even with matching arguments.
        Assert.False(attention.IsCaptureCurrent(first));
        Assert.False(attention.CompletePending(first, true, 1, 1));
        AttentionCapture second = attention.CapturePending();
        Assert.Equal("m2", second.Target.MessageId);
        // A successful completion clears the pending target and leaves nothing to capture.
        Assert.True(attention.CompletePending(second, true, 3, 3));
        Assert.False(attention.HasPending);
        Assert.Null(attention.CapturePending());
    }

    [Fact]
    public void ResetKeepsTheIdentityAndSeenIdsUnlessAskedToClear() {
        Open("s1");
        Session("s1", "A");
        Message("s1", "m1");
        attention.RememberPending(true);
        // Reset(false) drops the pending target and the scope but keeps IdentityScope, and the old
        // socket can no longer open a session.
        attention.Reset(false);
        Assert.False(attention.HasPending);
        Assert.Null(attention.CurrentScope);
        Assert.Equal("A", attention.IdentityScope);
        Assert.False(Session("s1", "A"));
        Assert.Null(attention.CurrentScope);
        Open("s2");
        Session("s2", "A");
        // m1 was already seen under scope A, so it stays quiet; after the switch to scope B the
        // same id alerts again.
        Assert.False(Message("s2", "m1"));
        Session("s2", "B");
        Assert.True(Message("s2", "m1"));
        // Reset(true) also clears the identity and the seen ids, so m1 alerts once more under B on
        // a fresh socket.
        attention.Reset(true);
        Assert.Null(attention.IdentityScope);
        Open("s3");
        Session("s3", "B");
        Assert.True(Message("s3", "m1"));
    }

    [Fact]
    public void NavigatesAndFlashesOnlyWhenTheUserIsAway() {
        // Navigation needs the first two flags true and the fifth false; flashing needs the first
        // flag true and the second false.
        Assert.True(MessageAttention.ShouldNavigate(true, true, true, true, false));
        Assert.False(MessageAttention.ShouldNavigate(true, true, true, true, true));
        Assert.False(MessageAttention.ShouldNavigate(true, false, true, true, false));
        Assert.False(MessageAttention.ShouldNavigate(false, true, true, true, false));
        Assert.True(MessageAttention.ShouldFlash(true, false));
        Assert.False(MessageAttention.ShouldFlash(true, true));
        Assert.False(MessageAttention.ShouldFlash(false, false));
    }
}
