using System;
using System.Web.Script.Serialization;

/// <summary>
/// Scripts that read the service's API from inside the page, with the page's own cookies, for
/// Runtime.evaluate with awaitPromise and returnByValue. An answer for another scope than the one
/// asked for is not ok, since the account changed while the request ran.
/// </summary>
internal static class ChannelNotificationReader {
    internal static string Script(string appUrl, string scope, string cursor) {
        return Fetch(appUrl, scope, "api/channel-notices?cursor=" + Uri.EscapeDataString(cursor ?? ""),
            "{ ok: true, partialFailure: body.partialFailure === true, items: body.items, nextCursor: body.nextCursor }");
    }

    internal static string SoundPreferenceScript(string appUrl, string scope) {
        return Fetch(appUrl, scope, "api/preferences", "{ ok: true, messageSoundEnabled: body.messageSoundEnabled === true }");
    }

    private static string Fetch(string appUrl, string scope, string path, string result) {
        JavaScriptSerializer json = new JavaScriptSerializer();
        return "(async () => { try { " +
            "const response = await fetch(new URL(" + json.Serialize(path) + ", " + json.Serialize(appUrl) + "), " +
            "{ credentials: 'include', cache: 'no-store' }); " +
            "if (!response.ok) { return { ok: false }; } " +
            "const body = await response.json(); " +
            "if (!body || body.scope !== " + json.Serialize(scope) + ") { return { ok: false }; } " +
            "return " + result + "; } catch (error) { return { ok: false }; } })()";
    }
}
