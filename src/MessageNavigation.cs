using System.Globalization;
using System.Web.Script.Serialization;

/// <summary>
/// Scripts that bring the page to a message by its route, then confirm it is shown.
/// </summary>
internal static class MessageNavigation {
    /// <summary>
    /// Returns history.length after the route is set, so the probe can tell whether the user has
    /// navigated away since.
    /// </summary>
    internal static string Script(string entry, string conversationId, string messageId) {
        JavaScriptSerializer json = new JavaScriptSerializer();
        return "(() => { if (!location.href.startsWith(" + json.Serialize(entry) + ")) { return null; } " +
            "location.hash = '#/conversations/' + encodeURIComponent(" + json.Serialize(conversationId) + ") + " +
            "'/messages/' + encodeURIComponent(" + json.Serialize(messageId) + "); " +
            "return history.length; })()";
    }

    internal static long? Position(string result) {
        long value;
        return long.TryParse(result, NumberStyles.None, CultureInfo.InvariantCulture, out value) ? value : (long?)null;
    }

    internal static string Probe(string entry, long position, string messageId) {
        JavaScriptSerializer json = new JavaScriptSerializer();
        return "(() => { if (!location.href.startsWith(" + json.Serialize(entry) + ") || " +
            "history.length !== " + position.ToString(CultureInfo.InvariantCulture) + ") { return false; } " +
            "const element = document.querySelector('[data-message-id=\"' + CSS.escape(" + json.Serialize(messageId) + ") + '\"]'); " +
            "if (!element) { return false; } " +
            "element.scrollIntoView({ block: 'center' }); return true; })()";
    }
}
