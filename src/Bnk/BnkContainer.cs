namespace Peldelix.Bnk;

/// <summary>
/// Presents one or several BNK files as one searchable file tree. The BNK
/// files are never modified.
/// </summary>
public sealed class BnkContainer
{
    /// <summary>
    /// The builder runs at most once, on the first read of Files or ToString, and concurrent first
    /// readers share its one result.
    /// </summary>
    private readonly Lazy<IReadOnlyList<BnkFile>> _files;

    /// <param name="hostArchivePath">The first BNK file the tree was built from.</param>
    internal BnkContainer(
        string virtualPath,
        string hostArchivePath,
        Func<IReadOnlyList<BnkFile>> files)
    {
        VirtualPath = virtualPath;
        HostArchivePath = hostArchivePath;
        _files = new Lazy<IReadOnlyList<BnkFile>>(files);
    }

    /// <summary>Location in the file tree, like data/decl.bnk.</summary>
    public string VirtualPath { get; }

    /// <summary>The first BNK file the tree was built from.</summary>
    public string HostArchivePath { get; }

    public IReadOnlyList<BnkFile> Files => _files.Value;

    public string Name => Path.GetFileName(VirtualPath);

    public override string ToString()
    {
        // Reading Count forces the file list to be built, so printing a container that has not
        // been expanded yet triggers the build.
        return $"{VirtualPath} ({Files.Count} entries)";
    }
}

/// <summary>
/// The ways bytes can be drawn out of one BNK's pack. ReadInto, ReadHead and
/// ReadRange are allowed to be null: not every archive image offers them.
/// Build them with Of.
/// </summary>
internal sealed class BnkEntryReader
{
    /// <summary>
    /// Read is the only required delegate. Every caller tests the other three for null and falls
    /// back to a full Read.
    /// </summary>
    public readonly Func<BnkEntry, byte[]> Read;
    public readonly Action<BnkEntry, byte[], int>? ReadInto;
    public readonly Func<BnkEntry, int, byte[]>? ReadHead;
    public readonly BnkRangeReader? ReadRange;

    public BnkEntryReader(
        Func<BnkEntry, byte[]> read,
        Action<BnkEntry, byte[], int>? readInto = null,
        Func<BnkEntry, int, byte[]>? readHead = null,
        BnkRangeReader? readRange = null)
    {
        Read = read;
        ReadInto = readInto;
        ReadHead = readHead;
        ReadRange = readRange;
    }

    /// <summary>
    /// The method groups capture the archive, so the archive must stay open for as long as any file
    /// built from this reader can be read.
    /// </summary>
    public static BnkEntryReader Of(BnkArchive archive) =>
        new(archive.ReadEntryBytes, archive.ReadEntryInto, archive.ReadEntryHead, archive.ReadEntryRange);
}

/// <summary>
/// One file inside a Fable 3 BNK container.
/// </summary>
public sealed class BnkFile
{
    /// <summary>
    /// The size of the bytes ReadAllBytes last resolved. -1 means unknown.
    /// Cached here so the file views can size their scrollbar without reading
    /// the file again.
    /// </summary>
    public long CachedResolvedSize { get; private set; } = -1;

    private readonly BnkEntryReader _read;

    /// <summary>
    /// The shadowed versions of this exact entry path. Null for most entries.
    /// </summary>
    private List<BnkFile>? _alternates;
    private const int MeshMagicLength = 8;

    /// <param name="read">Returns the payload bytes for this entry, inflating if
    /// the entry is deflated. Captures its own archive stream.</param>
    internal BnkFile(string sourceArchivePath, BnkEntry entry, string virtualPath, Func<BnkEntry, byte[]> read, bool isLoose = false, string sourceMod = "")
        : this(sourceArchivePath, entry, virtualPath, new BnkEntryReader(read), isLoose, sourceMod)
    {
    }

    /// <param name="isLoose">The bytes come from a file written on disk over the
    /// archive's own data: SourceArchivePath is then that file, not the archive.</param>
    internal BnkFile(string sourceArchivePath, BnkEntry entry, string virtualPath, BnkEntryReader read, bool isLoose = false, string sourceMod = "")
    {
        SourceArchivePath = sourceArchivePath;
        Entry = entry;
        VirtualPath = virtualPath;
        _read = read;
        IsLoose = isLoose;
        SourceMod = sourceMod;
    }

    /// <summary>The archive whose own index this entry came from.</summary>
    public string SourceArchivePath { get; }

    /// <summary>Bytes of this entry come from a loose file, not from
    /// SourceArchivePath.</summary>
    public bool IsLoose { get; }

    /// <summary>The mod whose bytes these are, when a loaded mod overrode the
    /// file. Empty for the game's own file.</summary>
    public string SourceMod { get; }

    /// <summary>This file is some mod's version of the path, rather than the
    /// game's own.</summary>
    public bool IsOverride => IsLoose || SourceMod.Length != 0;

    public string SourceArchiveName => Path.GetFileName(SourceArchivePath);

    public BnkEntry Entry { get; }

    /// <summary>Location of the file in the tree of one BNK container, such as
    /// data/animalresponse.bnk/animal\sheepik.ik.</summary>
    public string VirtualPath { get; private set; }

    /// <summary>
    /// Rebinds this version to a duplicate entry's shared path string, releasing
    /// its redundant one.
    /// </summary>
    internal void SharePath(string path)
    {
        // The path is swapped only when its text is already equal, so VirtualPath's value never
        // changes. Only the string instance is replaced, letting the duplicate be released.
        if (string.Equals(VirtualPath, path, StringComparison.Ordinal))
        {
            VirtualPath = path;
            Entry.SharePath(path);
        }
    }

    /// <summary>
    /// The stored size of this version's entry.
    /// </summary>
    public uint Size => Entry.Size;

    /// <summary>Versions shadowed by this one: the bytes the game falls back to
    /// where this file holds only part of a split texture or model. Created on
    /// first use.</summary>
    internal List<BnkFile> Alternates => _alternates ??= new List<BnkFile>();

    /// <summary>
    /// This tests the field rather than Alternates, so asking does not create an empty list.
    /// </summary>
    public bool HasAlternates => _alternates is { Count: > 0 };

    /// <summary>
    /// When no shadowed versions exist, this returns an empty list without allocating _alternates.
    /// </summary>
    public IReadOnlyList<BnkFile> Shadowed => (IReadOnlyList<BnkFile>?)_alternates ?? [];

    /// <summary>This version's own stored payload only, never an alternate.</summary>
    internal byte[] ReadOwn() => _read.Read(Entry);

    /// <summary>
    /// Returns the winning full payload. Split textures and models are joined
    /// from their shadowed versions.
    /// </summary>
    public byte[] ReadAllBytes()
    {
        byte[] bytes = ReadAllBytesCore();
        // Only full reads set this. Head reads leave it alone, so it stays -1 until some caller
        // reads the whole file once.
        CachedResolvedSize = bytes.Length;
        return bytes;
    }

    /// <summary>
    /// Fills a destination through the full winning read: an override or a
    /// single-version entry reads straight from its own payload range, and the
    /// contested texture and model cases still assemble through the ordinary
    /// member reads.
    /// </summary>
    public int ReadInto(Memory<byte> destination)
    {
        // An override or a single-version entry resolves to exactly its own stored payload, so a
        // range read can copy it without assembly. For example, a 1000-byte destination over a
        // 600-byte entry reads 600 and returns 600.
        if ((IsOverride || !HasAlternates) && _read.ReadRange is { } range)
        {
            int requested = (int)Math.Min((uint)destination.Length, Entry.Size);
            range(Entry, destination[..requested]);
            return requested;
        }

        // A head read is used only once an earlier full read has proved the resolved file is
        // larger than the destination. While the size is unknown (-1), the whole file is read,
        // which also records the size.
        var bytes = CachedResolvedSize >= 0 && destination.Length < CachedResolvedSize
            ? ReadHead(destination.Length)
            : ReadAllBytes();
        // ReadHead may return more bytes than asked for, or fewer, so the copy is clamped to both
        // lengths.
        int count = Math.Min(bytes.Length, destination.Length);
        bytes.AsSpan(0, count).CopyTo(destination.Span);
        return count;
    }

    public byte[] ReadHead(int count)
    {
        if (IsOverride || !HasAlternates)
        {
            // Without a head reader, the whole own payload comes back, so the result can be longer
            // than count.
            return _read.ReadHead is { } readHead ? readHead(Entry, count) : ReadOwn();
        }

        if (VirtualPath.EndsWith(".tex", StringComparison.OrdinalIgnoreCase) &&
            TryPlanTexture(out var headerBytes, out BnkFile? whole, out BnkFile? mip0, out BnkFile? rest))
        {
            // The header alone already covers the request, so it is returned whole. For example, a
            // 128-byte header with count 64 returns all 128 bytes.
            if (headerBytes.Length >= count)
            {
                return headerBytes;
            }

            // A successful plan guarantees that whole or mip0 is set. Whole is preferred, matching
            // the full texture read.
            BnkFile head = whole ?? mip0!;
            int tail = count - headerBytes.Length;
            // For example, count 300 after a 128-byte header needs a 172-byte tail. An entry
            // shorter than the tail falls through to the full read at the end.
            if (head._read.ReadHead is { } readHead && head.Entry.Size >= tail)
            {
                var merged = new byte[count];
                headerBytes.CopyTo(merged, 0);
                readHead(head.Entry, tail).CopyTo(merged, headerBytes.Length);
                return merged;
            }
        }
        else if (VirtualPath.EndsWith(".mdl", StringComparison.OrdinalIgnoreCase) && _read.ReadHead != null)
        {
            BnkFile validMember = this;
            // Eight bytes cover both mesh magics, MeshFile and DefMeshF. When this version lacks
            // the magic, the first shadowed version carrying it supplies the head.
            if (!HasMeshFileMagic(_read.ReadHead!(Entry, MeshMagicLength)))
            {
                foreach (BnkFile version in Shadowed)
                {
                    if (version._read.ReadHead is not { } readHead)
                    {
                        // One shadowed version without a head reader means partial reads cannot
                        // decide the order, so the whole file is assembled instead.
                        return ReadAllBytes();
                    }

                    try
                    {
                        if (HasMeshFileMagic(readHead(version.Entry, MeshMagicLength)))
                        {
                            validMember = version;
                            break;
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
            }

            // If no version carried the magic, validMember is still this one. Its head reader was
            // already checked non-null, as was any version's chosen at the loop.
            if (validMember.Entry.Size >= count)
            {
                return validMember._read.ReadHead!(validMember.Entry, count);
            }
        }

        return ReadAllBytes();
    }

    private byte[] ReadAllBytesCore()
    {
        if (IsOverride)
        {
            // An override always wins outright. The shadowed versions are never joined into its
            // bytes.
            return ReadOwn();
        }

        // A texture may be stored as a header entry plus either the whole payload
        // or mip 0 and mips 1+ in separate entries under the same path.
        if (HasAlternates &&
            VirtualPath.EndsWith(".tex", StringComparison.OrdinalIgnoreCase) &&
            TryReadTexture(out byte[] textureBytes))
        {
            return textureBytes;
        }

        if (!HasAlternates)
        {
            return _read.Read(Entry);
        }

        // Some models pair two variants under one path: one that starts with the
        // mesh header and one that does not. Neither alone is a whole mesh, so
        // they are joined with the header variant first.
        if (VirtualPath.EndsWith(".mdl", StringComparison.OrdinalIgnoreCase) &&
            TryReadModel(out byte[] modelBytes))
        {
            return modelBytes;
        }

        // Without partial reads, the same pairing is done on the full payloads:
        // the first shadowed version whose magic differs from this one's is
        // joined with it, the one carrying the magic first.
        byte[] bytes = _read.Read(Entry);
        Func<byte[], bool> hasClassMagic;
        if (VirtualPath.EndsWith(".mdl", StringComparison.OrdinalIgnoreCase))
        {
            hasClassMagic = HasMeshFileMagic;
        }
        else if (VirtualPath.EndsWith(".tex", StringComparison.OrdinalIgnoreCase))
        {
            hasClassMagic = HasTexHeaderMagic;
        }
        else
        {
            return bytes;
        }

        // This records whether this version carries the magic. Only a shadowed version with the
        // opposite answer can complete it. If none differ, or all fail to read, the own payload is
        // returned unjoined.
        bool wantsClassmagic = hasClassMagic(bytes);
        foreach (BnkFile version in Shadowed)
        {
            byte[] alternate;
            try
            {
                alternate = version._read.Read(version.Entry);
            }
            catch (Exception)
            {
                continue;
            }

            if (hasClassMagic(alternate) != wantsClassmagic)
            {
                byte[] vertex = wantsClassmagic ? bytes : alternate;
                byte[] faces = wantsClassmagic ? alternate : bytes;
                var joined = new byte[vertex.Length + faces.Length];
                Buffer.BlockCopy(vertex, 0, joined, 0, vertex.Length);
                Buffer.BlockCopy(faces, 0, joined, vertex.Length, faces.Length);
                return joined;
            }
        }

        return bytes;
    }

    /// <summary>
    /// Splices the texture's parts together: the header followed by either the
    /// whole payload, or mip 0 and then mips 1+. Returns false where no such
    /// parts exist.
    /// </summary>
    private bool TryReadTexture(out byte[] bytes)
    {
        bytes = [];
        if (!TryPlanTexture(out var headerBytes, out var whole, out var mip0, out var rest))
        {
            return false;
        }

        try
        {
            bytes = whole is not null
                ? Join(headerBytes, whole)
                : Join(headerBytes, mip0!, rest);
            return true;
        }
        catch (Exception)
        {
            // Any failure while joining, including a size too large for an int, returns false so
            // the caller tries the other strategies.
            return false;
        }
    }

    private bool TryPlanTexture(out byte[] headerBytes, out BnkFile? whole, out BnkFile? mip0, out BnkFile? rest)
    {
        headerBytes = [];
        whole = null;
        mip0 = null;
        rest = null;
        // This version comes first, so it wins the header search over any shadowed version that
        // also looks like a header.
        var members = new List<BnkFile>(Shadowed.Count + 1) { this };
        members.AddRange(Shadowed);
        BnkFile? own = null;
        byte[]? ownBytes = null;
        // The header: the first version of 84 bytes to 4KB that looks like one.
        foreach (var member in members)
        {
            // Bounds are inclusive: entries of exactly 84 or 4096 bytes are still tried.
            if (member.Entry.Size is < 84 or > 4096)
            {
                continue;
            }

            byte[] candidate;
            try
            {
                candidate = member._read.Read(member.Entry);
            }
            catch (Exception)
            {
                continue;
            }

            if (Textures.TexHeader.LooksLikeHeader(candidate))
            {
                own = member;
                ownBytes = candidate;
                break;
            }
        }

        // Only the first candidate that looks like a header is parsed. If parsing fails, no later
        // candidate is tried.
        if (ownBytes is null ||
            !Textures.TexHeader.TryParse(ownBytes, out var header, out _) ||
            header.PayloadSize <= 0)
        {
            return false;
        }

        long payload = header.PayloadSize;
        // Mip 0 size is the offset of level 1 minus the header size. For example, a header size of
        // 128 with level 1 at 65664 gives 65536. A payload of 87424 then leaves a 21888-byte rest.
        long level1 = header.LevelCount >= 2 && header.LevelOffsets[1] > header.HeaderSize
            ? header.LevelOffsets[1] - header.HeaderSize
            : -1;
        // Each part goes to the first member of matching size. A size equal to the full payload is
        // always taken as whole, ahead of the mip checks.
        foreach (var member in members)
        {
            if (ReferenceEquals(member, own))
            {
                continue;
            }

            long size = member.Entry.Size;
            if (size == payload)
            {
                whole ??= member;
            }
            else if (level1 > 0 && size == level1)
            {
                mip0 ??= member;
            }
            else if (level1 > 0 && size == payload - level1)
            {
                rest ??= member;
            }
        }

        headerBytes = ownBytes;
        return whole is not null || (mip0 is not null && rest is not null);
    }

    /// <summary>
    /// The shadowed version whose mesh magic is the opposite of this one's,
    /// joined with it, the version carrying the magic first.
    /// </summary>
    private bool TryReadModel(out byte[] bytes)
    {
        bytes = [];
        try
        {
            if (_read.ReadHead is not { } readHead)
            {
                return false;
            }
            // This is true when this version starts with either mesh magic. Join always puts the
            // version carrying the magic first.
            bool wantsDef = HasMeshFileMagic(readHead(Entry, MeshMagicLength));
            foreach (var member in Shadowed)
            {
                if (member._read.ReadHead is not { } memberHead)
                {
                    // Any member without a head reader abandons this route, leaving the pairing to
                    // the full-payload reads in ReadAllBytesCore.
                    return false;
                }
                byte[] head;
                try
                {
                    head = memberHead(member.Entry, MeshMagicLength);
                }
                catch (Exception)
                {
                    continue;
                }
                if (HasMeshFileMagic(head) != wantsDef)
                {
                    bytes = wantsDef ? Join(null, this, member) : Join(null, member, this);
                    return true;
                }
            }
        }
        catch (Exception)
        {
        }

        return false;
    }

    private static byte[] Join(byte[]? prefix, BnkFile first, BnkFile? second = null)
    {
        int prefixLength = prefix?.Length ?? 0;
        // The fast path needs every member able to read into a buffer. The array is left unzeroed
        // and sized from the stored entry sizes, so each ReadInto must fill exactly Size bytes.
        if (first._read.ReadInto is { } readInto && (second is null || second._read.ReadInto is not null))
        {
            // Sizes above int.MaxValue throw OverflowException here. The callers' catch blocks
            // turn that into a failed join.
            int firstLength = checked((int)first.Entry.Size);
            int secondLength = checked((int)(second?.Entry.Size ?? 0));
            var joined = GC.AllocateUninitializedArray<byte>(checked(prefixLength + firstLength + secondLength));
            prefix?.CopyTo(joined, 0);
            readInto(first.Entry, joined, prefixLength);
            second?._read.ReadInto!(second.Entry, joined, prefixLength + firstLength);
            return joined;
        }

        // Here the lengths come from the bytes actually read, not from the stored sizes.
        var firstBytes = first._read.Read(first.Entry);
        byte[] secondBytes = second is null ? [] : second._read.Read(second.Entry);
        var bytes = new byte[prefixLength + firstBytes.Length + secondBytes.Length];
        prefix?.CopyTo(bytes, 0);
        Buffer.BlockCopy(firstBytes, 0, bytes, prefixLength, firstBytes.Length);
        Buffer.BlockCopy(secondBytes, 0, bytes, prefixLength + firstBytes.Length, secondBytes.Length);
        return bytes;
    }

    private static bool HasMeshFileMagic(byte[] d) =>
        HasMagic(d, "MeshFile") || HasMagic(d, "DefMeshF");

    private static bool HasMagic(byte[] d, string magic)
    {
        if (d.Length < magic.Length)
        {
            return false;
        }

        for (int i = 0; i < magic.Length; i++)
        {
            // Bytes are compared with chars, so the magic strings must be ASCII.
            if (d[i] != magic[i])
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// A texture header: at least 84 bytes starting with 0xFF, or a header
    /// TexHeader recognizes as Fable 3's.
    /// </summary>
    private static bool HasTexHeaderMagic(byte[] d) =>
        d.Length >= 84 && (d[0] & 0x80) != 0 && d[0] == 0xFF || Textures.TexHeader.IsFable3Header(d);

    public override string ToString() => VirtualPath;
}
