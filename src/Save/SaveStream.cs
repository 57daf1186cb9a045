using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace Peldelix.Save;

/// <summary>
/// One element of a savefile: its name, attributes and, when it held one, its text content.
/// Children keep the order the game wrote them in, and the content keeps its position among them,
/// because neither is safe to reorder.
/// </summary>
public sealed class SaveNode
{
    /// <summary>
    /// An element's text content, or null when it has none. It is kept and written back, so what a
    /// document has is what a save keeps.
    /// </summary>
    public object? Text;

    public string Name = string.Empty;
    /// <summary>
    /// Order and duplicates are kept as read; TryGetAttribute returns the first entry with the key.
    /// </summary>
    public List<(string Key, object Value)> Attributes = new();

    /// <summary>
    /// Where the text content sits among the element's children (0..children).
    /// </summary>
    public int TextAt = -1;

    public List<SaveNode> Children = new();

    public SaveNode()
    {
    }

    public SaveNode(string name)
    {
        Name = name;
    }

    /// <summary>
    /// The first child of that name, or null. All returns every match in order.
    /// </summary>
    public SaveNode? Child(string name) => Children.Find(c => c.Name == name);

    public IEnumerable<SaveNode> All(string name) => Children.FindAll(c => c.Name == name);

    public bool TryGetAttribute(string key, out object? value)
    {
        foreach (var (k, v) in Attributes)
        {
            if (k == key)
            {
                value = v;
                return true;
            }
        }

        value = null;
        return false;
    }

    /// <summary>
    /// Returns the new child, not this node. Its text sits before any children it is given later.
    /// </summary>
    public SaveNode Field(string name, object value)
    {
        var node = new SaveNode(name) { Text = value, TextAt = 0 };
        Children.Add(node);
        return node;
    }

    /// <summary>
    /// Children are cloned deeply; attribute entries and Text are copied by reference, not cloned.
    /// </summary>
    public SaveNode Clone()
    {
        var copy = new SaveNode(Name) { Text = Text, TextAt = TextAt };
        copy.Attributes.AddRange(Attributes);
        foreach (var child in Children)
        {
            copy.Children.Add(child.Clone());
        }

        return copy;
    }
}

/// <summary>
/// Values are tokens: `01` name reference, `02` uint32 (BE), `03` int32 (BE), `04` float
/// (big-endian IEEE754), `05` bool.
/// </summary>
public sealed class SaveStream
{
    public List<SaveNode> Documents { get; } = new();

    /// <summary>
    /// Bytes that follow the last document and carry no document of their own. They are carried
    /// through verbatim, so a rewrite of a file preserves them exactly.
    /// </summary>
    public byte[] Tail { get; set; } = Array.Empty<byte>();

    public SaveNode? Document(string name) => Documents.Find(d => d.Name == name);

    public static SaveStream ReadFile(string path) => Parse(Inflate(File.ReadAllBytes(path)));

    // The raw bytes in one compressed piece of the file.
    public const int ChunkRaw = 8192;

    public void WriteFile(string path)
    {
        // Written to a temporary file beside it and moved into place, so a process that reads the
        // file never observes it half done.
        var temporary = path + ".tmp";
        // WriteAllBytes overwrites a `.tmp` left by an earlier failed write.
        File.WriteAllBytes(temporary, Deflate(Serialize()));
        File.Move(temporary, path, overwrite: true);
    }

    public byte[] Serialize()
    {
        var writer = new Writer();
        foreach (var document in Documents)
        {
            writer.Document(document);
        }

        // The tail is written after the documents exactly as it was read.
        writer.Append(Tail);
        return writer.ToArray();
    }

    /// <summary>
    /// The save is a run of framed pieces of one zlib stream: each piece has an 8-byte header whose
    /// first four bytes are its big-endian length.
    /// </summary>
    public static byte[] Inflate(byte[] file)
    {
        // The compressed file is refused above 64 MiB before anything is inflated.
        if (file.Length > 64 * 1024 * 1024)
        {
            throw new InvalidDataException("save exceeds the supported size limit");
        }

        using var combined = new MemoryStream();
        var cursor = 0;
        // Fewer than eight bytes left after the last piece are ignored.
        while (cursor + 8 <= file.Length)
        {
            // BigEndian.GetUInt32
            var length = (file[cursor] << 24) | (file[cursor + 1] << 16) | (file[cursor + 2] << 8) | file[cursor + 3];
            cursor += 8; // the four unused bytes
            // A length with its top bit set comes out negative from the int shifts, so `<= 0`
            // refuses it along with an empty piece. The second four bytes, the raw length, are
            // skipped unread.
            if (length is <= 0 || length > file.Length - cursor)
            {
                throw new InvalidDataException("save compression chunk is truncated");
            }

            // Pieces are joined before inflating because they are consecutive parts of one zlib
            // stream, not streams of their own; only the first starts with a zlib header.
            combined.Write(file, cursor, length);
            cursor += length;
        }

        // One deflate stream continuing across chunk boundaries.
        combined.Position = 0;
        using var inflate = new ZLibStream(combined, CompressionMode.Decompress);
        using var result = new MemoryStream();
        var buffer = new byte[1 << 16];
        try
        {
            int read;
            while ((read = inflate.Read(buffer, 0, buffer.Length)) > 0)
            {
                result.Write(buffer, 0, read);

                // Checked after each write, so the output can pass the limit by up to one buffer
                // before reading stops.
                if (result.Length > 128 * 1024 * 1024)
                {
                    throw new IOException("save exceeds the supported decompressed size limit");
                }
            }
        }
        catch (InvalidDataException) when (result.Length > 0)
        {
            // A stream that breaks off after data was read ends there rather than failing.
        }

        return result.ToArray();
    }

    /// <summary>
    /// The document is cut into pieces of at most <paramref name="chunkRaw"/> raw bytes, each written
    /// through one zlib stream and flushed, and framed with an 8-byte header: big-endian length of
    /// the deflated data, then big-endian raw length.
    /// </summary>
    public static byte[] Deflate(byte[] raw, int chunkRaw = ChunkRaw)
    {
        if (chunkRaw <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(chunkRaw));
        }

        var result = new MemoryStream();
        var scratch = new MemoryStream();
        // One stream serves every piece, so the zlib header comes out only with the first. Flush
        // pushes out each piece's compressed bytes so they can be framed on their own.
        var write = new ZLibStream(scratch, System.IO.Compression.CompressionLevel.SmallestSize, leaveOpen: true);
        long emitted = 0;

        Span<byte> header = stackalloc byte[8];
        // Always one pass: an empty document still gets its frame.
        for (var offset = 0; offset < raw.Length || (offset == 0 && raw.Length == 0); offset += chunkRaw)
        {
            var count = Math.Min(chunkRaw, raw.Length - offset);
            write.Write(raw, offset, count);
            write.Flush();

            // The bytes the last flush added. Example: 20000 raw bytes at 8192 a piece give three
            // frames with raw lengths 8192, 8192 and 3616.
            var deflated = scratch.Length - emitted;
            WriteU32(header, (uint)deflated);
            WriteU32(header[4..], (uint)count);
            result.Write(header);
            // GetBuffer avoids copying the scratch stream; only bytes below its Length are valid.
            result.Write(scratch.GetBuffer(), (int)emitted, (int)deflated);
            emitted = scratch.Length;

            if (raw.Length == 0)
            {
                break;
            }
        }

        return result.ToArray();
    }

    private static void WriteU32(Span<byte> at, uint value)
    {
        at[0] = (byte)(value >> 24);
        at[1] = (byte)(value >> 16);
        at[2] = (byte)(value >> 8);
        at[3] = (byte)value;
    }

    /// <summary>
    /// The inflated save: a run of documents, then the tail the game keeps after the last of
    /// them. The tail is returned verbatim rather than checked.
    /// </summary>
    public static SaveStream Parse(byte[] inflated)
    {
        var stream = new SaveStream();
        var reader = new Reader(inflated);
        var consumed = 0;
        // Reading stops at the first bytes that do not open a document or do not parse as one;
        // everything from there to the end is the tail.
        while (!reader.AtEnd && reader.LooksLikeDocument())
        {
            var document = reader.TryDocument(out var after);
            if (document is null)
            {
                break;
            }

            stream.Documents.Add(document);
            consumed = after;
        }

        stream.Tail = new byte[inflated.Length - consumed];
        Buffer.BlockCopy(inflated, consumed, stream.Tail, 0, stream.Tail.Length);
        return stream;
    }

    /// <summary>
    /// Walks the game's tokens. The string table belongs to a document, not to the file, so it
    /// resets at every document.
    /// </summary>
    private sealed class Reader
    {
        private readonly byte[] _bytes;
        private readonly List<string> _strings = new();
        private int _pos;

        public Reader(byte[] bytes) => _bytes = bytes;

        public bool AtEnd => _pos >= _bytes.Length;

        private byte U8() => _bytes[_pos++];

        private ushort U16()
        {
            var value = (ushort)((_bytes[_pos] << 8) | _bytes[_pos + 1]);
            _pos += 2;
            return value;
        }

        private uint U32()
        {
            var value = (uint)((_bytes[_pos] << 24) | (_bytes[_pos + 1] << 16) | (_bytes[_pos + 2] << 8) | _bytes[_pos + 3]);
            _pos += 4;
            return value;
        }

        /// <summary>
        /// A document opens with an element whose name is the first string of its table: the element
        /// token and string index 0 (three zero bytes), a big-endian length (the name and its
        /// terminator), then printable ASCII characters up to that last NUL.
        /// </summary>
        public bool LooksLikeDocument()
        {
            // Seven bytes are needed: the element token, the two-byte string index and the
            // four-byte length.
            if (_pos + 7 > _bytes.Length || _bytes[_pos] != 0 || _bytes[_pos + 1] != 0 || _bytes[_pos + 2] != 0)
            {
                return false;
            }

            // At least 2, so the name has one character before its NUL.
            var length = (uint)_bytes[_pos + 3] << 24 | (uint)_bytes[_pos + 4] << 16 | (uint)_bytes[_pos + 5] << 8 | _bytes[_pos + 6];
            // A name between 2 and 256 bytes that fits in the buffer and ends with its NUL.
            if (length is < 2 or > 256 || _pos + 7 + (long)length > _bytes.Length || _bytes[_pos + 7 + (int)length - 1] != 0)
            {
                return false;
            }

            for (var i = 0; i < (int)length - 1; i++)
            {
                var c = _bytes[_pos + 7 + i];
                if (c is < 0x20 or > 0x7E)
                {
                    return false;
                }
            }

            return true;
        }

        private string Name()
        {
            // An index equal to the table's size brings a new string inline, and a lower one
            // refers back. New strings must therefore appear in order 0, 1, 2 and so on.
            var index = U16();
            if (index == _strings.Count)
            {
                var length = (int)U32();
                // The length counts the NUL terminator. Latin1 maps each byte to one character, so
                // the writer's Latin1 encoding gives the same bytes back.
                if (length is < 1 or > 1024 * 1024 || length > _bytes.Length - _pos)
                {
                    throw new InvalidDataException("invalid save string length");
                }

                // Trimmed of the writer's trailing NULs.
                var text = Encoding.Latin1.GetString(_bytes, _pos, length).TrimEnd('\0');
                _pos += length;
                _strings.Add(text);
            }
            else if (index > _strings.Count)
            {
                throw new InvalidDataException($"save string index {index} beyond the table ({_strings.Count})");
            }

            return _strings[index];
        }

        private object? Value() => U8() switch
        {
            1 => Name(),
            2 => U32(),
            3 => (int)U32(),
            4 => BitConverter.Int32BitsToSingle((int)U32()),
            5 => U8() != 0,
            var type => throw new InvalidDataException($"value type {type} at {_pos - 1}"),
        };

        /// <summary>
        /// One document. <paramref name="after"/> is the first byte past it, so a caller that reads
        /// documents back to back knows where the next one starts.
        /// </summary>
        public SaveNode? TryDocument(out int after)
        {
            var start = _pos;
            try
            {
                var document = Document();
                after = _pos;
                return document;
            }
            catch (Exception e) when (e is InvalidDataException or IndexOutOfRangeException or ArgumentOutOfRangeException)
            {
                // Reading past the end throws IndexOutOfRangeException from the array, so a
                // cut-off document is caught like a malformed one. The position goes back, so
                // Parse keeps its bytes in the tail.
                _pos = start;
                after = start;
                return null;
            }
        }

        public SaveNode Document()
        {
            _strings.Clear();

            var stack = new Stack<SaveNode>();
            SaveNode? root = null;
            while (true)
            {
                switch (U8())
                {
                    case 0x00:
                    {
                        // The same nesting limit as the writer, so anything read can be written
                        // back.
                        if (stack.Count >= 128)
                        {
                            throw new InvalidDataException("save nesting limit exceeded");
                        }

                        var node = new SaveNode { Name = Name() };
                        if (stack.Count == 0)
                        {
                            root = node;
                        }
                        else
                        {
                            stack.Peek().Children.Add(node);
                        }

                        stack.Push(node);
                        break;
                    }
                    case 0x03:
                    {
                        var key = Name();
                        stack.Peek().Attributes.Add((key, Value()!));
                        break;
                    }
                    case 0x02:
                    {
                        var current = stack.Peek();
                        current.Text = Value();
                        // Content records how many children were read before it. A second content
                        // token replaces the first.
                        current.TextAt = current.Children.Count;
                        break;
                    }
                    case 0x01:
                        stack.Pop();
                        if (stack.Count == 0)
                        {
                            // The root's close is followed by the 0x05 that ends a document.
                            if (U8() != 0x05)
                            {
                                throw new InvalidDataException("document did not end with 05");
                            }

                            return root!;
                        }

                        break;
                    case var token:
                        throw new InvalidDataException($"token {token} at {_pos - 1}");
                }
            }
        }
    }

    private sealed class Writer
    {
        private readonly MemoryStream _out = new();
        private readonly Dictionary<string, int> _strings = new(StringComparer.Ordinal);

        public byte[] ToArray() => _out.ToArray();

        public void Append(byte[] bytes) => _out.Write(bytes, 0, bytes.Length);

        private void U8(byte v) => _out.WriteByte(v);

        private void U16(ushort v)
        {
            _out.WriteByte((byte)(v >> 8));
            _out.WriteByte((byte)v);
        }

        private void U32(uint v)
        {
            _out.WriteByte((byte)(v >> 24));
            _out.WriteByte((byte)(v >> 16));
            _out.WriteByte((byte)(v >> 8));
            _out.WriteByte((byte)v);
        }

        private void Name(string text)
        {
            if (_strings.TryGetValue(text, out var index))
            {
                U16((ushort)index);
                return;
            }

            index = _strings.Count;
            // Index 65535 is the last that fits the two-byte index.
            if (index > ushort.MaxValue)
            {
                throw new InvalidDataException("save string table is full");
            }

            _strings[text] = index;
            U16((ushort)index);
            var bytes = Encoding.Latin1.GetBytes(text);
            // The length counts the NUL. Example: a document's first name "save" is written as 00
            // 00, then 00 00 00 05, then the four letters and 00.
            U32((uint)bytes.Length + 1);
            _out.Write(bytes, 0, bytes.Length);
            U8(0);
        }

        /// <summary>
        /// A value as its type token followed by its bytes; any other type cannot be written.
        /// </summary>
        private void Value(object value)
        {
            switch (value)
            {
                case string text:
                    // String values share the document's name table with element and attribute
                    // names.
                    U8(1);
                    Name(text);
                    break;
                // The boxed type picks the token, so int and uint stay apart on a round trip. A
                // long or a double cannot be written.
                case uint v:
                    U8(2);
                    U32(v);
                    break;
                case int v:
                    U8(3);
                    U32((uint)v);
                    break;
                case float v:
                    U8(4);
                    U32((uint)BitConverter.SingleToInt32Bits(v));
                    break;
                case bool v:
                    U8(5);
                    U8((byte)(v ? 1 : 0));
                    break;
                default:
                    throw new InvalidDataException("save value of type " + value.GetType().Name + " cannot be written");
            }
        }

        /// <summary>
        /// A document's string table, in save order: the root's name, then attributes, then content,
        /// then children depth-first.
        /// </summary>
        public void Document(SaveNode root)
        {
            // Each document starts its own table, as the reader expects.
            _strings.Clear();
            Element(root, 0);
            U8(0x05);
        }

        private void Element(SaveNode node, int depth)
        {
            if (depth >= 128)
            {
                throw new InvalidDataException("save nesting limit exceeded");
            }

            U8(0x00);
            Name(node.Name);
            foreach (var (attribute, value) in node.Attributes)
            {
                U8(0x03);
                Name(attribute);
                Value(value);
            }

            // A TextAt past the children puts the content after the last child, and -1 with
            // content present puts it first. Without content nothing is written.
            var textAt = node.Text is null ? -1 : Math.Clamp(node.TextAt, 0, node.Children.Count);
            // One pass more than there are children, so content can follow the last child.
            for (var i = 0; i <= node.Children.Count; i++)
            {
                if (i == textAt)
                {
                    U8(0x02);
                    Value(node.Text!);
                }

                if (i < node.Children.Count)
                {
                    Element(node.Children[i], depth + 1);
                }
            }

            U8(0x01);
        }
    }
}
