// Stand-in for the web service that Program shows (the real one can't be had here). It serves the
// contract in ../../README.md from state kept in memory: the entry page at / and /sales_web/, its
// WebSocket, the channel-notice and preference API, and control endpoints for runs.
// Usage: dotnet run --project stubs/service -- PORT [SCOPE]
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;

int port = int.Parse(args[0]);
string account = args.Length > 1 ? args[1] : "account-1";
bool soundEnabled = true;
int nextId = 0;
var notices = new List<Notice>();
var messages = new List<Message>();
var sockets = new List<WebSocket>();
var cookies = new HashSet<string>();
var gate = new object();
var sending = new SemaphoreSlim(1);

using RSA key = RSA.Create(2048);
var request = new CertificateRequest("CN=localhost", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
var names = new SubjectAlternativeNameBuilder();
names.AddDnsName("localhost");
request.CertificateExtensions.Add(names.Build());
X509Certificate2 certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30));

WebApplicationBuilder builder = WebApplication.CreateBuilder();
builder.Logging.ClearProviders();
builder.WebHost.ConfigureKestrel(kestrel => kestrel.ListenLocalhost(port, listen => listen.UseHttps(certificate)));
WebApplication app = builder.Build();
app.UseWebSockets();

// To one socket, or to every open one; one send at a time, as WebSocket requires.
async Task Send(object frame, WebSocket only = null) {
    byte[] data = JsonSerializer.SerializeToUtf8Bytes(frame);
    WebSocket[] open;
    lock (gate) { open = only != null ? new[] { only } : sockets.ToArray(); }
    await sending.WaitAsync();
    try {
        foreach (WebSocket socket in open.Where(s => s.State == WebSocketState.Open)) {
            await socket.SendAsync(data, WebSocketMessageType.Text, true, CancellationToken.None);
        }
    } finally {
        sending.Release();
    }
}

// The API answers only a page that was loaded here, and only while an account is signed in.
bool Authorized(HttpContext context) {
    lock (gate) { return account != null && cookies.Contains(context.Request.Cookies["sid"] ?? ""); }
}

foreach (string entry in new[] { "/", "/sales_web/" }) {
    app.MapGet(entry, (HttpContext context) => {
        string sid = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
        lock (gate) { cookies.Add(sid); }
        context.Response.Cookies.Append("sid", sid, new CookieOptions { HttpOnly = true, Secure = true });
        string shown;
        lock (gate) { shown = JsonSerializer.Serialize(messages); }
        return Results.Content(Page.Replace("/*MESSAGES*/[]", shown.Replace("<", "\\u003c")), "text/html");
    });
    app.MapGet(entry + "popup", () => Results.Content(Popup, "text/html"));
    app.Map(entry + "socket", async (HttpContext context) => {
        if (!context.WebSockets.IsWebSocketRequest) {
            return Results.BadRequest();
        }
        WebSocket socket = await context.WebSockets.AcceptWebSocketAsync();
        string signedIn;
        lock (gate) { sockets.Add(socket); signedIn = account; }
        if (signedIn != null) {
            await Send(new { type = "session", scope = signedIn }, socket);
        }
        byte[] buffer = new byte[4096];
        try {
            while (socket.State == WebSocketState.Open &&
                   (await socket.ReceiveAsync(buffer, CancellationToken.None)).MessageType != WebSocketMessageType.Close) {
            }
        } catch (WebSocketException) {
        }
        lock (gate) { sockets.Remove(socket); }
        return Results.Empty;
    });
    app.MapGet(entry + "api/channel-notices", (HttpContext context, string cursor) => {
        if (!Authorized(context)) {
            return Results.Unauthorized();
        }
        lock (gate) {
            // The cursor is the id of the last notice of the page before.
            int start = 0;
            if (!string.IsNullOrEmpty(cursor) && (start = notices.FindIndex(n => n.id == cursor) + 1) == 0) {
                return Results.BadRequest();
            }
            List<Notice> page = notices.Skip(start).Take(20).ToList();
            string next = start + page.Count < notices.Count ? page[^1].id : "";
            return Results.Json(new { scope = account, items = page, nextCursor = next, partialFailure = false });
        }
    });
    app.MapGet(entry + "api/preferences", (HttpContext context) => {
        if (!Authorized(context)) {
            return Results.Unauthorized();
        }
        lock (gate) { return Results.Json(new { scope = account, messageSoundEnabled = soundEnabled }); }
    });
}

// Control endpoints for runs, e.g. curl -k -X POST 'https://localhost:PORT/control/message?conversation=c1'
app.MapPost("/control/message", async (string conversation, bool? incoming) => {
    Message message;
    lock (gate) {
        message = new Message(conversation, "m" + ++nextId, incoming ?? true, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        messages.Add(message);
    }
    await Send(new { type = "message", message.conversationId, message.messageId, message.incoming });
    return Results.Json(message);
});
app.MapPost("/control/notice", (string channel) => {
    lock (gate) {
        var notice = new Notice("n" + ++nextId, channel, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        notices.Insert(0, notice);
        return Results.Json(notice);
    }
});
app.MapPost("/control/session", async (string scope) => {
    lock (gate) { account = scope; }
    await Send(new { type = "session", scope });
    return Results.Json(new { scope });
});
app.MapPost("/control/signout", async () => {
    lock (gate) { account = null; }
    await Send(new { type = "signedOut" });
    return Results.Json(new { scope = (string)null });
});
app.MapPost("/control/sound", (bool enabled) => {
    lock (gate) { soundEnabled = enabled; }
    return Results.Json(new { messageSoundEnabled = enabled });
});

Console.WriteLine("Service stand-in on https://localhost:" + port + "/ signed in as " + account);
app.Run();

partial class Program {
    const string Popup = """
        <!DOCTYPE html><html><head><meta charset="utf-8"><title>Pop-up</title></head>
        <body style="font-family:sans-serif"><h1>Pop-up</h1><button onclick="window.close()">Close</button></body></html>
        """;

    // The page lists the conversations; #/conversations/C/messages/M shows conversation C with
    // message M in view. Messages arrive as frames on the socket.
    const string Page = """
        <!DOCTYPE html><html><head><meta charset="utf-8"><title>Service stand-in</title><style>
        body{font-family:sans-serif;margin:0;display:flex;height:100vh}nav{width:240px;border-right:1px solid #ccc;padding:8px}
        main{flex:1;padding:8px;overflow:auto}.message{padding:8px;margin:4px 0;background:#eef}.target{background:#fd8}
        </style></head><body><nav><p id="status">Connecting</p><ul id="conversations"></ul>
        <p><a href="https://other.example/">Another site</a></p><p><button onclick="window.open('popup')">Open pop-up</button></p>
        </nav><main id="view"></main><script>
        const messages = /*MESSAGES*/[];
        const status = document.getElementById('status');
        function element(tag, text, parent) {
          const node = document.createElement(tag);
          node.textContent = text;
          parent.appendChild(node);
          return node;
        }
        function render() {
          const route = /^#\/conversations\/([^/]+)(?:\/messages\/([^/]+))?$/.exec(location.hash) || [];
          const current = route[1] && decodeURIComponent(route[1]), target = route[2] && decodeURIComponent(route[2]);
          const list = document.getElementById('conversations'), view = document.getElementById('view');
          list.textContent = view.textContent = '';
          for (const id of new Set(messages.map(m => m.conversationId))) {
            const link = element('a', id, element('li', '', list));
            link.href = '#/conversations/' + encodeURIComponent(id);
          }
          for (const message of messages.filter(m => m.conversationId === current)) {
            const node = element('div', (message.incoming ? 'Incoming ' : 'Sent ') + message.messageId, view);
            node.className = 'message' + (message.messageId === target ? ' target' : '');
            node.dataset.messageId = message.messageId;
          }
        }
        const url = new URL('socket', location.href);
        url.protocol = 'wss:';
        const socket = new WebSocket(url);
        socket.onclose = () => status.textContent = 'Disconnected';
        socket.onmessage = event => {
          const frame = JSON.parse(event.data);
          if (frame.type === 'session') status.textContent = 'Signed in as ' + frame.scope;
          if (frame.type === 'signedOut') status.textContent = 'Signed out';
          if (frame.type === 'message') { messages.push(frame); render(); }
        };
        window.onhashchange = render;
        render();
        </script></body></html>
        """;
}

record Notice(string id, string channel, long createdAt);
record Message(string conversationId, string messageId, bool incoming, long createdAt);
