/*
 * Two admin-panel models that each read themselves from a PacketReader in one pass. Fields are
 * read in the textual order of each object initialiser, so that order must match the packet
 * layout, and trailing fields are read only when data remains.
 */
using GaldaRen.WPF.Network;

namespace GaldaRen.WPF.Models;

/// <summary>UI model for a single privilege key shown in the admin panel.</summary>
public class PrivilegeKeyInfo
{
    public string     Token         { get; set; } = "";
    public UserRole   RoleGranted   { get; set; }
    public string     Description   { get; set; } = "";
    public string     CreatedAt     { get; set; } = "";   // server timestamp string

    /// <summary>
    /// Enum ToString gives the member name, or the number when the byte matches no member.
    /// </summary>
    public string RoleLabel => RoleGranted.ToString();

    /// <summary>
    /// CreatedAt falls back to empty when the packet ends after Description.
    /// </summary>
    public static PrivilegeKeyInfo Deserialise(PacketReader r) => new()
    {
        Token       = r.ReadStr(),
        RoleGranted = (UserRole)r.ReadU8(),
        Description = r.ReadStr(),
        CreatedAt   = r.AtEnd ? "" : r.ReadStr()
    };
}

/// <summary>Server-wide settings sent in the admin panel's settings tab.</summary>
public class ServerSettingsInfo
{
    public string Name              { get; set; } = "";
    public string Description       { get; set; } = "";
    public string IconUrl           { get; set; } = "";
    public string BannerUrl         { get; set; } = "";
    public int    AccentColor       { get; set; } = 0x3B82F6;
    public ushort NotifyChannelId   { get; set; }
    public string WelcomeMessage    { get; set; } = "";
    public ushort DefaultChannelId  { get; set; } = 1;
    public string BadgeConfigJson   { get; set; } = "";   // raw JSON string of badge config

    /// <summary>
    /// A packet that ends after WelcomeMessage yields DefaultChannelId 1 and an empty
    /// BadgeConfigJson, matching the property defaults.
    /// </summary>
    public static ServerSettingsInfo Deserialise(PacketReader r) => new()
    {
        Name               = r.ReadStr(),
        Description        = r.ReadStr(),
        IconUrl            = r.ReadStr(),
        BannerUrl          = r.ReadStr(),
        AccentColor        = (int)r.ReadU32(),
        NotifyChannelId    = r.ReadU16(),
        WelcomeMessage     = r.ReadStr(),
        DefaultChannelId   = r.AtEnd ? (ushort)1 : r.ReadU16(),
        BadgeConfigJson    = r.AtEnd ? "" : r.ReadStr()
    };
}
