/*
 * Accumulates a message body as little-endian fields, then puts in front of it a header whose
 * bytes 0 to 11 hold the magic, version, message type, body length and flags. Strings get a 16-bit
 * byte-count prefix and byte arrays a 32-bit one, matching what PacketReader reads.
 */
using System;
using System.Collections.Generic;
using System.Text;
using GaldaRen.WPF.Models;

namespace GaldaRen.WPF.Network;

/// <summary>
/// Bouwt een binair GaldaRen-pakket dat klaar is voor verzending.
/// </summary>
public sealed class PacketBuilder
{
    private readonly MessageType _type;
    private readonly List<byte> _body = new();

    public PacketBuilder(MessageType type) => _type = type;

    public void WriteU8 (byte v) => _body.Add(v);

    public void WriteU16(ushort v)
    { _body.Add((byte)v); _body.Add((byte)(v >> 8)); }

    /// <summary>
    /// Larger integers are built from smaller writes, low half first, so 0x12345678 goes out as the
    /// bytes 78 56 34 12.
    /// </summary>
    public void WriteU32(uint v)
    { WriteU16((ushort)(v & 0xFFFF)); WriteU16((ushort)(v >> 16)); }

    public void WriteU64(ulong v)
    { WriteU32((uint)(v & 0xFFFFFFFF)); WriteU32((uint)(v >> 32)); }

    public void WriteI32(int v) => WriteU32((uint)v);

    public void WriteStr(string s)
    {
        // The prefix counts UTF-8 bytes, not characters, so "é" writes a length of 2.
        var bytes = Encoding.UTF8.GetBytes(s);
        WriteU16((ushort)bytes.Length);
        _body.AddRange(bytes);
    }

    public void WriteBytes(byte[] data)
    {
        WriteU32((uint)data.Length);
        _body.AddRange(data);
    }

    /// <summary>
    /// Finalise does not clear the body, so calling it again returns the same bytes plus anything
    /// written in between.
    /// </summary>
    public byte[] Finalise()
    {
        // Header: 12 bytes
        var header = new byte[Protocol.HeaderSize];
        header[0] = unchecked((byte)(Protocol.Magic));
        header[1] = unchecked((byte)(Protocol.Magic >> 8));
        header[2] = unchecked((byte)(Protocol.Magic >> 16));
        header[3] = (byte)(Protocol.Magic >> 24);
        header[4] = Protocol.Version;
        ushort type = (ushort)_type;
        header[5] = (byte)type; header[6] = (byte)(type >> 8);
        uint len = (uint)_body.Count;
        header[7] = (byte)len; header[8] = (byte)(len >> 8); header[9] = (byte)(len >> 16); header[10] = (byte)(len >> 24);
        header[11] = 0; // no flags

        var result = new byte[Protocol.HeaderSize + _body.Count];
        Array.Copy(header, 0, result, 0, Protocol.HeaderSize);
        _body.CopyTo(result, Protocol.HeaderSize);
        return result;
    }
}
