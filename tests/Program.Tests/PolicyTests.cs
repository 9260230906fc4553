/*
 * Pins the URL and permission rules that Policy applies to the embedded WebView2 view, plus the
 * offline page it renders. The main view accepts any path on the service's https origin, and
 * popups allow https or about:blank. Permission prompts depend on both the requesting URL and the
 * current URL, and on the kind of permission.
 */
using Microsoft.Web.WebView2.Core;
using Xunit;

public class PolicyTests {
    const string App = "https://chat.example/sales_web/";

    [Fact]
    public void MainViewStaysOnTheServiceOrigin() {
        // Only scheme, host and port are compared, so another path and query on the same origin
        // still count, while port 8443, http or another host do not.
        Assert.True(Policy.IsAppUrl("https://chat.example/other/page?x=1", App));
        Assert.False(Policy.IsAppUrl("https://chat.example:8443/", App));
        Assert.False(Policy.IsAppUrl("http://chat.example/", App));
        Assert.False(Policy.IsAppUrl("https://elsewhere.example/", App));
        Assert.False(Policy.IsAppUrl("about:blank", App));
    }

    [Fact]
    public void PopupsOpenOnlyHttpsOrBlank() {
        Assert.True(Policy.CanOpenPopup("https://elsewhere.example/"));
        Assert.True(Policy.CanOpenPopup("about:blank"));
        Assert.False(Policy.CanOpenPopup("http://elsewhere.example/"));
        Assert.False(Policy.CanOpenPopup("javascript:alert(1)"));
    }

    [Fact]
    public void PermissionIsAskedOnlyForTheServiceAndKnownKinds() {
        // Camera and clipboard read are allowed on the service, while geolocation is refused, as
        // is any request whose first or second URL lies elsewhere.
        Assert.True(Policy.CanAskPermission(App, App + "#/c", CoreWebView2PermissionKind.Camera, App));
        Assert.True(Policy.CanAskPermission(App, App, CoreWebView2PermissionKind.ClipboardRead, App));
        Assert.False(Policy.CanAskPermission(App, App, CoreWebView2PermissionKind.Geolocation, App));
        Assert.False(Policy.CanAskPermission("https://elsewhere.example/", App, CoreWebView2PermissionKind.Microphone, App));
        Assert.False(Policy.CanAskPermission(App, "https://elsewhere.example/", CoreWebView2PermissionKind.Notifications, App));
    }

    [Fact]
    public void OfflinePageIsInTheCopysLanguageWithRetry() {
        string html = Policy.OfflineHtml(Copy.ForLocale("zh-CN"));
        Assert.Contains("lang=\"zh-CN\"", html);
        // Decoding first lets the check pass whether or not the page escapes the Chinese heading
        // as entities.
        Assert.Contains("<h1>暂时无法连接</h1>", System.Net.WebUtility.HtmlDecode(html));
        // The retry link must appear literally, unescaped, in the markup.
        Assert.Contains("href=\"https://lanvorio.desktop.invalid/retry\"", html);
    }
}
