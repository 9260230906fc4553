/// <summary>
/// A pending message alert as it stood when taken, so a later check can tell whether a newer
/// message or a reset has replaced it since.
/// </summary>
internal sealed class AttentionCapture {
    internal readonly MessageTarget Target;
    internal readonly long Revision;

    internal AttentionCapture(MessageTarget target, long revision) {
        Target = target;
        Revision = revision;
    }
}

internal sealed class MessageTarget {
    internal readonly string ConversationId;
    internal readonly string MessageId;

    internal MessageTarget(string conversationId, string messageId) {
        ConversationId = conversationId;
        MessageId = messageId;
    }
}
