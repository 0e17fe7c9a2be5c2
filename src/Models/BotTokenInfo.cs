/*
 * Admin-panel model for a bot token, built from one of two PacketReader layouts: a list entry with
 * active state and creation time but no token, or a create acknowledgement that carries the raw
 * token instead.
 */
using GaldaRen.WPF.Network;

namespace GaldaRen.WPF.Models;

/// <summary>UI model for a bot API token shown in the admin panel.</summary>
public sealed class BotTokenInfo
{
    public ulong  Id           { get; set; }
    public string BotName      { get; set; } = "";
    public string Description  { get; set; } = "";
    public uint   Permissions  { get; set; }
    public string Token        { get; set; } = "";   // only present on last create ack
    public bool   Active       { get; set; } = true;
    /// <summary>
    /// From a list entry this is the server's u64 cast to long; from a create ack it is the local
    /// clock in Unix seconds.
    /// </summary>
    public long   CreatedAt    { get; set; }

    public string PermissionsDisplay
    {
        get
        {
            // The admin bit hides every other flag: 0x0041 shows "admin", while 0x0003 shows
            // "read_messages, send_messages"; bits above 0x0040 are not named, so they alone give
            // "none".
            if ((Permissions & 0x0040) != 0) return "admin";
            var parts = new System.Collections.Generic.List<string>();
            if ((Permissions & 0x0001) != 0) parts.Add("read_messages");
            if ((Permissions & 0x0002) != 0) parts.Add("send_messages");
            if ((Permissions & 0x0004) != 0) parts.Add("manage_users");
            if ((Permissions & 0x0008) != 0) parts.Add("manage_channels");
            if ((Permissions & 0x0010) != 0) parts.Add("manage_roles");
            if ((Permissions & 0x0020) != 0) parts.Add("voice");
            return parts.Count > 0 ? string.Join(", ", parts) : "none";
        }
    }

    /// <summary>List entry: id, name, desc, perms, active, createdAt (no token).</summary>
    public static BotTokenInfo DeserialiseListEntry(PacketReader r) => new()
    {
        Id          = r.ReadU64(),
        BotName     = r.ReadStr(),
        Description = r.ReadStr(),
        Permissions = r.ReadU32(),
        Active      = r.ReadU8() != 0,
        CreatedAt   = (long)r.ReadU64()
    };

    /// <summary>Create ack: id, name, raw token, desc, perms.</summary>
    public static BotTokenInfo DeserialiseCreateAck(PacketReader r) => new()
    {
        Id          = r.ReadU64(),
        BotName     = r.ReadStr(),
        Token       = r.ReadStr(),
        Description = r.ReadStr(),
        Permissions = r.ReadU32(),
        Active      = true,
        CreatedAt   = System.DateTimeOffset.UtcNow.ToUnixTimeSeconds()
    };
}
