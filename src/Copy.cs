/// <summary>
/// Holds one language's user-facing strings in an array indexed by TextId, built by ForLocale from
/// a locale name. ForLocale normalizes the name and picks traditional Chinese, simplified Chinese
/// or English. T then looks up a string by the enum's numeric value, so each array must keep the
/// enum's order and length.
/// </summary>
internal sealed class Copy {
    internal readonly string Language;
    internal readonly string[] Strings;
    private Copy(string language, string[] strings) {
        Language = language;
        Strings = strings;
    }
    /// <summary>
    /// Casts the key to its ordinal: TextId.Retry is 2, so this returns the third string. A value
    /// outside the array throws IndexOutOfRangeException.
    /// </summary>
    internal string T(TextId key) {
        return Strings[(int)key];
    }
    internal static Copy ForLocale(string locale) {
        // A null locale becomes empty. Lowercasing and turning underscores into hyphens lets
        // different spellings meet the same checks; for example "zh_HK" becomes "zh-hk".
        string value = (locale ?? "").ToLowerInvariant().Replace('_', '-');
        if (value.StartsWith("zh")) {
            // A "hant" subtag or a -tw, -hk or -mo ending selects traditional script, so
            // "zh-Hant-CN" also gets traditional text.
            if (value.Contains("hant") ||
                value.EndsWith("-tw") || value.EndsWith("-hk") || value.EndsWith("-mo")) {
                return new Copy("zh-TW", new [] {"暫時無法連線","請檢查網路連線，然後重試。","重新連線","暫時無法啟動","請確認已安裝 Microsoft Edge WebView2 Runtime，然後重試。","LANVORIO 權限請求","是否允許 LANVORIO 使用相機？","是否允許 LANVORIO 使用麥克風？","是否允許 LANVORIO 顯示桌面通知？","是否允許 LANVORIO 讀取剪貼簿？","無法開啟瀏覽器，請稍後重試。","無法開啟新視窗，請稍後重試。","無法存取本機應用程式資料目錄。請確認目前帳戶具有讀寫權限，然後重試。","安裝執行元件","設定網域","重新整理","目前入口","輸入 HTTPS 網域（省略協定時會補上 HTTPS），僅接受網站根目錄或 /sales_web/ 入口。","請輸入有效的 HTTPS 網域或 /sales_web/ 入口，不可包含其他路徑、帳戶資訊、查詢參數或片段。","無法儲存網域設定，請確認目前帳戶具有寫入權限後重試。入口尚未變更。","儲存","取消","開啟 LANVORIO","結束程式","{0}渠道下線","關閉提醒"});
            }
        }
        // Any other zh name, such as "zh-sg" or plain "zh", falls through to simplified Chinese.
        if (value.StartsWith("zh")) {
            return new Copy("zh-CN", new [] {"暂时无法连接","请检查网络连接，然后重试。","重新连接","暂时无法启动","请确认已安装 Microsoft Edge WebView2 Runtime，然后重试。","LANVORIO 权限请求","是否允许 LANVORIO 使用摄像头？","是否允许 LANVORIO 使用麦克风？","是否允许 LANVORIO 显示桌面通知？","是否允许 LANVORIO 读取剪贴板？","无法打开浏览器，请稍后重试。","无法打开新窗口，请稍后重试。","无法访问本地应用数据目录。请确认当前账户具有读写权限，然后重试。","安装运行组件","设置域名","刷新","当前入口","输入 HTTPS 域名（省略协议时会补上 HTTPS），仅接受网站根目录或 /sales_web/ 入口。","请输入有效的 HTTPS 域名或 /sales_web/ 入口，不可包含其他路径、账户信息、查询参数或片段。","无法保存域名设置，请确认当前账户具有写入权限后重试。入口尚未更改。","保存","取消","打开 LANVORIO","退出程序","{0}渠道下线","关闭提醒"});
        }
        // Every other locale, including null or empty, gets English. The ChannelOffline string
        // keeps a {0} placeholder for string formatting.
        return new Copy("en", new [] {
            "Unable to connect","Check your connection and try again.","Retry",
            "Unable to start","Check that Microsoft Edge WebView2 Runtime is installed, then try again.",
            "LANVORIO permission","Allow LANVORIO to use your camera?","Allow LANVORIO to use your microphone?","Allow LANVORIO to show desktop notifications?","Allow LANVORIO to read the clipboard?",
            "Unable to open your browser. Please try again.","Unable to open a new window. Please try again.","Unable to access the local application data folder. Check that your account has read and write access, then try again.",
            "Install runtime","Set domain","Refresh","Current entry","Enter an HTTPS domain (HTTPS is added if omitted). Only the site root or /sales_web/ entry is accepted.",
            "Enter a valid HTTPS domain or /sales_web/ entry without other paths, credentials, query parameters, or fragments.",
            "Unable to save the domain. Check your account's write access and retry. The entry has not changed.","Save","Cancel","Open LANVORIO","Exit",
            "{0} channel offline","Dismiss alert"});
    }
}

/// <summary>
/// One name per string of Copy, in the order of its arrays.
/// </summary>
internal enum TextId {
    OfflineTitle, OfflineText, Retry, Startup, RuntimeHint,
    Permission, Camera, Microphone, Notifications, Clipboard,
    BrowserError, PopupError, DataAccess,
    InstallRuntime, DomainSettings, Refresh, CurrentEntry, DomainHint,
    DomainInvalid, DomainSaveError, Save, Cancel, TrayOpen, TrayExit,
    ChannelOffline, CloseAlert
}
