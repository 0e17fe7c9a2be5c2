/*
 * Holds one user's presence as sent by the server and decodes it from a packet body. The voice
 * state is a bit set, and its individual bits are exposed as the IsMuted, IsDeafened, IsTalking
 * and IsServerMuted properties.
 */
using GaldaRen.WPF.Network;

namespace GaldaRen.WPF.Models;

public class UserInfo
{
    public uint   ClientId   { get; set; }
    public ushort VServerId  { get; set; }
    public ushort ChannelId  { get; set; }
    public string Nickname   { get; set; } = "";
    public string AvatarUrl        { get; set; } = "";
    public UserRole Role           { get; set; } = UserRole.Guest;
    public VoiceFlags Flags        { get; set; }
    public uint   Ping        { get; set; }   // ms
    public string Bio              { get; set; } = "";
    public UserStatus Status       { get; set; } = UserStatus.Online;
    public string Activity    { get; set; } = "";
    public bool IsBot              { get; set; }
    public string BotDescription   { get; set; } = "";

    public bool IsMuted    => (Flags & VoiceFlags.Muted)    != 0;
    public bool IsDeafened => (Flags & VoiceFlags.Deafened) != 0;
    public bool IsTalking  => (Flags & VoiceFlags.Talking)  != 0;
    public bool IsServerMuted => (Flags & VoiceFlags.ServerMuted) != 0;

    /// <summary>Deserialize from UserJoined/UserUpdated/ChannelUsers payload.</summary>
    public static UserInfo Deserialise(PacketReader r)
    {
        // The first seven fields are read in this initializer's order, which must match the wire
        // order.
        var info = new UserInfo
        {
            ClientId  = r.ReadU32(),
            VServerId = r.ReadU16(),
            ChannelId = r.ReadU16(),
            Nickname  = r.ReadStr(),
            Role      = (UserRole)r.ReadU8(),
            Flags     = (VoiceFlags)r.ReadU8(),
            Ping      = r.ReadU32(),
        };
        // Each later field is read only if bytes remain, so a shorter payload leaves the rest at
        // their defaults, such as Status Online and IsBot false. The fields stay strictly ordered,
        // so a payload cannot skip one field and still send a later one.
        if (!r.AtEnd) info.AvatarUrl = r.ReadStr();
        if (!r.AtEnd) info.Bio       = r.ReadStr();
        if (!r.AtEnd) info.Status    = (UserStatus)r.ReadU8();
        if (!r.AtEnd) info.Activity  = r.ReadStr();
        if (!r.AtEnd) info.IsBot     = r.ReadU8() != 0;
        if (!r.AtEnd) info.BotDescription = r.ReadStr();
        return info;
    }
}
