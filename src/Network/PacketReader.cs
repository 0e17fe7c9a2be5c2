/*
 * Reads little-endian integers, length-prefixed UTF-8 strings and byte runs in sequence from a
 * byte array or a slice of one, stopping at the slice end. Data that ends early does not throw:
 * missing bytes read as zero, an overlong string comes back empty, and byte runs are cut short.
 */
using System;
using System.Text;

namespace GaldaRen.WPF.Network;

/// <summary>
/// Sequentieel leesbare view over een reeds gedeserialiseerde pakketbody.
/// </summary>
public sealed class PacketReader
{
    private readonly byte[] _buf;
    private readonly int _end;
    private int _pos;

    public PacketReader(byte[] body) { _buf = body; _pos = 0; _end = body.Length; }
    /// <summary>
    /// A reader over the slice that starts at offset: reads stop at offset plus length.
    /// </summary>
    public PacketReader(byte[] body, int offset, int length) { _buf = body; _pos = offset; _end = offset + length; }

    public int  Remaining => _end - _pos;
    public bool AtEnd     => _pos >= _end;

    public byte    ReadU8()  => _pos < _end ? _buf[_pos++] : (byte)0;
    /// <summary>
    /// C# evaluates operands left to right, so the first ReadU8 supplies the low byte.
    /// </summary>
    public ushort  ReadU16() => (ushort)(ReadU8() | (ReadU8() << 8));
    public uint    ReadU32() => ReadU16() | ((uint)ReadU16() << 16);
    public ulong   ReadU64() => ReadU32() | ((ulong)ReadU32() << 32);
    public int     ReadI32() => (int)ReadU32();

    public string ReadStr()
    {
        var len = ReadU16();
        if (len == 0) return string.Empty;
        // When the declared length runs past the end, the two length bytes are consumed but the
        // position stays before the string bytes.
        if (_pos + len > _end) return string.Empty;
        var s = Encoding.UTF8.GetString(_buf, _pos, len);
        _pos += len;
        return s;
    }

    public byte[] ReadBytes(int count)
    {
        if (count <= 0) return Array.Empty<byte>();
        var actual = Math.Min(count, _end - _pos);
        var result = new byte[actual];
        Array.Copy(_buf, _pos, result, 0, actual);
        _pos += actual;
        return result;
    }
}
