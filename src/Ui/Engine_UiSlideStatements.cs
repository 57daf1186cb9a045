using System;
using System.Collections.Generic;
using System.IO;
using Peldelix.Assets;
using Peldelix.Host;

namespace Peldelix.Ui;

/// <summary>
/// What running scripts have told the slide elements of each presentation: the slide each
/// element instance shows, whether it is paused, its attribute writes, its activation, its
/// texts and its textures.
///
/// There is no single presentation, so nothing here is "the" presentation. Each delivery
/// carries its presentation key and its own tree's root hash, and what is held for a
/// presentation is reset as soon as a different root hash is told to it.
///
/// Statements are stored as told and read back later by consumers that ask for everything
/// newer than the sequence they have already applied. Headless presentations deliver with an
/// ordinal word that <see cref="Engine_UiHeadlessElements"/> resolves to a root hash and an
/// ordinal.
/// </summary>
public static class Engine_UiSlideStatements
{
    /// <summary>
    /// Upper bound on Writes per presentation. See Add for how much is dropped.
    /// </summary>
    private const int WriteCap = 4096;

    private static Engine_UiHeadlessElements _headless;

    /// <summary>
    /// What's told to one element instance in a book.
    /// </summary>
    /// <param name="Sequence">
    /// Monotonic order across both kinds of report, so the later of a slide and an
    /// interruption is the one that holds.
    /// </param>
    /// <param name="Paused">
    /// `null` when `Pause` never said, distinct from told <c>false</c>.
    /// </param>
    public readonly record struct Told(int Slide, ulong Sequence, bool? Paused, ulong PauseSequence);

    /// <summary>
    /// One attribute write: how a book changes an element's appearance at run time.
    /// </summary>
    public readonly record struct Write(
        int Ordinal, uint Attribute, uint Value, bool IsActive, ulong Sequence);

    /// <summary>
    /// Bumped each time a texture is told to any presentation.
    /// </summary>
    public static ulong TextureGeneration { get; private set; }

    public static IEnumerable<(int Ordinal, uint Texture)> TexturesSince(uint presentation, uint rootHash,
        ulong since)
    {
        // Presentation 0 is never read back, and neither is a root other than the one held. Only
        // the latest texture per instance is kept, so intermediate ones are not reported.
        if (presentation != 0 && _said.TryGetValue(presentation, out var held) && held.RootHash == rootHash)
            foreach (var (ordinal, told) in held.Textures)
                if (told.Sequence > since) yield return (ordinal, told.Texture);
    }

    /// <summary>
    /// A counter stamped on every statement told, shared by all presentations.
    /// </summary>
    public static ulong Sequence { get; private set; }

    /// <summary>
    /// Tells what <c>Told</c> means: a consumer that has already applied everything with
    /// sequence <c>≤ since</c> asks for what's newer.
    /// </summary>
    public static ulong Stamp() => ++Sequence;

    /// <summary>One presentation's told state, keyed by presentation.</summary>
    private static readonly Dictionary<uint, Held> _said = new();

    /// <summary>
    /// These are reused by every Take batch and hold only the batch being drained.
    /// </summary>
    private static readonly uint[] TakeBuffer = new uint[12288];
    private static readonly uint[] TextWords = new uint[1024];
    private static readonly ushort[] TextUnits = new ushort[65536];

    private sealed class Held
    {
        public uint RootHash;
        /// <summary>
        /// 0 means no registration serial has been told yet.
        /// </summary>
        public uint Serial;
        public readonly Dictionary<int, Told> ByOrdinal = new();

        /// <summary>
        /// Telegram-order attribute and activation writes, oldest first.
        /// </summary>
        public readonly List<Write> Writes = new();

        /// <summary>
        /// The latest text per instance, with the sequence number it was told at.
        /// </summary>
        public readonly Dictionary<int, (string Value, ulong Sequence)> Texts = new();

        /// <summary>The latest texture per instance, with the sequence number it was told at.</summary>
        public readonly Dictionary<int, (uint Texture, ulong Sequence)> Textures = new();
    }

    public static void Attribute(uint presentation, uint rootHash, int ordinal, uint attribute, uint value)
    {
        Add(HeldFor(presentation, rootHash), new Write(ordinal, attribute, value, false, Stamp()));
    }

    public static void Active(uint presentation, uint rootHash, int ordinal, bool on)
    {
        Add(HeldFor(presentation, rootHash), new Write(
            ordinal, 0u, on ? 1u : 0u, true, Stamp()));
    }

    /// <summary>
    /// Appends a write, dropping the oldest ones once the cap is reached.
    /// </summary>
    private static void Add(Held held, Write write)
    {
        // Once 4096 writes are held, the oldest 1024 go at once, leaving 3072 before the append. A
        // reader whose since predates the dropped writes never sees them.
        if (held.Writes.Count >= WriteCap)
            held.Writes.RemoveRange(0, 1024);
        held.Writes.Add(write);
    }

    public static IEnumerable<Write> WritesSince(uint presentation, uint rootHash, ulong since)
    {
        if (presentation == 0 || !_said.TryGetValue(presentation, out var held) || held.RootHash != rootHash)
            yield break;
        var writes = held.Writes;
        var first = writes.Count;
        while (first > 0 && writes[first - 1].Sequence > since) first--;
        for (var i = first; i < writes.Count; i++)
            yield return writes[i];
    }

    /// <summary>
    /// Everything held for a presentation and a root, created on the spot, carrying the root.
    /// A different root, or a serial other than the one already held, resets the presentation.
    /// </summary>
    /// <param name="serial">
    /// 0 (the default) for the native, root-hash-started case; a registration serial for the
    /// headless case. A held record without a serial takes the first one told.
    /// </param>
    private static Held HeldFor(uint presentation, uint rootHash, uint serial = 0)
    {
        // A held record is replaced when the root differs, or when both it and the caller carry
        // serials that differ. The new record starts with serial 0 and takes the caller's on the
        // next line.
        if (!_said.TryGetValue(presentation, out var held) || held.RootHash != rootHash
            || (serial != 0 && held.Serial != 0 && held.Serial != serial))
            _said[presentation] = held = new Held { RootHash = rootHash };
        if (serial != 0) held.Serial = serial;
        return held;
    }

    /// <summary>The told slides for a presentation and a tree, fresh the instant either
    /// changes.</summary>
    private static Dictionary<int, Told> For(uint presentation, uint rootHash)
    {
        var held = HeldFor(presentation, rootHash);
        return held.ByOrdinal;
    }

    public static void GotoSlide(uint presentation, uint rootHash, int ordinal, int slide)
    {
        var byOrdinal = For(presentation, rootHash);
        byOrdinal.TryGetValue(ordinal, out var told);
        // A missing entry comes back as the default: slide 0, pause null, sequences 0. `with`
        // keeps the pause fields already told.
        byOrdinal[ordinal] = told with { Slide = slide, Sequence = Stamp() };
    }

    public static void Paused(uint presentation, uint rootHash, int ordinal, bool paused)
    {
        var byOrdinal = For(presentation, rootHash);
        byOrdinal.TryGetValue(ordinal, out var told);
        // Keeps the slide and its sequence, so slide and pause are ordered by their own sequences.
        byOrdinal[ordinal] = told with { Paused = paused, PauseSequence = Stamp() };
    }

    /// <summary>
    /// The headless element registry, created on first use over the host bridge.
    /// </summary>
    public static Engine_UiHeadlessElements Headless
    {
        get => _headless ??= new Engine_UiHeadlessElements(HostBridge.ToldHeadlessFile,
            HostBridge.ToldHeadlessElement, ReadDocument, message => Godot.GD.Print(message));
        set => _headless = value;
    }

    /// <summary>
    /// Reads and parses a document from the mounted game assets, or null when it can't.
    /// A drive or device prefix is dropped, and a leading "data/" is tried without it.
    /// </summary>
    private static Engine_BgfDocument ReadDocument(string file)
    {
        var assets = Engine_GameAssets.Instance;
        if (assets == null || !assets.IsMounted) return null;
        var path = file.Replace('\\', '/');
        var colon = path.IndexOf(':');
        if (colon > 0)
        {
            var slash = path.IndexOf('/');
            if (slash < 0 || colon < slash) path = path.Substring(colon + 1).TrimStart('/');
        }
        var withoutData = path.StartsWith("data/", StringComparison.OrdinalIgnoreCase) ? path.Substring(5) : path;
        var bytes = assets.ReadAllBytes(path) ?? assets.ReadAllBytes(withoutData);
        if (bytes == null) return null;
        try
        {
            return Engine_BgfDocument.Parse(bytes);
        }
        catch (Exception e) when (e is InvalidDataException or ArgumentException
                                      or IndexOutOfRangeException or EndOfStreamException)
        {
            return null;
        }
    }

    private static bool KeyOf(uint presentation, uint root, uint ordinalWord, bool timelineOwner,
        out uint rootHash, out int ordinal)
    {
        if (!Engine_UiHeadlessElements.IsHeadless(ordinalWord))
        {
            rootHash = root;
            ordinal = (int)ordinalWord;
            return true;
        }
        return Headless.TryResolve(presentation, root, ordinalWord, timelineOwner, out rootHash, out ordinal);
    }

    /// <summary>
    /// A headless delivery's root word serves as its registration serial. Native deliveries use 0,
    /// which never forces a reset.
    /// </summary>
    private static uint SerialOf(uint root, uint ordinalWord) =>
        Engine_UiHeadlessElements.IsHeadless(ordinalWord) ? root : 0u;

    public static void Apply(uint kind, uint presentation, uint root, uint ordinalWord, uint a, uint b)
    {
        // A headless presentation's writes arrive with an ordinal word naming its registration
        // rather than a root hash; they are resolved here and held under the resolved root.
        if (!KeyOf(presentation, root, ordinalWord, kind is 1 or 2, out var rootHash, out var ordinal))
            return;
        // The serial check runs once here, before the kind handlers. Those handlers call HeldFor
        // without a serial, and that never resets on serial.
        var serial = SerialOf(root, ordinalWord);
        HeldFor(presentation, rootHash, serial);
        switch (kind)
        {
            case 1: GotoSlide(presentation, rootHash, ordinal, (int)a); break;
            case 2: Paused(presentation, rootHash, ordinal, a != 0); break;
            case 3: Attribute(presentation, rootHash, ordinal, a, b); break;
            case 4: Active(presentation, rootHash, ordinal, a != 0); break;
            // The texture is stamped before TextureGeneration moves, so a reader who sees the new
            // generation also finds the new sequence.
            case 5: HeldFor(presentation, rootHash).Textures[ordinal] = (a, Stamp()); TextureGeneration++; break;
        }
    }

    public static void ApplyText(uint presentation, uint root, uint ordinalWord, string text)
    {
        if (!KeyOf(presentation, root, ordinalWord, false, out var tree, out var ordinal)) return;
        HeldFor(presentation, tree, SerialOf(root, ordinalWord)).Texts[ordinal] = (text, Stamp());
    }

    /// <summary>
    /// Drains the statements and texts the host has queued into the told map, a buffer at a
    /// time: six words per statement, and four words per text followed by its UTF-16 units.
    /// </summary>
    public static void Take()
    {
        int c;
        do
        {
            c = HostBridge.TakeToldStatements(TakeBuffer);
            for (var i = 0; i < c; i++)
            {
                var o = i * 6;
                Apply(TakeBuffer[o], TakeBuffer[o + 1], TakeBuffer[o + 2],
                    TakeBuffer[o + 3], TakeBuffer[o + 4], TakeBuffer[o + 5]);
            }
        } while (c * 6 == TakeBuffer.Length);

        do
        {
            c = HostBridge.TakeToldTexts(TextWords, TextUnits);
            // Units start at 0 in every batch, and each text's units follow the previous text's. A
            // length of 0 yields an empty string.
            var unit = 0;
            for (var i = 0; i < c; i++)
            {
                var presentation = TextWords[i * 4];
                var root = TextWords[i * 4 + 1];
                var ordinal = TextWords[i * 4 + 2];
                var length = (int)TextWords[i * 4 + 3];
                var chars = new char[length];
                for (var j = 0; j < length; j++) chars[j] = (char)TextUnits[unit + j];
                unit += length;
                ApplyText(presentation, root, ordinal, new string(chars));
            }
        } while (c * 4 == TextWords.Length);
    }
    public static IEnumerable<(int Ordinal, string Value)> TextsSince(uint presentation, uint rootHash,
        ulong since)
    {
        if (presentation != 0 && _said.TryGetValue(presentation, out var held) && held.RootHash == rootHash)
            foreach (var (ordinal, told) in held.Texts)
                if (told.Sequence > since) yield return (ordinal, told.Value);
    }

    public static string TextOf(uint presentation, uint rootHash, int ordinal, ulong since)
    {
        // Null covers both "never told" and "not newer than since".
        if (presentation == 0 || !_said.TryGetValue(presentation, out var held) || held.RootHash != rootHash
            || !held.Texts.TryGetValue(ordinal, out var told) || told.Sequence <= since)
            return null;
        return told.Value;
    }

    /// <summary>
    /// The most recently told non-empty text of a presentation, whatever its root, or null.
    /// </summary>
    public static string LatestTextOf(uint presentation)
    {
        if (presentation == 0 || !_said.TryGetValue(presentation, out var held))
            return null;
        string latest = null;
        ulong latestSequence = 0;
        foreach (var (value, sequence) in held.Texts.Values)
        {
            // Empty texts are skipped. Every stamped sequence is at least 1, so the first
            // non-empty text always beats the starting 0.
            if (value.Length != 0 && sequence > latestSequence)
            {
                latest = value;
                latestSequence = sequence;
            }
        }
        return latest;
    }

    public static string Summary(uint presentation, uint rootHash)
    {
        if (presentation == 0) return "no presentation key";
        if (!_said.TryGetValue(presentation, out var held))
            return $"nothing told to 0x{presentation:X8}";
        return held.RootHash == rootHash
            ? $"0x{presentation:X8}: {held.ByOrdinal.Count} element(s) told a slide, {held.Writes.Count} "
              + $"write(s), {held.Texts.Count} text(s), {held.Textures.Count} texture(s); serial "
              + $"{held.Serial}, sequence {Sequence}"
            : $"0x{presentation:X8} was told under root 0x{held.RootHash:X8}, the book's root is "
              + $"0x{rootHash:X8}";
    }

    /// <summary>
    /// The latest activation told to one instance after <paramref name="since"/>.
    /// </summary>
    /// <returns>null when none was told.</returns>
    public static bool? ActiveOf(uint presentation, uint rootHash, int ordinal, ulong since)
    {
        if (presentation == 0 || !_said.TryGetValue(presentation, out var held) || held.RootHash != rootHash)
            return null;
        // Scans newest first and stops at the first write no newer than since. The latest
        // activation wins, and attribute writes are passed over.
        for (var i = held.Writes.Count - 1; i >= 0; i--)
        {
            var write = held.Writes[i];
            if (write.Sequence <= since) break;
            if (write.IsActive && write.Ordinal == ordinal)
                return write.Value != 0;
        }
        return null;
    }

    public static Told? Of(uint presentation, uint rootHash, int ordinal)
    {
        if (presentation == 0 || !_said.TryGetValue(presentation, out var held) || held.RootHash != rootHash
            || !held.ByOrdinal.TryGetValue(ordinal, out var told))
            return null;
        return told;
    }
}
