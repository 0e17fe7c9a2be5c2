using System;

namespace GaldaRen.WPF.Network;

/// <summary>
/// GaldaRen-Protokoll v1 — pakketkop die vóór elke payload staat.
/// Wire-formaat (12 bytes, little-endian):
///   [0..3]  Magic      uint32 = 0x4E565343
///   [4]     Version    byte   = 1
///   [5..6]  Type       uint16
///   [7..10] BodyLength uint32
///   [11]    Flags      byte   = 0
/// </summary>
public record struct PacketHeader(
    uint   Magic,
    byte   Version,
    ushort Type,
    uint   BodyLength,
    byte   Flags);
