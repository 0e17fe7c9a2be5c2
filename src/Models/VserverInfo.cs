namespace GaldaRen.WPF.Models;

/// <summary>UI model for a single voice server instance in the admin panel.</summary>
public sealed class VServerInfo
{
    /// <summary>
    /// Plain admin-panel model with no parsing of its own; every field is set by the caller, and
    /// only Name has a non-null default.
    /// </summary>
    public ushort Id         { get; set; }
    public string Name       { get; set; } = "";
    public ushort Port       { get; set; }
    public ushort MaxSlots   { get; set; }
    public ushort OnlineUsers { get; set; }
    public bool   IsRunning  { get; set; }
}
