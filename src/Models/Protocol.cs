/*
 * Defines the shared vocabulary of the network protocol: codes naming each message kind and each
 * error, enums for channels, users and voice state, and constants for packet framing and ports.
 * Each enum sets its underlying type (byte, ushort or int), which fixes the range of raw numbers
 * it can be cast from. The types hold only values and no logic.
 */
namespace GaldaRen.WPF.Models
{
    using System;

    /// <summary>
    /// Byte-backed, so any value from 0 to 255 can be cast in, but only 0 to 3 have names.
    /// </summary>
    public enum ChannelType : byte
    {
        Voice = 0,
        Text = 1,
        News = 2,
        Spacer = 3
    }

    /// <summary>
    /// Numbering skips 12 to 19. The values 20 to 23 cover account registration and login, and
    /// InternalError sits apart at 255. Ok is zero, so a default ErrorCode reads as success.
    /// </summary>
    public enum ErrorCode : ushort
    {
        Ok = 0,
        InvalidPassword = 1,
        ServerFull = 2,
        Banned = 3,
        PermissionDenied = 4,
        ChannelNotFound = 5,
        ChannelFull = 6,
        UserNotFound = 7,
        InvalidNickname = 8,
        DuplicateNickname = 9,
        ProtocolMismatch = 10,
        LicenseExceeded = 11,
        UsernameTaken = 20,
        UsernameNotFound = 21,
        WrongPassword = 22,
        AlreadyRegistered = 23,
        InternalError = 255
    }

    /// <summary>
    /// Each member is a separate bit, so states combine in one byte: Muted | Talking is 1 + 8 = 9.
    /// Test membership with a mask or HasFlag rather than equality. Bits 5 to 7 carry no name.
    /// </summary>
    [Flags]
    public enum VoiceFlags : byte
    {
        None = 0,
        Muted = 1 << 0,
        Deafened = 1 << 1,
        PushToTalk = 1 << 2,
        Talking = 1 << 3,
        ServerMuted = 1 << 4
    }

    /// <summary>
    /// Values rise from Guest at 0 to Owner at 4.
    /// </summary>
    public enum UserRole : byte
    {
        Guest = 0,
        Member = 1,
        Mod = 2,
        Admin = 3,
        Owner = 4
    }

    public enum UserStatus : byte
    {
        Online = 0,
        Away = 1,
        Busy = 2,
        Offline = 3
    }

    public static class Protocol
    {
        public const uint Magic = 0x4E565343; // "NVSC"
        public const byte Version = 1;
        public const ushort TcpPort = 9987;
        public const ushort UdpPort = 9988;
        public const int HeaderSize = 12;
        /// <summary>
        /// 4194304 is 4 × 1024 × 1024.
        /// </summary>
        public const uint MaxPacket = 4194304; // 4 MB
    }

    /// <summary>
    /// Unlike the other enums here, this one is int-backed.
    /// </summary>
    public enum DashboardContentMode : int
    {
        Posts      = 0,
        Users      = 1,
        HeaderOnly = 2,
        Chat       = 3
    }

    /// <summary>
    /// Codes are grouped mostly by their second hex digit, but declaration order does not follow
    /// numeric order. Auth uses 0x0003 inside the handshake block, ChannelReorder at 0x0027 extends
    /// the channel block, and the privilege key codes 0x0072 to 0x0075 continue the 0x007x block.
    /// C# accepts duplicate enum values without error, so a new code must be checked against every
    /// block.
    /// </summary>
    public enum MessageType : ushort
    {
        // ── 0x00xx Handshake & Connection ──
        Hello = 0x0001,
        HelloAck = 0x0002,

        // ── Auth ──
        AuthRequest = 0x0003,
        AuthResponse = 0x0004,

        // ── 0x002x Channels ──
        ChannelList = 0x0020,
        ChannelCreate = 0x0021,
        ChannelDelete = 0x0022,
        ChannelUpdate = 0x0023,
        ChannelJoin = 0x0024,
        ChannelJoinAck = 0x0025,
        ChannelLeave = 0x0026,

        // ── 0x003x Users ──
        UserList = 0x0030,
        UserJoinedChannel = 0x0031,
        UserLeftChannel = 0x0032,
        UserConnected = 0x0033,
        UserDisconnected = 0x0034,
        UserRenamed = 0x0035,
        UserUpdate = 0x0036,

        // ── 0x004x Voice ──
        VoiceStateUpdate = 0x0040,
        TalkingStart = 0x0041,
        TalkingStop = 0x0042,
        /// <summary>
        /// 0x0043 has no name; the voice block jumps from TalkingStop to 0x0044.
        /// </summary>
        UserStatusUpdate = 0x0044,
        UserActivityUpdate = 0x0045,

        // ── 0x005x Chat ──
        ChatMessage = 0x0050,
        MessageDelete = 0x0051,

        // ── 0x006x Moderation ──
        KickUser = 0x0060,
        BanUser = 0x0061,
        UnbanUser = 0x0062,
        MoveUser = 0x0063,
        SetUserRole = 0x0064,
        AssignGroup = 0x0065,
        RemoveGroup = 0x0066,
        SetServerMuted = 0x0067,

        // ── 0x007x Privilege Keys ──
        UsePrivilegeKey = 0x0070,
        PrivilegeKeyResult = 0x0071,

        // ── 0x008x File Transfer ──
        FileUpload = 0x0080,
        FileUploadAck = 0x0081,
        FileRequest = 0x0082,
        FileData = 0x0083,

        // ── 0x00Ex Permissions & Groups ──
        PermissionUpdate = 0x00E0,
        GroupList = 0x00E1,
        GroupUpdate = 0x00E2,
        GroupCreate = 0x00E3,
        GroupDelete = 0x00E4,

        // ── Privilege Key Management ──
        PrivilegeKeyCreate = 0x0072,
        PrivilegeKeyRevoke = 0x0073,
        PrivilegeKeyListRequest = 0x0074,
        PrivilegeKeyListResponse = 0x0075,

        // ── 0x00Dx Reactions ──
        MessageReact = 0x00D0,
        MessageReactUpdate = 0x00D1,

        // ── 0x009x Bans ──
        BanList = 0x0090,

        // ── 0x00Ax Server Administration ──
        ServerSettings = 0x00A0,
        ServerSettingsUpdate = 0x00A1,
        BotTokenListRequest = 0x00A5,
        BotTokenListResponse = 0x00A6,
        BotTokenCreate = 0x00A7,
        BotTokenCreateAck = 0x00A8,
        BotTokenRevoke = 0x00A9,
        PluginListRequest = 0x00AA,
        PluginListResponse = 0x00AB,
        VServerListRequest = 0x00AC,
        VServerListResponse = 0x00AD,
        VServerStop = 0x00AE,
        VServerStart = 0x00AF,

        // ── Channel Ordering ──
        ChannelReorder = 0x0027,

        // ── 0x00Bx Direct Messages & Channel Content ──
        DmSend = 0x00B0,
        DmRecv = 0x00B1,
        ChannelContentGet = 0x00B2,
        ChannelContentData = 0x00B3,
        ChannelContentUpdate = 0x00B4,
        ChannelReactionToggle = 0x00B5,
        ChannelReactionBcast = 0x00B6,
        ChannelStatsUpdate = 0x00B7,

        // ── 0x00Cx User Registration ──
        UserRegister = 0x00C0,
        UserRegisterAck = 0x00C1,
        UserLogin = 0x00C2,
        UserLoginAck = 0x00C3,
        IdentityStatus = 0x00C4,

        // ── 0x00Fx Heartbeat ──
        Ping = 0x00F0,
        Pong = 0x00F1,

        // ── 0x00FF Error ──
        ErrorResponse = 0xFF
    }
}
