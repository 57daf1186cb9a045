/*
 * Provides a cursor over a byte array for SWF fields that are not byte-aligned. It tracks a byte
 * index and the number of bits already consumed in that byte. Bit reads take bits most significant
 * first and carry across byte boundaries. Byte, word, RECT and MATRIX reads first align to the
 * next whole byte. Calls must follow the field order of the structure being read, because every
 * read advances the shared position. Reading past the end throws InvalidOperationException.
 */
using System;

namespace Peldelix.Titles.Fable2.PubGames;

/// <summary>
/// Reads the unaligned bit fields inside SWF structures. Multi-bit values are
/// MSB first, multi-byte values little endian.
/// </summary>
public sealed class SwfBitReader
{
    private readonly byte[] _data;
    private int _bytePosition;
    /// <summary>
    /// Ranges from 0 to 7; it returns to 0 whenever a byte is fully consumed.
    /// </summary>
    private int _bitPosition;

    public SwfBitReader(byte[] data, int offset = 0)
    {
        _data = data;
        _bytePosition = offset;
    }

    public int BytePosition => _bytePosition;
    /// <summary>
    /// Only the byte index is checked, so bits left unread in the last byte do not affect AtEnd.
    /// </summary>
    public bool AtEnd => _bytePosition >= _data.Length;

    /// <summary>
    /// SWF structures start on a byte boundary. A partially read byte holds
    /// the field's padding, so skipping it is right.
    /// </summary>
    public void Align()
    {
        if (_bitPosition != 0)
        {
            _bitPosition = 0;
            _bytePosition++;
        }
    }

    public uint ReadUnsigned(int bits)
    {
        uint value = 0;
        for (int i = 0; i < bits; i++)
        {
            if (_bytePosition >= _data.Length)
                throw new InvalidOperationException("swf bit reader ran past the end");
            // Takes the next bit from the top of the current byte. For example, from 0xA0 (1010
            // 0000), reading 3 bits yields 101, which is 5.
            int bit = (_data[_bytePosition] >> (7 - _bitPosition)) & 1;
            value = (value << 1) | (uint)bit;
            _bitPosition++;
            if (_bitPosition == 8)
            {
                _bitPosition = 0;
                _bytePosition++;
            }
        }
        return value;
    }

    public int ReadSigned(int bits)
    {
        if (bits == 0)
            return 0;
        uint raw = ReadUnsigned(bits);
        if (bits >= 32)
            return (int)raw;
        uint sign = 1u << (bits - 1);
        // Sign extension: with bits = 5, a raw value of 30 (11110) has the sign bit 16 set, so the
        // result is 30 - 32 = -2.
        return (raw & sign) == 0 ? (int)raw : (int)raw - (1 << bits);
    }

    /// <summary>16.16 fixed point.</summary>
    public float ReadFixed(int bits) => ReadSigned(bits) / 65536f;

    public byte ReadByte()
    {
        Align();
        if (_bytePosition >= _data.Length)
            throw new InvalidOperationException("swf bit reader ran past the end");
        return _data[_bytePosition++];
    }

    public ushort ReadUInt16()
    {
        Align();
        if (_bytePosition + 2 > _data.Length)
            throw new InvalidOperationException("swf bit reader ran past the end");
        ushort value = BitConverter.ToUInt16(_data, _bytePosition);
        _bytePosition += 2;
        return value;
    }

    public uint ReadUInt32()
    {
        Align();
        if (_bytePosition + 4 > _data.Length)
            throw new InvalidOperationException("swf bit reader ran past the end");
        uint value = BitConverter.ToUInt32(_data, _bytePosition);
        _bytePosition += 4;
        return value;
    }

    /// <summary>RECT: 5 bit field width, then four signed coordinates.</summary>
    public SwfRect ReadRect()
    {
        Align();
        // A 5-bit width allows up to 31 bits per coordinate. A width of 0 makes all four
        // coordinates 0.
        int bits = (int)ReadUnsigned(5);
        int xMin = ReadSigned(bits);
        int xMax = ReadSigned(bits);
        int yMin = ReadSigned(bits);
        int yMax = ReadSigned(bits);
        Align();
        return new SwfRect(xMin, xMax, yMin, yMax);
    }

    /// <summary>MATRIX: optional scale, optional rotate/skew, signed translate.</summary>
    public SwfMatrix ReadMatrix()
    {
        Align();
        float scaleX = 1, scaleY = 1;
        // Each optional part starts with a one-bit flag. When a flag is clear, the scales stay at
        // 1 and the rotate/skew terms at 0.
        if (ReadUnsigned(1) != 0)
        {
            int bits = (int)ReadUnsigned(5);
            scaleX = ReadFixed(bits);
            scaleY = ReadFixed(bits);
        }
        float rotateSkew0 = 0, rotateSkew1 = 0;
        if (ReadUnsigned(1) != 0)
        {
            int bits = (int)ReadUnsigned(5);
            rotateSkew0 = ReadFixed(bits);
            rotateSkew1 = ReadFixed(bits);
        }
        int translateBits = (int)ReadUnsigned(5);
        int translateX = ReadSigned(translateBits);
        int translateY = ReadSigned(translateBits);
        Align();
        return new SwfMatrix(scaleX, rotateSkew0, rotateSkew1, scaleY, translateX, translateY);
    }

    /// <summary>RGB, opaque.</summary>
    public SwfColor ReadRgb() => new(ReadByte(), ReadByte(), ReadByte(), 255);

    /// <summary>RGBA.</summary>
    public SwfColor ReadRgba() => new(ReadByte(), ReadByte(), ReadByte(), ReadByte());
}
