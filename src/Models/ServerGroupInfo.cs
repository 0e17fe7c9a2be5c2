/*
 * Reads a server group from a packet body: the id, the name, a priority sent as 32 bits and cast
 * to int, and a colour that falls back to a default when the body ends first.
 */
using GaldaRen.WPF.Network;

namespace GaldaRen.WPF.Models;

public class ServerGroupInfo
{
    public uint   Id       { get; set; }
    public string Name     { get; set; } = "";
    public int    Priority { get; set; }
    public string Color            { get; set; } = "#5A7090";

    public static ServerGroupInfo Deserialise(PacketReader r) => new()
    {
        Id       = r.ReadU32(),
        Name     = r.ReadStr(),
        Priority = (int)r.ReadU32(),   // i32 priority
        Color    = r.AtEnd ? "#5A7090" : r.ReadStr(),
    };
}
