/*
 * Reads big-endian integers, floats, NUL-terminated UTF-8 strings and ASCII magics from a byte
 * array, advancing a cursor. Every read checks bounds through Need, and a failed check sets Ok
 * false for good. From then on, later reads return 0 or an empty string without advancing, so a
 * caller can run a whole sequence and test Ok once at the end. A null or empty array starts out
 * failed.
 */
using System;
using System.Text;

namespace Peldelix.Animations;

// Tiny big-endian cursor over a .anm blob. Out-of-range reads latch a failure
// flag and return 0 instead of throwing.
internal struct Engine_AnimReader
{
    private readonly byte[] _data;
    private int _pos;
    private bool _ok;

    public Engine_AnimReader(byte[] data)
    {
        _data = data;
        _pos = 0;
        _ok = data != null && data.Length > 0;
    }

    public bool Ok => _ok;
    /// <summary>
    /// Setting a position past the end makes the next read fail through Need.
    /// </summary>
    public int Position { get => _pos; set => _pos = value; }
    public int Length => _data?.Length ?? 0;

    public bool Need(int count)
    {
        if (!_ok)
            return false;
        if (_pos + count > _data.Length)
        {
            _ok = false;
            return false;
        }
        return true;
    }

    public uint U8()
    {
        if (!Need(1))
            return 0;
        return _data[_pos++];
    }

    public uint U16()
    {
        if (!Need(2))
            return 0;
        uint value = (uint)((_data[_pos] << 8) | _data[_pos + 1]);
        _pos += 2;
        return value;
    }

    public uint U32()
    {
        if (!Need(4))
            return 0;
        uint value = (uint)((_data[_pos] << 24) | (_data[_pos + 1] << 16)
                          | (_data[_pos + 2] << 8) | _data[_pos + 3]);
        _pos += 4;
        return value;
    }

    /// <summary>
    /// A failed read yields bits 0, which gives 0f.
    /// </summary>
    public float F32()
        => BitConverter.Int32BitsToSingle(unchecked((int)U32()));

    /// <summary>NUL-terminated UTF-8 at the cursor; advances past the NUL.</summary>
    public string CStr()
    {
        if (!_ok)
            return string.Empty;
        int start = _pos;
        while (_pos < _data.Length && _data[_pos] != 0)
            _pos++;
        // Reaching the end without a NUL fails the reader and returns empty, leaving the cursor at
        // the end.
        if (_pos >= _data.Length)
        {
            _ok = false;
            return string.Empty;
        }
        string value = Encoding.UTF8.GetString(_data, start, _pos - start);
        _pos++;
        return value;
    }

    /// <summary>Matches an ASCII magic at the cursor and advances past it.</summary>
    public bool Match(string magic)
    {
        if (!Need(magic.Length))
            return false;
        for (int i = 0; i < magic.Length; i++)
        {
            // A mismatch returns false without advancing and leaves Ok untouched, unlike a buffer
            // that is too short.
            if (_data[_pos + i] != (byte)magic[i])
                return false;
        }
        _pos += magic.Length;
        return true;
    }

    /// <summary>
    /// Takes no part in the cursor or the Ok flag and checks no bounds; the caller has to ensure
    /// four bytes exist at offset.
    /// </summary>
    public static uint ReadU32Be(byte[] data, int offset) =>
        (uint)((data[offset] << 24) | (data[offset + 1] << 16)
               | (data[offset + 2] << 8) | data[offset + 3]);
}
