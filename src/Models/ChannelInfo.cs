/*
 * Describes one channel as received from the server and decodes it from a packet body in either of
 * two wire layouts. Deserialise reads a leading 16-bit value and decides from it whether a
 * length-prefixed block follows or whether that value is already the channel id of the older fixed
 * layout.
 */
using GaldaRen.WPF.Network;

namespace GaldaRen.WPF.Models;

public class ChannelInfo
{
    public ushort ChannelId    { get; set; }
    public ushort ParentId     { get; set; }
    public string Name         { get; set; } = "";
    public string Description      { get; set; } = "";
    public string IconUrl          { get; set; } = "";
    public string BannerUrl        { get; set; } = "";
    public string TextColor        { get; set; } = "";   // hex, bijv. "#2A90E8"
    public bool HasPassword    { get; set; }
    public ushort MaxUsers     { get; set; }
    public uint CurrentUsers       { get; set; }
    public byte SortOrder      { get; set; }
    public bool IsPermanent    { get; set; }
    public UserRole RequiredRole   { get; set; }
    public ChannelType Type        { get; set; }
    public UserRole WriteRole      { get; set; }
    public UserRole ViewRole       { get; set; }
    public uint MessageCount { get; set; }
    public bool IsLogChannel { get; set; }

    public static ChannelInfo Deserialise(PacketReader r)
    {
        // In the old layout this first value is the ChannelId itself, which is why the fallback
        // path assigns blockLen to it and reads on from the same reader. That path stops after
        // IsLogChannel, so the later properties keep their initializers or type defaults.
        var blockLen = r.ReadU16();

        // Nieuwe formaten zijn lengte-prefixed. Oud formaat (verouderde kanalen/servers) begint direct met ChannelId → blockLen is groot.
        if (blockLen >= 7 && blockLen <= r.Remaining)
        {
            // Giving the block its own reader leaves the outer reader just after the block,
            // however many fields the sender put inside, and stops the trailing AtEnd checks from
            // reading into the next record.
            var inner = new PacketReader(r.ReadBytes(blockLen));
            // Object initializers run in written order, so this assignment order is the wire
            // order, and reordering any line shifts every later field. The fields after
            // IsLogChannel are optional: if the block ends early they fall back to empty, 0 or
            // UserRole.Guest.
            return new ChannelInfo
            {
                ChannelId      = inner.ReadU16(),
                ParentId       = inner.ReadU16(),
                Name           = inner.ReadStr(),
                Description    = inner.ReadStr(),
                HasPassword    = inner.ReadU8()  != 0,
                MaxUsers       = inner.ReadU16(),
                CurrentUsers   = inner.ReadU32(),
                SortOrder      = inner.ReadU8(),
                IsPermanent    = inner.ReadU8()  != 0,
                RequiredRole   = (UserRole)inner.ReadU8(),
                Type           = (ChannelType)inner.ReadU8(),
                IsLogChannel   = inner.ReadU8()  != 0,
                IconUrl        = inner.AtEnd ? "" : inner.ReadStr(),
                BannerUrl      = inner.AtEnd ? "" : inner.ReadStr(),
                TextColor      = inner.AtEnd ? "" : inner.ReadStr(),
                MessageCount   = inner.AtEnd ? 0u : inner.ReadU32(),
                WriteRole      = inner.AtEnd ? UserRole.Guest : (UserRole)inner.ReadU8(),
                ViewRole       = inner.AtEnd ? UserRole.Guest : (UserRole)inner.ReadU8(),
            };
        }

        // Oud formaat: direct lezen zonder length-prefix
        return new ChannelInfo
        {
            ChannelId      = blockLen,
            ParentId       = r.ReadU16(),
            Name           = r.ReadStr(),
            Description    = r.ReadStr(),
            HasPassword    = r.ReadU8()  != 0,
            MaxUsers       = r.ReadU16(),
            CurrentUsers   = r.ReadU32(),
            SortOrder      = r.ReadU8(),
            IsPermanent    = r.ReadU8()  != 0,
            RequiredRole   = (UserRole)r.ReadU8(),
            Type           = (ChannelType)r.ReadU8(),
            IsLogChannel   = r.ReadU8()  != 0,
        };
    }
}
