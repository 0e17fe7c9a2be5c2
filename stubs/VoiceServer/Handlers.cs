// Part of stubs/VoiceServer, the replacement voice server for local runs and tests (not a product server).
// The server's in-memory state (channels, users, messages, keys, bans, files, bot tokens, groups,
// channel content) and one handler for each packet the client sends, written from src/Network's callers.
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace GaldaRen.Stubs.Voice;

public sealed partial class VoiceServer
{
    private const byte ServerMutedFlag = 16;   // VoiceFlags.ServerMuted
    private const ushort VServerId = 1;

    private sealed class Channel
    {
        public ushort Id, ParentId, MaxUsers;
        public string Name = "", Description = "", Password = "", IconUrl = "", BannerUrl = "", TextColor = "";
        public string ContentJson = "";
        public byte SortOrder, Type;
        public bool Permanent = true, LogMode;
        public Role RequiredRole, WriteRole, ViewRole;
        public uint MessageCount;
    }

    private sealed class Settings
    {
        public string Name = "", Description = "", IconUrl = "", BannerUrl = "", Welcome = "", BadgeJson = "";
        public uint Accent = 0x3B82F6;
        public ushort NotifyChannelId, DefaultChannelId = 1;
    }

    private sealed record ChatEntry(uint Sender, ushort ChannelId, HashSet<uint> Likes);
    private sealed record KeyEntry(Role Role, string Description, string CreatedAt);
    private sealed class BotToken { public ulong Id; public string Name = "", Description = "", Token = ""; public uint Perms; public bool Active = true; public long CreatedAt; }
    private sealed class Group { public uint Id; public string Name = "", Color = ""; public uint Priority, Mask; }

    private static readonly string[] ChannelTypes = ["voice", "text", "news", "spacer"];

    private readonly Dictionary<uint, Session> _sessions = new();          // authenticated users
    private readonly List<Channel> _channels = new();
    private readonly Settings _settings = new();
    private readonly Dictionary<ulong, ChatEntry> _messages = new();
    private readonly Dictionary<string, KeyEntry> _keys = new();
    private readonly Dictionary<string, string> _redeemed = new();        // used key -> unique id that redeemed it
    private readonly Dictionary<string, Role> _roles = new();             // by unique id, kept across connects
    private readonly Dictionary<string, string> _registered = new();      // unique id -> nickname
    private readonly Dictionary<string, DateTime> _bans = new();          // unique id or address -> until
    private readonly Dictionary<string, byte[]> _files = new();
    private readonly List<BotToken> _bots = new();
    private readonly List<Group> _groups = new();
    private uint _nextClientId = 1, _nextGroupId = 1;
    private ulong _nextMessageId = 1, _nextBotId = 1;
    private bool _running = true;

    /// <summary>The privilege key made at start; it grants Admin to whoever redeems it first.</summary>
    public string AdminKey { get; }

    public VoiceServer(ServerConfig cfg)
    {
        _cfg = cfg;
        _settings.Name = cfg.Name;
        foreach (var c in cfg.Channels)
            _channels.Add(new Channel
            {
                Id = (ushort)(_channels.Count + 1), SortOrder = (byte)_channels.Count, Name = c.Name,
                Description = c.Description, Password = c.Password,
                Type = (byte)Math.Max(0, Array.IndexOf(ChannelTypes, c.Type.ToLowerInvariant())),
            });
        if (_channels.Count == 0) _channels.Add(new Channel { Id = 1, Name = "Lobby" });
        AdminKey = NewKey(Role.Admin, "Created at start");
    }

    private void Handle(Session s, Msg type, Body r)
    {
        if (type == Msg.Hello)
        {
            s.Send(new Packet(Msg.HelloAck).U8(1).U16(VServerId).Str(_settings.Name)
                .U32((uint)_sessions.Count).U32((uint)_cfg.MaxSlots));
            return;
        }
        if (type == Msg.AuthRequest && s.Id == 0) { Auth(s, r); return; }
        if (s.Id == 0) return;

        switch (type)
        {
            case Msg.Pong:                    Pong(s); break;
            case Msg.ChannelCreate:           CreateChannel(s, r); break;
            case Msg.ChannelUpdate:           UpdateChannel(s, r); break;
            case Msg.ChannelDelete:           DeleteChannel(s, r.U16()); break;
            case Msg.ChannelReorder:          Reorder(s, r); break;
            case Msg.ChannelJoin:             Join(s, r.U16(), r.Str()); break;
            case Msg.ChatMessage:             Chat(s, r.Str()); break;
            case Msg.MessageDelete:           DeleteMessage(s, r.U64()); break;
            case Msg.MessageReact:            React(s, r.U64()); break;
            case Msg.VoiceStateUpdate:        s.Flags = (byte)((r.U8() & ~ServerMutedFlag) | (s.ServerMuted ? ServerMutedFlag : 0)); Broadcast(UserPacket(Msg.UserUpdate, s)); break;
            case Msg.UserStatusUpdate:        s.Status = r.U8(); Broadcast(new Packet(Msg.UserStatusUpdate).U32(s.Id).U8(s.Status)); break;
            case Msg.UserActivityUpdate:      s.Activity = r.Str(); Broadcast(new Packet(Msg.UserActivityUpdate).U32(s.Id).Str(s.Activity)); break;
            case Msg.KickUser:                Kick(s, r.U32(), r.Str()); break;
            case Msg.BanUser:                 Ban(s, r.U32(), r.Str(), r.U32()); break;
            case Msg.MoveUser:                MoveUser(s, r.U32(), r.U16()); break;
            case Msg.SetServerMuted:          ServerMute(s, r.U32(), r.U8() != 0); break;
            case Msg.UsePrivilegeKey:         UseKey(s, r.Str()); break;
            case Msg.PrivilegeKeyCreate:      CreateKey(s, (Role)r.U8(), r.Str()); break;
            case Msg.PrivilegeKeyListRequest: if (Need(s, Role.Admin)) SendKeyList(s); break;
            case Msg.PrivilegeKeyRevoke:      if (Need(s, Role.Admin)) { _keys.Remove(r.Str()); SendKeyList(s); } break;
            case Msg.UserRegister:            Register(s, r.Str(), r.Str()); break;
            case Msg.DmSend:                  DirectMessage(s, r.U32(), r.Str()); break;
            case Msg.FileUpload:              Upload(s, r.Str(), r.Bytes((int)r.U32())); break;
            case Msg.FileRequest:             SendFile(s, r.Str()); break;
            case Msg.ServerSettingsUpdate:    if (Need(s, Role.Admin)) { ReadSettings(r); Broadcast(SettingsPacket()); } break;
            case Msg.BotTokenListRequest:     if (Need(s, Role.Admin)) SendBotList(s); break;
            case Msg.BotTokenCreate:          CreateBot(s, r.Str(), r.Str(), r.U32()); break;
            case Msg.BotTokenRevoke:          if (Need(s, Role.Admin)) { var id = r.U64(); _bots.Where(b => b.Id == id).ToList().ForEach(b => b.Active = false); } break;
            case Msg.PluginListRequest:       s.Send(new Packet(Msg.PluginListResponse).U16(0)); break;
            case Msg.VServerListRequest:      if (Need(s, Role.Admin)) SendVServerList(s); break;
            case Msg.VServerStop:             SetRunning(s, r.U16(), false); break;
            case Msg.VServerStart:            SetRunning(s, r.U16(), true); break;
            case Msg.ChannelContentGet:       if (FindOrError(s, r.U16()) is { } cg) s.Send(ContentPacket(cg)); break;
            case Msg.ChannelContentUpdate:    UpdateContent(s, r.U16(), r.Str()); break;
            case Msg.ChannelReactionToggle:   ToggleReaction(s, r.U16(), r.Str(), r.Str()); break;
            case Msg.GroupList:               SendGroups(s); break;
            case Msg.GroupCreate:             if (Need(s, Role.Admin)) { _groups.Add(new Group { Id = _nextGroupId++, Name = r.Str(), Priority = r.U32(), Color = r.Str() }); SendGroups(s); } break;
            case Msg.GroupUpdate:             UpdateGroup(s, r); break;
            case Msg.GroupDelete:             if (Need(s, Role.Admin)) { var gid = r.U32(); _groups.RemoveAll(g => g.Id == gid); SendGroups(s); } break;
            default:                          Log?.Invoke($"client {s.Id} sent {type}, which this server does not serve"); break;
        }
    }

    // ── Connect and leave ───────────────────────────────────────────────────────

    /// <summary>
    /// The server key is the server password or a privilege key, which is then redeemed; a key
    /// that this identity redeemed before lets it in again. Every refusal is an AuthResponse
    /// followed by the close.
    /// </summary>
    private void Auth(Session s, Body r)
    {
        s.Nick = r.Str();
        var key = r.Str();
        s.UniqueId = r.Str(); s.AvatarUrl = r.Str(); s.Bio = r.Str();

        var res = Err.Ok;
        if (!_running) res = Err.InternalError;
        else if (IsBanned(s.UniqueId) || IsBanned(s.Address.ToString())) res = Err.Banned;
        else if (_cfg.Password != "" && key != _cfg.Password && !_keys.ContainsKey(key)
                 && _redeemed.GetValueOrDefault(key) != s.UniqueId) res = Err.InvalidPassword;
        else if (_sessions.Count >= _cfg.MaxSlots) res = Err.ServerFull;
        if (res != Err.Ok)
        {
            s.Send(new Packet(Msg.AuthResponse).U16((ushort)res).U32(0).U8(0));
            s.Drop();
            Log?.Invoke($"refused {s.Nick} from {s.Address}: {res}");
            return;
        }

        s.Id = _nextClientId++;
        if (s.UniqueId != "" && _roles.TryGetValue(s.UniqueId, out var kept)) s.Role = kept;
        if (_keys.Remove(key, out var k)) Grant(s, k.Role, key);
        s.ChannelId = DefaultChannel().Id;
        _sessions[s.Id] = s;
        s.Send(new Packet(Msg.AuthResponse).U16((ushort)Err.Ok).U32(s.Id).U8((byte)s.Role));
        s.Send(SettingsPacket());
        s.Send(new Packet(Msg.IdentityStatus).Bool(_registered.ContainsKey(s.UniqueId)));
        s.Send(ChannelListPacket());
        var users = new Packet(Msg.UserList).U32((uint)_sessions.Count);
        foreach (var u in _sessions.Values) WriteUser(users, u);
        s.Send(users);
        Broadcast(UserPacket(Msg.UserConnected, s), except: s);
        Log?.Invoke($"{s.Nick} connected as client {s.Id} ({s.Role})");
    }

    /// <summary>A closed, kicked or banned user leaves; the others get UserDisconnected.</summary>
    private void Leave(Session s)
    {
        if (s.Id == 0 || !_sessions.Remove(s.Id)) return;
        Broadcast(new Packet(Msg.UserDisconnected).U32(s.Id));
        Log?.Invoke($"{s.Nick} (client {s.Id}) left");
    }

    private void Disconnect(Session s, Err code, string reason)
    {
        s.Send(new Packet(Msg.ErrorResponse).U16((ushort)code).Str(reason));
        Leave(s);
        s.Drop();
    }

    private bool IsBanned(string who) =>
        who != "" && _bans.TryGetValue(who, out var until) && until > DateTime.UtcNow;

    // ── Channels ────────────────────────────────────────────────────────────────

    private Channel? Find(ushort id) => _channels.FirstOrDefault(c => c.Id == id);

    private Channel? FindOrError(Session s, ushort id)
    {
        var c = Find(id);
        if (c == null) Error(s, Err.ChannelNotFound, $"Channel {id} does not exist");
        return c;
    }

    private Channel DefaultChannel() =>
        Find(_settings.DefaultChannelId) ?? _channels.FirstOrDefault(c => c.Type == 0) ?? _channels[0];

    private IEnumerable<Session> Members(ushort channelId) => _sessions.Values.Where(u => u.ChannelId == channelId);

    /// <summary>
    /// The ChannelCreate body, which ChannelUpdate repeats after the channel id. Sort order 0 keeps
    /// the channel's place and an empty password keeps its password.
    /// </summary>
    private static void ReadChannel(Channel c, Body r)
    {
        c.ParentId = r.U16(); c.Name = r.Str(); c.Description = r.Str();
        var password = r.Str(); if (password != "") c.Password = password;
        c.MaxUsers = r.U16();
        var sortOrder = r.U8(); if (sortOrder != 0) c.SortOrder = sortOrder;
        c.Permanent = r.U8() != 0; c.Type = r.U8();
        c.LogMode = r.U8() != 0; c.RequiredRole = (Role)r.U8(); c.WriteRole = (Role)r.U8(); c.ViewRole = (Role)r.U8();
        c.IconUrl = r.Str(); c.BannerUrl = r.Str(); c.TextColor = r.Str();
    }

    /// <summary>A new channel goes last among its siblings unless it names its sort order.</summary>
    private void CreateChannel(Session s, Body r)
    {
        if (!Need(s, Role.Admin)) return;
        var c = new Channel { Id = (ushort)(_channels.Max(x => x.Id) + 1) };
        ReadChannel(c, r);
        if (c.SortOrder == 0)
            c.SortOrder = (byte)_channels.Where(x => x.ParentId == c.ParentId).Select(x => x.SortOrder + 1).DefaultIfEmpty(0).Max();
        _channels.Add(c);
        SendChannelList();
    }

    private void UpdateChannel(Session s, Body r)
    {
        if (!Need(s, Role.Admin) || FindOrError(s, r.U16()) is not { } c) return;
        ReadChannel(c, r);
        SendChannelList();
    }

    /// <summary>Deletes the channel with its sub-channels; their users go to the default channel.</summary>
    private void DeleteChannel(Session s, ushort id)
    {
        if (!Need(s, Role.Admin) || FindOrError(s, id) is not { } c) return;
        var fallback = DefaultChannel();
        if (c == fallback) { Error(s, Err.PermissionDenied, "The default channel cannot be deleted"); return; }
        var gone = new HashSet<ushort> { id };
        for (int before = 0; before != gone.Count;)
        {
            before = gone.Count;
            foreach (var x in _channels) if (gone.Contains(x.ParentId)) gone.Add(x.Id);
        }
        _channels.RemoveAll(x => gone.Contains(x.Id));
        foreach (var u in _sessions.Values.Where(u => gone.Contains(u.ChannelId)).ToList()) MoveTo(u, fallback.Id);
        SendChannelList();
    }

    private void Reorder(Session s, Body r)
    {
        if (!Need(s, Role.Admin)) return;
        int n = r.U16();
        for (int i = 0; i < n; i++)
            if (Find(r.U16()) is { } c) c.SortOrder = (byte)i;
        SendChannelList();
    }

    private void Join(Session s, ushort id, string password)
    {
        if (FindOrError(s, id) is not { } c) return;
        if (c.Password != "" && password != c.Password) Error(s, Err.InvalidPassword, $"Wrong password for {c.Name}");
        else if (s.Role < c.RequiredRole) Error(s, Err.PermissionDenied, $"{c.Name} needs {c.RequiredRole}");
        else if (c.MaxUsers > 0 && Members(id).Count() >= c.MaxUsers) Error(s, Err.ChannelFull, $"{c.Name} is full");
        else MoveTo(s, id);
    }

    private void MoveTo(Session s, ushort channelId)
    {
        var old = s.ChannelId;
        s.ChannelId = channelId;
        Broadcast(new Packet(Msg.UserLeftChannel).U32(s.Id).U16(old));
        Broadcast(UserPacket(Msg.UserJoinedChannel, s));
    }

    private void SendChannelList() => Broadcast(ChannelListPacket());

    private Packet ChannelListPacket()
    {
        var p = new Packet(Msg.ChannelList).U16((ushort)_channels.Count);
        foreach (var c in _channels.OrderBy(c => c.SortOrder).ThenBy(c => c.Id))
            p.Block(new Packet(0).U16(c.Id).U16(c.ParentId).Str(c.Name).Str(c.Description).Bool(c.Password != "")
                .U16(c.MaxUsers).U32((uint)Members(c.Id).Count()).U8(c.SortOrder).Bool(c.Permanent)
                .U8((byte)c.RequiredRole).U8(c.Type).Bool(c.LogMode)
                .Str(c.IconUrl).Str(c.BannerUrl).Str(c.TextColor).U32(c.MessageCount)
                .U8((byte)c.WriteRole).U8((byte)c.ViewRole));
        return p;
    }

    // ── Chat ────────────────────────────────────────────────────────────────────

    private void Chat(Session s, string text)
    {
        var c = Find(s.ChannelId)!;
        if (s.Role < c.WriteRole) { Error(s, Err.PermissionDenied, $"{c.Name} needs {c.WriteRole} to write"); return; }
        var id = _nextMessageId++;
        _messages[id] = new ChatEntry(s.Id, c.Id, new HashSet<uint>());
        c.MessageCount++;
        var msg = new Packet(Msg.ChatMessage).U32(s.Id).U16(c.Id).Str(s.Nick).Str(text).U64(id).ToBytes();
        foreach (var m in Members(c.Id)) m.Send(msg);
        Broadcast(new Packet(Msg.ChannelStatsUpdate).U16(c.Id).U32(c.MessageCount));
    }

    private void DeleteMessage(Session s, ulong id)
    {
        if (!_messages.TryGetValue(id, out var m)) return;
        if (m.Sender != s.Id && !Need(s, Role.Mod)) return;
        _messages.Remove(id);
        Broadcast(new Packet(Msg.MessageDelete).U64(id));
    }

    private void React(Session s, ulong id)
    {
        if (!_messages.TryGetValue(id, out var m)) return;
        int delta = m.Likes.Add(s.Id) ? 1 : m.Likes.Remove(s.Id) ? -1 : 0;
        Broadcast(new Packet(Msg.MessageReactUpdate).U64(id).U32(s.Id).U32((uint)delta));
    }

    private void DirectMessage(Session s, uint to, string text)
    {
        if (_sessions.TryGetValue(to, out var t)) t.Send(new Packet(Msg.DmRecv).U32(s.Id).Str(s.Nick).Str(text));
        else Error(s, Err.UserNotFound, $"Client {to} is not connected");
    }

    // ── Moderation ──────────────────────────────────────────────────────────────

    /// <summary>Mod and above act on themselves and on users of a lower role only.</summary>
    private Session? Target(Session s, uint id)
    {
        if (!Need(s, Role.Mod)) return null;
        if (!_sessions.TryGetValue(id, out var t)) { Error(s, Err.UserNotFound, $"Client {id} is not connected"); return null; }
        if (t != s && t.Role >= s.Role) { Error(s, Err.PermissionDenied, $"{t.Nick} is not below your role"); return null; }
        return t;
    }

    private void Kick(Session s, uint id, string reason)
    {
        if (Target(s, id) is { } t) Disconnect(t, Err.PermissionDenied, "Kicked: " + reason);
    }

    /// <summary>Remembers the unique id (the address when there is none); 0 seconds is for good.</summary>
    private void Ban(Session s, uint id, string reason, uint seconds)
    {
        if (Target(s, id) is not { } t) return;
        _bans[t.UniqueId != "" ? t.UniqueId : t.Address.ToString()] =
            seconds == 0 ? DateTime.MaxValue : DateTime.UtcNow.AddSeconds(seconds);
        Disconnect(t, Err.Banned, "Banned: " + reason);
    }

    private void MoveUser(Session s, uint id, ushort channelId)
    {
        if (Target(s, id) is { } t && FindOrError(s, channelId) != null) MoveTo(t, channelId);
    }

    private void ServerMute(Session s, uint id, bool muted)
    {
        if (Target(s, id) is not { } t) return;
        t.ServerMuted = muted;
        t.Flags = (byte)((t.Flags & ~ServerMutedFlag) | (muted ? ServerMutedFlag : 0));
        Broadcast(UserPacket(Msg.UserUpdate, t));
    }

    // ── Privilege keys, roles, identity ─────────────────────────────────────────

    private string NewKey(Role role, string description)
    {
        var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(12));
        _keys[token] = new KeyEntry(role, description, DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm"));
        return token;
    }

    /// <summary>
    /// The role is kept for the unique id, so it holds on the next connect too, and the used key is
    /// remembered for that identity.
    /// </summary>
    private void Grant(Session s, Role role, string key)
    {
        s.Role = role;
        if (s.UniqueId != "") _roles[s.UniqueId] = role;
        _redeemed[key] = s.UniqueId;
    }

    /// <summary>A key works once.</summary>
    private void UseKey(Session s, string token)
    {
        if (!_keys.Remove(token, out var k))
        {
            s.Send(new Packet(Msg.PrivilegeKeyResult).Bool(false).Str("Unknown or used key").Bool(false));
            return;
        }
        Grant(s, k.Role, token);
        Broadcast(UserPacket(Msg.UserUpdate, s));
        s.Send(new Packet(Msg.PrivilegeKeyResult).Bool(true).Str($"You are now {k.Role}.").Bool(false));
    }

    /// <summary>Admin and above make keys up to their own role; the reply carries the token and flag 1.</summary>
    private void CreateKey(Session s, Role role, string description)
    {
        if (s.Role < Role.Admin || role > s.Role)
            s.Send(new Packet(Msg.PrivilegeKeyResult).Bool(false).Str("Permission denied").Bool(true));
        else
            s.Send(new Packet(Msg.PrivilegeKeyResult).Bool(true).Str(NewKey(role, description)).Bool(true));
    }

    private void SendKeyList(Session s)
    {
        var p = new Packet(Msg.PrivilegeKeyListResponse).U16((ushort)_keys.Count);
        foreach (var (token, k) in _keys) p.Str(token).U8((byte)k.Role).Str(k.Description).Str(k.CreatedAt);
        s.Send(p);
    }

    private void Register(Session s, string uniqueId, string nickname)
    {
        if (_registered.ContainsKey(uniqueId))
        {
            s.Send(new Packet(Msg.UserRegisterAck).U16((ushort)Err.AlreadyRegistered).Str("This identity is already registered."));
            return;
        }
        _registered[uniqueId] = nickname;
        s.Send(new Packet(Msg.IdentityStatus).Bool(true));
        s.Send(new Packet(Msg.UserRegisterAck).U16((ushort)Err.Ok).Str($"Identity registered as {nickname}."));
    }

    // ── Files ───────────────────────────────────────────────────────────────────

    private void Upload(Session s, string ext, byte[] data)
    {
        var name = Guid.NewGuid().ToString("N") + (ext.TrimStart('.') is { Length: > 0 } e ? "." + e : "");
        _files[name] = data;
        s.Send(new Packet(Msg.FileUploadAck).Bool(true).Str(name));
    }

    private void SendFile(Session s, string name)
    {
        var p = new Packet(Msg.FileData).Str(name);
        s.Send(_files.TryGetValue(name, out var data) ? p.Bool(true).U32((uint)data.Length).Raw(data) : p.Bool(false));
    }

    // ── Server settings, bot tokens, virtual server ─────────────────────────────

    private Packet SettingsPacket() =>
        new Packet(Msg.ServerSettings).Str(_settings.Name).Str(_settings.Description).Str(_settings.IconUrl)
            .Str(_settings.BannerUrl).U32(_settings.Accent).U16(_settings.NotifyChannelId).Str(_settings.Welcome)
            .U16(_settings.DefaultChannelId).Str(_settings.BadgeJson);

    private void ReadSettings(Body r)
    {
        _settings.Name = r.Str(); _settings.Description = r.Str(); _settings.IconUrl = r.Str();
        _settings.BannerUrl = r.Str(); _settings.Accent = r.U32(); _settings.NotifyChannelId = r.U16();
        _settings.Welcome = r.Str();
        if (!r.AtEnd) _settings.DefaultChannelId = r.U16();
        if (!r.AtEnd) _settings.BadgeJson = r.Str();
    }

    private void SendBotList(Session s)
    {
        var p = new Packet(Msg.BotTokenListResponse).U16((ushort)_bots.Count);
        foreach (var b in _bots)
            p.U64(b.Id).Str(b.Name).Str(b.Description).U32(b.Perms).Bool(b.Active).U64((ulong)b.CreatedAt);
        s.Send(p);
    }

    private void CreateBot(Session s, string name, string description, uint perms)
    {
        if (!Need(s, Role.Admin)) { s.Send(new Packet(Msg.BotTokenCreateAck).Bool(false)); return; }
        var b = new BotToken
        {
            Id = _nextBotId++, Name = name, Description = description, Perms = perms,
            Token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant(),
            CreatedAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
        };
        _bots.Add(b);
        s.Send(new Packet(Msg.BotTokenCreateAck).Bool(true).U64(b.Id).Str(b.Name).Str(b.Token).Str(b.Description).U32(b.Perms));
    }

    private void SendVServerList(Session s) =>
        s.Send(new Packet(Msg.VServerListResponse).U16(1).U16(VServerId).Str(_settings.Name).U16((ushort)Port)
            .U16((ushort)_cfg.MaxSlots).U16((ushort)_sessions.Count).Bool(_running));

    /// <summary>
    /// This server is the only virtual server. Stopping it disconnects its other users and refuses
    /// new ones until it is started again; the admin who stopped it stays to start it.
    /// </summary>
    private void SetRunning(Session s, ushort id, bool running)
    {
        if (!Need(s, Role.Admin)) return;
        if (id != VServerId) { Error(s, Err.InternalError, $"No virtual server {id}"); return; }
        _running = running;
        if (!running)
            foreach (var u in _sessions.Values.Where(u => u != s).ToList())
                Disconnect(u, Err.InternalError, "The virtual server was stopped.");
        SendVServerList(s);
    }

    // ── Channel content (news dashboard) ────────────────────────────────────────

    private static Packet ContentPacket(Channel c) => new Packet(Msg.ChannelContentData).U16(c.Id).Str(c.ContentJson);

    /// <summary>Each post keeps the reactions stored for it; a new post starts with none.</summary>
    private void UpdateContent(Session s, ushort id, string json)
    {
        if (!Need(s, Role.Admin) || FindOrError(s, id) is not { } c) return;
        var stored = Posts(Parse(c.ContentJson)).ToList();
        var root = Parse(json);
        foreach (var post in Posts(root))
            post["reactions"] = stored.FirstOrDefault(p => (string?)p["id"] == (string?)post["id"])?["reactions"]?.DeepClone()
                                ?? new JsonObject();
        c.ContentJson = root?.ToJsonString() ?? json;
        Broadcast(ContentPacket(c));
    }

    private static JsonNode? Parse(string json) => json == "" ? null : JsonNode.Parse(json);

    private static IEnumerable<JsonNode> Posts(JsonNode? root) => (root?["posts"] as JsonArray)?.OfType<JsonNode>() ?? [];

    /// <summary>Toggles the user's id under the emoji of the stored post and sends the new list to all.</summary>
    private void ToggleReaction(Session s, ushort id, string postId, string emoji)
    {
        if (FindOrError(s, id) is not { } c) return;
        var root = Parse(c.ContentJson);
        var post = Posts(root).FirstOrDefault(p => (string?)p["id"] == postId);
        if (post == null) { Error(s, Err.InternalError, "No such post"); return; }
        var reactions = post["reactions"] as JsonObject ?? (JsonObject)(post["reactions"] = new JsonObject());
        var users = (reactions[emoji] as JsonArray)?.Select(n => (int)n!).ToList() ?? new List<int>();
        if (!users.Remove((int)s.Id)) users.Add((int)s.Id);
        if (users.Count == 0) reactions.Remove(emoji);
        else reactions[emoji] = new JsonArray(users.Select(u => (JsonNode)u).ToArray());
        c.ContentJson = root!.ToJsonString();
        var p = new Packet(Msg.ChannelReactionBcast).U16(id).Str(postId).Str(emoji).U32((uint)users.Count).U16((ushort)users.Count);
        foreach (var u in users) p.U32((uint)u);
        Broadcast(p);
    }

    // ── Groups ──────────────────────────────────────────────────────────────────

    private void SendGroups(Session s)
    {
        var p = new Packet(Msg.GroupList).U16((ushort)_groups.Count);
        foreach (var g in _groups) p.U32(g.Id).Str(g.Name).U32(g.Priority).Str(g.Color);
        s.Send(p);
    }

    private void UpdateGroup(Session s, Body r)
    {
        if (!Need(s, Role.Admin)) return;
        var id = r.U32();
        if (_groups.FirstOrDefault(g => g.Id == id) is { } g)
        {
            g.Name = r.Str(); g.Priority = r.U32(); g.Color = r.Str(); g.Mask = r.U32();
        }
        SendGroups(s);
    }

    // ── Sending ─────────────────────────────────────────────────────────────────

    /// <summary>Sends PermissionDenied and answers false when the user's role is below min.</summary>
    private static bool Need(Session s, Role min)
    {
        if (s.Role >= min) return true;
        Error(s, Err.PermissionDenied, $"This needs {min} or above");
        return false;
    }

    private static void Error(Session s, Err code, string message) =>
        s.Send(new Packet(Msg.ErrorResponse).U16((ushort)code).Str(message));

    private void Broadcast(Packet p, Session? except = null)
    {
        var bytes = p.ToBytes();
        foreach (var u in _sessions.Values)
            if (u != except) u.Send(bytes);
    }

    /// <summary>Every user record carries all trailing fields, so records in a list stay aligned.</summary>
    private static void WriteUser(Packet p, Session u) =>
        p.U32(u.Id).U16(VServerId).U16(u.ChannelId).Str(u.Nick).U8((byte)u.Role).U8(u.Flags).U32(u.Ping)
            .Str(u.AvatarUrl).Str(u.Bio).U8(u.Status).Str(u.Activity).Bool(false).Str("");

    private static Packet UserPacket(Msg type, Session u)
    {
        var p = new Packet(type);
        WriteUser(p, u);
        return p;
    }
}
