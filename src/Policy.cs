using System;
using System.Net;
using Microsoft.Web.WebView2.Core;

/// <summary>
/// Which addresses the windows may show, which pop-ups and permission prompts are allowed, and
/// the offline page.
/// </summary>
internal static class Policy {
    /// <summary>
    /// Gives the entry as it is saved and loaded, or null. Only the site root and /sales_web/ are
    /// entries; anything else a user could type is refused rather than trimmed away.
    /// </summary>
    internal static string NormalizeAppUrl(string text) {
        string value = (text ?? "").Trim();
        // User info, a query and a fragment are refused as text, since Uri would drop an empty one.
        if (value.Length == 0 || value.IndexOfAny(new[] { '@', '?', '#' }) >= 0) {
            return null;
        }
        if (value.IndexOf("://", StringComparison.Ordinal) < 0) {
            value = "https://" + value;
        }
        Uri uri = HttpsUrl(value);
        if (uri == null || uri.Host.Length == 0) {
            return null;
        }
        string path = uri.AbsolutePath;
        if (path == "/sales_web") {
            path = "/sales_web/";
        }
        return path == "/" || path == "/sales_web/" ? uri.GetLeftPart(UriPartial.Authority) + path : null;
    }

    internal static Uri HttpsUrl(string text) {
        Uri uri;
        return Uri.TryCreate(text, UriKind.Absolute, out uri) && uri.Scheme == Uri.UriSchemeHttps ? uri : null;
    }

    /// <summary>
    /// The service is one origin: https on the entry's host and port, whatever the path.
    /// </summary>
    internal static bool IsAppUrl(string uri, string appUrl) {
        Uri target = HttpsUrl(uri);
        Uri app = HttpsUrl(appUrl);
        return target != null && app != null && target.Host == app.Host && target.Port == app.Port;
    }

    internal static bool CanOpenPopup(string uri) {
        return uri == "about:blank" || HttpsUrl(uri) != null;
    }

    internal static bool CanAskPermission(string uri, string source, CoreWebView2PermissionKind kind, string appUrl) {
        return IsAppUrl(uri, appUrl) && IsAppUrl(source, appUrl) &&
            (kind == CoreWebView2PermissionKind.Camera || kind == CoreWebView2PermissionKind.Microphone ||
             kind == CoreWebView2PermissionKind.Notifications || kind == CoreWebView2PermissionKind.ClipboardRead);
    }

    /// <summary>
    /// The retry link goes to a reserved address that the main form cancels and turns into a
    /// reload of the last good address.
    /// </summary>
    internal static string OfflineHtml(Copy copy) {
        string title = WebUtility.HtmlEncode(copy.T(TextId.OfflineTitle));
        return "<!DOCTYPE html><html lang=\"" + WebUtility.HtmlEncode(copy.Language) + "\"><head><meta charset=\"utf-8\">" +
            "<title>" + title + "</title></head>" +
            "<body style=\"font-family:sans-serif;text-align:center;padding-top:15vh;color:#333\">" +
            "<h1>" + title + "</h1><p>" + WebUtility.HtmlEncode(copy.T(TextId.OfflineText)) + "</p>" +
            "<p><a href=\"https://lanvorio.desktop.invalid/retry\">" + WebUtility.HtmlEncode(copy.T(TextId.Retry)) + "</a></p>" +
            "</body></html>";
    }
}
