// Part of stubs/VoiceServer, the replacement voice server for local runs and tests (not a product server).
// The wire pieces of shared/voice-protocol.md as the client's src/Network and src/Models read and write them:
// message codes, roles, error codes, a packet writer and a body reader.
using System.Buffers.Binary;
using System.Text;

namespace GaldaRen.Stubs.Voice;

/// <summary>The client's MessageType codes that this server reads or sends.</summary>
public enum Msg : ushort
{
    Hello = 0x0001, HelloAck = 0x0002, AuthRequest = 0x0003, AuthResponse = 0x0004,
    ChannelList = 0x0020, ChannelCreate = 0x0021, ChannelDelete = 0x0022, ChannelUpdate = 0x0023,
    ChannelJoin = 0x0024, ChannelReorder = 0x0027,
    UserList = 0x0030, UserJoinedChannel = 0x0031, UserLeftChannel = 0x0032, UserConnected = 0x0033,
    UserDisconnected = 0x0034, UserUpdate = 0x0036,
    VoiceStateUpdate = 0x0040, UserStatusUpdate = 0x0044, UserActivityUpdate = 0x0045,
    ChatMessage = 0x0050, MessageDelete = 0x0051,
    KickUser = 0x0060, BanUser = 0x0061, MoveUser = 0x0063, SetServerMuted = 0x0067,
    UsePrivilegeKey = 0x0070, PrivilegeKeyResult = 0x0071, PrivilegeKeyCreate = 0x0072,
    PrivilegeKeyRevoke = 0x0073, PrivilegeKeyListRequest = 0x0074, PrivilegeKeyListResponse = 0x0075,
    FileUpload = 0x0080, FileUploadAck = 0x0081, FileRequest = 0x0082, FileData = 0x0083,
    ServerSettings = 0x00A0, ServerSettingsUpdate = 0x00A1,
    BotTokenListRequest = 0x00A5, BotTokenListResponse = 0x00A6, BotTokenCreate = 0x00A7,
    BotTokenCreateAck = 0x00A8, BotTokenRevoke = 0x00A9, PluginListRequest = 0x00AA,
    PluginListResponse = 0x00AB, VServerListRequest = 0x00AC, VServerListResponse = 0x00AD,
    VServerStop = 0x00AE, VServerStart = 0x00AF,
    DmSend = 0x00B0, DmRecv = 0x00B1, ChannelContentGet = 0x00B2, ChannelContentData = 0x00B3,
    ChannelContentUpdate = 0x00B4, ChannelReactionToggle = 0x00B5, ChannelReactionBcast = 0x00B6,
    ChannelStatsUpdate = 0x00B7,
    UserRegister = 0x00C0, UserRegisterAck = 0x00C1, IdentityStatus = 0x00C4,
    MessageReact = 0x00D0, MessageReactUpdate = 0x00D1,
    GroupList = 0x00E1, GroupUpdate = 0x00E2, GroupCreate = 0x00E3, GroupDelete = 0x00E4,
    Ping = 0x00F0, Pong = 0x00F1, ErrorResponse = 0x00FF,
}

/// <summary>The client's UserRole order: a higher value outranks a lower one.</summary>
public enum Role : byte { Guest, Member, Mod, Admin, Owner }

/// <summary>The client's ErrorCode values that this server sends.</summary>
public enum Err : ushort
{
    Ok = 0, InvalidPassword = 1, ServerFull = 2, Banned = 3, PermissionDenied = 4, ChannelNotFound = 5,
    ChannelFull = 6, UserNotFound = 7, AlreadyRegistered = 23, InternalError = 255,
}

/// <summary>
/// One outgoing packet: a little-endian body, framed by ToBytes with the 12-byte header
/// (magic 0x4E565343, version 1, u16 type, u32 body length, flags 0).
/// </summary>
public sealed class Packet(Msg type)
{
    public const uint Magic = 0x4E565343;
    private readonly MemoryStream _body = new();

    public Packet U8(byte v) { _body.WriteByte(v); return this; }
    public Packet U16(ushort v) => U8((byte)v).U8((byte)(v >> 8));
    public Packet U32(uint v) => U16((ushort)v).U16((ushort)(v >> 16));
    public Packet U64(ulong v) => U32((uint)v).U32((uint)(v >> 32));
    public Packet Bool(bool v) => U8((byte)(v ? 1 : 0));
    public Packet Str(string s) { var b = Encoding.UTF8.GetBytes(s); U16((ushort)b.Length); return Raw(b); }
    public Packet Raw(byte[] b) { _body.Write(b); return this; }
    /// <summary>A record prefixed with its u16 length, as ChannelInfo.Deserialise reads it.</summary>
    public Packet Block(Packet inner) { var b = inner.Body; U16((ushort)b.Length); return Raw(b); }
    public byte[] Body => _body.ToArray();

    public byte[] ToBytes()
    {
        var body = _body.ToArray();
        var p = new byte[12 + body.Length];
        BinaryPrimitives.WriteUInt32LittleEndian(p, Magic);
        p[4] = 1;
        BinaryPrimitives.WriteUInt16LittleEndian(p.AsSpan(5), (ushort)type);
        BinaryPrimitives.WriteUInt32LittleEndian(p.AsSpan(7), (uint)body.Length);
        body.CopyTo(p, 12);
        return p;
    }
}

/// <summary>Reads a received body in order; a read past the end throws, and the packet is dropped.</summary>
public sealed class Body(byte[] data)
{
    private int _pos;

    public bool AtEnd => _pos >= data.Length;
    public byte[] Bytes(int n)
    {
        if (n < 0 || _pos + n > data.Length) throw new EndOfStreamException();
        var b = data[_pos..(_pos + n)];
        _pos += n;
        return b;
    }
    public byte U8() => Bytes(1)[0];
    public ushort U16() => BinaryPrimitives.ReadUInt16LittleEndian(Bytes(2));
    public uint U32() => BinaryPrimitives.ReadUInt32LittleEndian(Bytes(4));
    public ulong U64() => BinaryPrimitives.ReadUInt64LittleEndian(Bytes(8));
    public string Str() => Encoding.UTF8.GetString(Bytes(U16()));
}
