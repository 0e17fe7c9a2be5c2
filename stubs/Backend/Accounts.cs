// Stand-in for GaldaRen's account backend: accounts with passwords and bearer tokens, the
// profile with avatar and banner files, friends and direct messages, and the WebSocket /ws that
// pushes their events. All state lives in memory for the life of the process. The licence calls
// stand for a licence server and always refuse; Google sign-in stands for a sign-in service and
// refuses too.
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GaldaRen.Backend;

internal sealed class Accounts(CancellationToken stopping)
{
    /// <summary>
    /// The same snake_case naming as the HTTP responses, for the data file and pushed events; text
    /// goes out as UTF-8, not as \u escapes.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    private readonly object _gate = new();
    private readonly Dictionary<int, User> _users = [];
    private readonly Dictionary<string, int> _tokens = [];
    private readonly List<Friendship> _friendships = [];
    private readonly List<Dm> _dms = [];
    private readonly Dictionary<string, (byte[] Data, string Type)> _files = [];
    private readonly List<Socket> _sockets = [];
    private int _lastId;

    private const string NoLicenceServer = "Licences cannot be read or activated here: there is no licence server.";

    public static IResult Error(int status, string message) => Results.Json(new { error = message }, statusCode: status);

    public void Map(WebApplication app)
    {
        // ── Auth ──────────────────────────────────────────────────────────
        app.MapPost("/api/auth/register", async (HttpRequest req) =>
        {
            var form = await req.ReadFormAsync();
            string name = form["username"].ToString().Trim(), email = form["email"].ToString().Trim(), password = form["password"].ToString();
            if (name == "" || email == "" || password == "") return Error(400, "Username, email and password are required.");
            lock (_gate)
            {
                if (_users.Values.Any(u => u.Username.Equals(name, StringComparison.OrdinalIgnoreCase)))
                    return Error(409, "This username is taken.");
                if (_users.Values.Any(u => u.Email.Equals(email, StringComparison.OrdinalIgnoreCase)))
                    return Error(409, "This email is already registered.");
                var user = new User { Id = ++_lastId, Username = name, Email = email, ProfileId = RandomNumberGenerator.GetHexString(8, true) };
                user.Password = password;
                _users[user.Id] = user;
                return Results.Ok(NewSession(user));
            }
        });

        app.MapPost("/api/auth/login", (LoginBody body) =>
        {
            lock (_gate)
            {
                var user = _users.Values.FirstOrDefault(u => u.Email.Equals(body.Email, StringComparison.OrdinalIgnoreCase));
                return user != null && PasswordMatches(user, body.Password)
                    ? Results.Ok(NewSession(user))
                    : Error(401, "Wrong email or password.");
            }
        });

        app.MapPost("/api/auth/google", () => Error(503, "Google sign-in is not available in this build."));

        app.MapPut("/api/auth/password", (HttpContext ctx, PasswordBody body) => AsUser(ctx, me =>
        {
            if (!PasswordMatches(me, body.CurrentPassword)) return Error(403, "The current password is wrong.");
            if (string.IsNullOrEmpty(body.NewPassword)) return Error(400, "The new password is empty.");
            me.Password = body.NewPassword;
            return Results.Ok();
        }));

        // ── Profile ───────────────────────────────────────────────────────
        app.MapGet("/api/profile/me", (HttpContext ctx) => AsUser(ctx, me => Results.Ok(ProfileOf(me))));

        app.MapPut("/api/profile/me", (HttpContext ctx, ProfileBody body) => AsUser(ctx, me =>
        {
            // Fields left out of the body stay as they are.
            if (body.Bio != null) me.Bio = body.Bio;
            if (body.CustomStatus != null) me.CustomStatus = body.CustomStatus;
            if (body.Status != null) SetStatus(me, body.Status);
            return Results.Ok();
        }));

        app.MapPost("/api/profile/me/avatar", (HttpRequest req) => UploadAsync(req.HttpContext, "avatar"));
        app.MapPost("/api/profile/me/banner", (HttpRequest req) => UploadAsync(req.HttpContext, "banner"));

        app.MapGet("/files/{name}", (string name) =>
        {
            lock (_gate)
                return _files.TryGetValue(name, out var f) ? Results.File(f.Data, f.Type) : Error(404, "No such file.");
        });

        app.MapGet("/api/profile/search", (HttpContext ctx, string? q) => AsUser(ctx, me => Results.Ok(_users.Values
            .Where(u => u.Username.Contains(q ?? "", StringComparison.OrdinalIgnoreCase) || u.ProfileId == q)
            .Take(20)
            .Select(u => new SearchResult(u.Id, u.Username, u.ProfileId))
            .ToList())));

        // ── Friends ───────────────────────────────────────────────────────
        app.MapGet("/api/friends", (HttpContext ctx) => AsUser(ctx, me => Results.Ok(_friendships
            .Where(f => f.Accepted && f.Involves(me.Id))
            .Select(f => { var o = _users[f.Other(me.Id)]; return new Friend(o.Id, f.Id, o.Username, o.AvatarUrl ?? "", o.Status); })
            .ToList())));

        app.MapGet("/api/friends/pending", (HttpContext ctx) => AsUser(ctx, me => Results.Ok(_friendships
            .Where(f => !f.Accepted && f.AddresseeId == me.Id)
            .Select(f => new Request(f.Id, f.RequesterId, _users[f.RequesterId].Username, f.CreatedAt))
            .ToList())));

        app.MapPost("/api/friends/request/{userId:int}", (HttpContext ctx, int userId) => AsUser(ctx, me =>
        {
            if (userId == me.Id || !_users.ContainsKey(userId)) return Error(404, "No such user.");
            if (Between(me.Id, userId) is { } existing)
                return Error(409, existing.Accepted ? "You are already friends." : "A friend request is already pending.");
            var f = new Friendship { Id = ++_lastId, RequesterId = me.Id, AddresseeId = userId, CreatedAt = Now() };
            _friendships.Add(f);
            Push(userId, Event("friend_request", ("request_id", f.Id), ("user_id", me.Id), ("username", me.Username), ("created_at", f.CreatedAt)));
            return Results.Ok();
        }));

        app.MapPost("/api/friends/accept/{requestId:int}", (HttpContext ctx, int requestId) => AsUser(ctx, me =>
        {
            if (PendingTo(me.Id, requestId) is not { } f) return Error(404, "No such friend request.");
            f.Accepted = true;
            Push(f.RequesterId, Event("friend_accepted"));
            return Results.Ok();
        }));

        app.MapPost("/api/friends/reject/{requestId:int}", (HttpContext ctx, int requestId) => AsUser(ctx, me =>
        {
            if (PendingTo(me.Id, requestId) is not { } f) return Error(404, "No such friend request.");
            _friendships.Remove(f);
            return Results.Ok();
        }));

        // FriendsWindow passes the friend's user id.
        app.MapDelete("/api/friends/{userId:int}", (HttpContext ctx, int userId) => AsUser(ctx, me =>
        {
            if (Between(me.Id, userId) is not { Accepted: true } f) return Error(404, "Not a friend.");
            _friendships.Remove(f);
            return Results.Ok();
        }));

        // ── Direct messages ───────────────────────────────────────────────
        app.MapGet("/api/dms/conversations", (HttpContext ctx) => AsUser(ctx, me => Results.Ok(_dms
            .Where(d => d.SenderId == me.Id || d.ReceiverId == me.Id)
            .GroupBy(d => d.SenderId == me.Id ? d.ReceiverId : d.SenderId)
            .OrderByDescending(g => g.Max(d => d.Id))
            .Select(g =>
            {
                var o = _users[g.Key];
                return new Conversation(o.Id, o.Username, o.AvatarUrl ?? "", o.Status, g.Last().Content, g.Count(d => d.ReceiverId == me.Id && !d.Read));
            })
            .ToList())));

        // "before" is the id of the oldest message already shown; the newest 50 before it come back.
        app.MapGet("/api/dms/{userId:int}", (HttpContext ctx, int userId, int? before) => AsUser(ctx, me => Results.Ok(_dms
            .Where(d => d.Between(me.Id, userId) && (before == null || d.Id < before))
            .TakeLast(50)
            .Select(MessageOf)
            .ToList())));

        app.MapPost("/api/dms/{userId:int}", (HttpContext ctx, int userId, DmBody body) => AsUser(ctx, me =>
        {
            if (!_users.ContainsKey(userId)) return Error(404, "No such user.");
            if (string.IsNullOrWhiteSpace(body.Content)) return Error(400, "The message is empty.");
            var dm = new Dm { Id = ++_lastId, SenderId = me.Id, ReceiverId = userId, Content = body.Content, CreatedAt = Now() };
            _dms.Add(dm);
            var message = MessageOf(dm);
            Push(userId, Event("dm_received", ("message", message)));
            return Results.Ok(message);
        }));

        app.MapMethods("/api/dms/{userId:int}/read", ["PATCH"], (HttpContext ctx, int userId) => AsUser(ctx, me =>
        {
            foreach (var d in _dms.Where(d => d.SenderId == userId && d.ReceiverId == me.Id)) d.Read = true;
            return Results.Ok();
        }));

        // ── Licences (a licence server: it always refuses) ────────────────
        app.MapGet("/api/licenses/me", () => Error(403, NoLicenceServer));
        app.MapPost("/api/licenses/activate", () => Error(403, NoLicenceServer));

        // ── WebSocket: server to client only ──────────────────────────────
        // The first socket of a user turns a stored "offline" into "online"; closing the last one
        // sets "offline" again. Friends are told both times.
        app.Map("/ws", async (HttpContext ctx) =>
        {
            User? me;
            lock (_gate) me = _tokens.TryGetValue(ctx.Request.Query["token"].ToString(), out var id) ? _users[id] : null;
            if (me == null || !ctx.WebSockets.IsWebSocketRequest) { ctx.Response.StatusCode = 401; return; }
            // Listed before the handshake, so an event raised right after the client's connect
            // waits for the socket instead of being lost.
            var socket = new Socket(me.Id);
            lock (_gate)
            {
                if (me.Status == "offline" && _sockets.All(s => s.UserId != me.Id)) SetStatus(me, "online");
                _sockets.Add(socket);
            }
            try
            {
                using var ws = await ctx.WebSockets.AcceptWebSocketAsync();
                socket.Ws.SetResult(ws);
                var buffer = new byte[1024];
                while ((await ws.ReceiveAsync(buffer, stopping)).MessageType != WebSocketMessageType.Close) { }
                await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
            }
            catch (Exception) { } // the client went away or the service stops
            finally
            {
                lock (_gate)
                {
                    _sockets.Remove(socket);
                    if (_sockets.All(s => s.UserId != me.Id)) SetStatus(me, "offline");
                }
                socket.Ws.TrySetCanceled();
            }
        });
    }

    // ── Helpers (called under _gate) ──────────────────────────────────────

    private IResult AsUser(HttpContext ctx, Func<User, IResult> action)
    {
        var header = ctx.Request.Headers.Authorization.ToString();
        lock (_gate)
        {
            if (!header.StartsWith("Bearer ") || !_tokens.TryGetValue(header[7..], out var id))
                return Error(401, "Not signed in.");
            return action(_users[id]);
        }
    }

    private async Task<IResult> UploadAsync(HttpContext ctx, string field)
    {
        var file = (await ctx.Request.ReadFormAsync()).Files[field];
        if (file == null) return Error(400, $"No {field} file was sent.");
        using var data = new MemoryStream();
        await file.CopyToAsync(data);
        var name = Guid.NewGuid().ToString("N") + Path.GetExtension(file.FileName);
        var url = $"{ctx.Request.Scheme}://{ctx.Request.Host}/files/{name}";
        return AsUser(ctx, me =>
        {
            _files[name] = (data.ToArray(), file.ContentType);
            if (field == "banner") me.BannerUrl = url;
            else
            {
                me.AvatarUrl = url;
                // MainViewModel takes profile_updated as its own account's new avatar, so it goes
                // to the user's own sessions.
                Push(me.Id, Event("profile_updated", ("userId", me.Id), ("avatarUrl", url)));
            }
            return Results.Json(new Dictionary<string, string> { [field + "_url"] = url });
        });
    }

    private Session NewSession(User user)
    {
        var token = RandomNumberGenerator.GetHexString(64, true);
        _tokens[token] = user.Id;
        return new Session(token, ProfileOf(user));
    }

    private static Profile ProfileOf(User u) =>
        new(u.Id, u.Username, u.Email, u.AvatarUrl, u.BannerUrl, u.Bio, u.ProfileId, u.CustomStatus);

    private Message MessageOf(Dm d)
    {
        var sender = _users[d.SenderId];
        return new Message(d.Id, d.SenderId, d.ReceiverId, d.Content, d.CreatedAt, sender.Username, sender.AvatarUrl ?? "");
    }

    private static bool PasswordMatches(User user, string? password) => password == user.Password;

    private Friendship? Between(int a, int b) => _friendships.FirstOrDefault(f => f.Involves(a) && f.Involves(b));

    private Friendship? PendingTo(int userId, int requestId) =>
        _friendships.FirstOrDefault(f => f.Id == requestId && !f.Accepted && f.AddresseeId == userId);

    private void SetStatus(User me, string status)
    {
        me.Status = status;
        foreach (var id in FriendIds(me.Id)) Push(id, Event("status_updated", ("userId", me.Id), ("status", status)));
    }

    private IEnumerable<int> FriendIds(int userId) =>
        _friendships.Where(f => f.Accepted && f.Involves(userId)).Select(f => f.Other(userId)).ToList();

    private static string Now() => DateTime.UtcNow.ToString("o");

    /// <summary>An event envelope: "event" and the given keys exactly as written.</summary>
    private static Dictionary<string, object?> Event(string name, params (string Key, object? Value)[] fields)
    {
        var evt = new Dictionary<string, object?> { ["event"] = name };
        foreach (var (key, value) in fields) evt[key] = value;
        return evt;
    }

    private void Push(int userId, Dictionary<string, object?> evt)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(evt, Json);
        foreach (var s in _sockets.Where(s => s.UserId == userId)) _ = s.SendAsync(bytes);
    }

    private sealed class User
    {
        public int Id;
        public string Username = "", Email = "", ProfileId = "", Status = "offline", Password = "";
        public string? AvatarUrl, BannerUrl, Bio, CustomStatus;
    }

    private sealed class Friendship
    {
        public int Id, RequesterId, AddresseeId;
        public string CreatedAt = "";
        public bool Accepted;
        public bool Involves(int userId) => RequesterId == userId || AddresseeId == userId;
        public int Other(int userId) => RequesterId == userId ? AddresseeId : RequesterId;
    }

    private sealed class Dm
    {
        public int Id, SenderId, ReceiverId;
        public string Content = "", CreatedAt = "";
        public bool Read;
        public bool Between(int a, int b) => (SenderId == a && ReceiverId == b) || (SenderId == b && ReceiverId == a);
    }

    /// <summary>One /ws connection; sends wait for the handshake and go out one at a time.</summary>
    private sealed class Socket(int userId)
    {
        public readonly int UserId = userId;
        public readonly TaskCompletionSource<WebSocket> Ws = new(TaskCreationOptions.RunContinuationsAsynchronously);
        private readonly SemaphoreSlim _sending = new(1, 1);

        public async Task SendAsync(byte[] bytes)
        {
            try
            {
                var ws = await Ws.Task;
                await _sending.WaitAsync();
                try { await ws.SendAsync(bytes, WebSocketMessageType.Text, true, CancellationToken.None); }
                finally { _sending.Release(); }
            }
            catch (Exception) { } // the socket closed meanwhile; the event is dropped
        }
    }
}

internal sealed record LoginBody(string? Email, string? Password);
internal sealed record PasswordBody([property: JsonPropertyName("currentPassword")] string? CurrentPassword,
                                  [property: JsonPropertyName("newPassword")] string? NewPassword);
internal sealed record ProfileBody(string? Bio, [property: JsonPropertyName("customStatus")] string? CustomStatus, string? Status);
internal sealed record DmBody(string? Content);

internal sealed record Profile(int Id, string Username, string Email, string? AvatarUrl, string? BannerUrl,
                             string? Bio, string ProfileId, string? CustomStatus);
internal sealed record Session(string Token, Profile User);
internal sealed record SearchResult(int Id, string Username, string ProfileId);
internal sealed record Friend(int Id, int FriendshipId, string Username, string AvatarUrl, string Status);
internal sealed record Request(int RequestId, int UserId, string Username, string CreatedAt);
internal sealed record Conversation(int Id, string Username, string AvatarUrl, string Status, string? LastMessage, int UnreadCount);
internal sealed record Message(int Id, int SenderId, int ReceiverId, string Content, string CreatedAt,
                             string SenderUsername, string SenderAvatar);
