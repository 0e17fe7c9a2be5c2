using System;
using System.Text;

namespace GaldaRen.WPF.Network;

/// <summary>
/// Sequentieel leesbare view over een reeds gedeserialiseerde pakketbody.
/// </summary>
public sealed class PacketReader
{
    private readonly byte[] _buf;
    private int _pos;

    public PacketReader(byte[] body) { _buf = body; _pos = 0; }
    /// <summary>
    /// The length argument is not used, so reads run to the end of the array rather than stopping
    /// at offset plus length.
    /// </summary>
    public PacketReader(byte[] body, int offset, int length) { _buf = body; _pos = offset; }

    public int  Remaining => _buf.Length - _pos;
    public bool AtEnd     => _pos >= _buf.Length;

    /// <summary>
    /// Reading past the end yields zero instead of throwing, so truncated fields come back as 0 and
    /// ReadStr gets a zero length.
    /// </summary>
    public byte    ReadU8()  => _pos < _buf.Length ? _buf[_pos++] : (byte)0;
    public ushort  ReadU16() => (ushort)(ReadU8() | (ReadU8() << 8));
    public uint    ReadU32() => ReadU16() | ((uint)ReadU16() << 16);
    public ulong   ReadU64() => ReadU32() | ((ulong)ReadU32() << 32);
    public int     ReadI32() => (int)ReadU32();

    public string ReadStr()
    {
        var len = ReadU16();
        if (len == 0) return string.Empty;
        // A length that overruns the buffer returns an empty string without advancing, so the
        // following reads start at the string bytes.
        if (_pos + len > _buf.Length) return string.Empty;
        var s = Encoding.UTF8.GetString(_buf, _pos, len);
        _pos += len;
        return s;
    }

    /// <summary>
    /// Returns fewer bytes than asked when the buffer runs short; callers should check the result
    /// length.
    /// </summary>
    public byte[] ReadBytes(int count)
    {
        if (count <= 0) return Array.Empty<byte>();
        var actual = Math.Min(count, _buf.Length - _pos);
        var result = new byte[actual];
        Array.Copy(_buf, _pos, result, 0, actual);
        _pos += actual;
        return result;
    }
}
