using System;
using System.Globalization;
using System.IO;
using System.Text;
using Godot;
using Peldelix.Host;

namespace Peldelix.Titles.Fable2;

/// <summary>
/// Sends this machine's hero, worn gear, weapons and inventory to the other machine,
/// through the host's <see cref="HostBridge.CoopSend"/>, and gathers and validates the
/// peer's copy as it arrives.
/// </summary>
public static partial class CoopHeroState
{
    public const uint Magic = 0x3154_5348; // "HST1"
    public const uint LooksMagic = 0x314C_5348; // "HSL1"
    public const int NameLimit = 48;

    public const string FragmentPrefix = "hs.frag=";
    public const string AckPrefix = "hs.ack=";
    /// <summary>
    /// A longer message is dropped before parsing. The limit leaves room for the prefix and the
    /// version/index/count header ahead of a full SliceChars slice.
    /// </summary>
    public const int DatagramLimit = 1100;
    public const int SliceChars = 1024;

    // The largest copy the format can describe, every count field at its maximum, and
    // the number of slices its base64 takes.
    private const int PayloadLimit =
        8 + 2 + byte.MaxValue + 4 + 8 * 4 + 8 + (1 + byte.MaxValue * 4) * 3 + 8 +
        2 + ushort.MaxValue * 4 + 2 + ushort.MaxValue * 6 + 4 + 2 +
        1 + byte.MaxValue * (1 + byte.MaxValue) + 1 + byte.MaxValue * 4 + 1 + byte.MaxValue +
        4 + 2 + ushort.MaxValue * (4 + 1 + 2 * 7) + 1 + byte.MaxValue * 9;
    /// <summary>
    /// Base64 of n bytes is (n + 2) / 3 * 4 characters, rounded up to whole slices: a 3000-byte
    /// copy is 4000 characters, four fragments. Receive refuses any count above this.
    /// </summary>
    private const int FragmentLimit = ((PayloadLimit + 2) / 3 * 4 + SliceChars - 1) / SliceChars;

    private static string[] _fragments = Array.Empty<string>();
    public const double ResendSeconds = 1.0;

    /// <summary>The newest hero state sent from here: 0 before one is built.</summary>
    public static uint Version { get; private set; }

    /// <summary>The newest version the peer has acknowledged holding.</summary>
    public static uint AckedVersion { get; private set; }

    /// <summary>The peer holds the newest state this machine made.</summary>
    public static bool Delivered => Version != 0 && AckedVersion >= Version;

    /// <summary>Fragments the newest copy went out as.</summary>
    public static int SendingFragments => _fragments.Length;

    /// <summary>The newest copy's bytes, base64.</summary>
    public static string LocalBase64 { get; private set; }

    private static byte[] _local;
    private static double _sinceSend;
    /// <summary>
    /// Null until the first send, so the first outcome is always logged.
    /// </summary>
    private static bool? _refusedReported;
    private static bool _refused;

    /// <summary>
    /// Builds and sends the kit whenever its serialized bytes differ from the last
    /// send's, as a new version, and resends on the <see cref="ResendSeconds"/> cadence
    /// (or on every call while the bridge refuses) until that version is acknowledged.
    /// </summary>
    public static void Send(in CoopHeroKit.Kit kit, double delta)
    {
        // Serialized with version 0 so an unchanged kit compares equal and does not bump the
        // version.
        var bytes = Serialize(in kit, 0u);
        if (_local is null || !bytes.AsSpan().SequenceEqual(_local))
        {
            _local = bytes;
            Version++;
            // Only the version word differs between copies: it sits at offset 4.
            var stamped = (byte[])bytes.Clone();
            BitConverter.TryWriteBytes(stamped.AsSpan(4, 4), Version);
            LocalBase64 = Convert.ToBase64String(stamped);
            _fragments = Fragment(Version, LocalBase64);
            _sinceSend = 0;
            var sent = SendFragments();
            GD.Print($"[hero-state] v{Version} sent: {kit.Worn?.Length ?? 0} worn, " +
                     $"{kit.Inventory?.Length ?? 0} records, {_fragments.Length} fragments" +
                     (sent == _fragments.Length ? string.Empty : $" ({sent} accepted by the bridge)"));
            return;
        }

        // Nothing built yet, or the peer already holds this version: nothing to resend.
        if (Version == 0 || AckedVersion >= Version) return;

        _sinceSend += delta;
        // While the bridge refuses, every call retries instead of waiting out the cadence.
        if (_sinceSend < ResendSeconds && !_refused) return;
        _sinceSend = 0;

        var resent = SendFragments();
        if (resent > 0)
            GD.Print($"[hero-state] v{Version} resent: {resent}/{_fragments.Length} fragments " +
                     $"(peer acked v{AckedVersion})");
    }

    /// <summary>
    /// Sends every fragment once, returning how many the bridge accepted. A refusal is
    /// said once when it starts and once when it lifts.
    /// </summary>
    private static int SendFragments()
    {
        var sent = 0;
        foreach (var fragment in _fragments)
            if (HostBridge.CoopSend(fragment)) sent++;

        // One refused fragment counts as a refusal, so the whole set goes out again on the next
        // call.
        _refused = sent != _fragments.Length;
        if (_refusedReported != _refused)
        {
            _refusedReported = _refused;
            GD.Print(_refused
                ? "[hero-state] the bridge refused a send (no peer yet or no net)"
                : "[hero-state] the bridge is taking sends");
        }

        return sent;
    }

    /// <summary>
    /// The copy cut into slices of <see cref="SliceChars"/> characters, each tagged
    /// "version/index/count:". One CoopSend per slice.
    /// </summary>
    private static string[] Fragment(uint version, string base64)
    {
        // At least one fragment, since Receive refuses a count of zero.
        var count = Math.Max(1, (base64.Length + SliceChars - 1) / SliceChars);
        var slices = new string[count];
        for (var index = 0; index < count; index++)
        {
            var start = index * SliceChars;
            var take = Math.Min(SliceChars, base64.Length - start);
            slices[index] = FragmentPrefix + version.ToString(CultureInfo.InvariantCulture) + "/" +
                            index.ToString(CultureInfo.InvariantCulture) + "/" +
                            count.ToString(CultureInfo.InvariantCulture) + ":" +
                            base64.Substring(start, take);
        }

        return slices;
    }

    /// <summary>
    /// Takes the peer's acknowledgement of a version this machine sent. Returns false
    /// when the message is not an acknowledgement.
    /// </summary>
    public static bool Acknowledge(string message)
    {
        if (message is null || !message.StartsWith(AckPrefix, StringComparison.Ordinal)) return false;
        if (!uint.TryParse(message.AsSpan(AckPrefix.Length), NumberStyles.Integer, CultureInfo.InvariantCulture, out var version))
            return false;
        // Acknowledgements only move forward; a stale or repeated one is still consumed as an
        // acknowledgement.
        if (version > AckedVersion)
        {
            AckedVersion = version;
            GD.Print($"[hero-state] peer acked v{version}{(version == Version ? string.Empty : $" (local is v{Version})")}");
        }

        return true;
    }

    /// <summary>The newest copy received from the peer.</summary>
    public static uint ReceivedVersion { get; private set; }

    /// <summary>Its bytes, base64.</summary>
    public static string ReceivedBase64 { get; private set; }

    /// <summary>The newest version acknowledged to the peer.</summary>
    public static uint AckedToPeer { get; private set; }

    /// <summary>Heard again, not yet acknowledged.</summary>
    public static bool AckDue { get; private set; }

    /// <summary>Fragments held of the version under assembly, of how many.</summary>
    public static (int Held, int Of) Receiving => (_rxHave, _rxParts.Length);

    private static uint _rxVersion;
    private static string[] _rxParts = Array.Empty<string>();
    private static int _rxHave;

    /// <summary>
    /// Gathers one fragment of the peer's copy. Fragments may arrive in any order. A
    /// newer version discards an older one half-gathered; a repeat of the held version
    /// marks its acknowledgement due; an older version drops.
    /// </summary>
    /// <returns>True when a newer copy validated; the caller decides what to ack.</returns>
    public static bool Receive(string message)
    {
        if (message is null || !message.StartsWith(FragmentPrefix, StringComparison.Ordinal)) return false;
        // The length is checked before any parsing, which bounds both the work and the slice
        // stored.
        if (message.Length > DatagramLimit) return false;

        var span = message.AsSpan(FragmentPrefix.Length);
        var colon = span.IndexOf(':');
        if (colon < 0) return false;
        var header = span.Slice(0, colon);
        var first = header.IndexOf('/');
        var second = first < 0 ? -1 : header.Slice(first + 1).IndexOf('/');
        // The count is capped by FragmentLimit so a header cannot size the part array below beyond
        // what the largest copy needs. Version 0 is refused because it marks nothing sent.
        if (first < 0 || second < 0 ||
            !uint.TryParse(header.Slice(0, first), NumberStyles.Integer, CultureInfo.InvariantCulture, out var version) ||
            !int.TryParse(header.Slice(first + 1, first + 1 + second - (first + 1)), NumberStyles.Integer, CultureInfo.InvariantCulture, out var index) ||
            !int.TryParse(header.Slice(first + 2 + second), NumberStyles.Integer, CultureInfo.InvariantCulture, out var total) ||
            total <= 0 || total > FragmentLimit || index < 0 || index >= total || version == 0)
            return false;
        // Already held: a repeat of the held version means its ack is still owed.
        if (version <= ReceivedVersion)
        {
            if (version == ReceivedVersion) AckDue = true;
            return false;
        }

        // A version older than the one being gathered drops and leaves its parts intact.
        if (version < _rxVersion) return false;
        // A newer version, or the same one with another count, restarts gathering from empty.
        if (version != _rxVersion || _rxParts.Length != total)
        {
            _rxVersion = version;
            _rxParts = new string[total];
            _rxHave = 0;
        }

        // A repeated fragment overwrites its slot without counting twice.
        if (_rxParts[index] is null) _rxHave++;
        _rxParts[index] = span[(colon + 1)..].ToString();
        if (_rxHave != total) return false;

        var base64 = string.Concat(_rxParts);
        byte[] payload;
        try { payload = Convert.FromBase64String(base64); }
        catch (FormatException)
        {
            GD.Print($"[hero-state] v{version} REJECTED: fragments did not form base64");
            // With the parts cleared, a resend of the same version is gathered afresh, because the
            // empty array's length differs from any count.
            _rxHave = 0;
            _rxParts = Array.Empty<string>();
            return false;
        }

        var decoded = Deserialize(payload);
        // The version inside the bytes must match the header, so parts of one version never
        // validate as another.
        if (decoded is not { } remote || remote.Version != version)
        {
            GD.Print($"[hero-state] v{version} REJECTED: {payload.Length} bytes " +
                     $"{(decoded is { } ? $"carry v{decoded.Value.Version}" : "did not decode")}");
            _rxHave = 0;
            _rxParts = Array.Empty<string>();
            return false;
        }

        // Only a validated copy advances ReceivedVersion. AckDue is cleared because the caller
        // decides what to ack on a true return.
        ReceivedVersion = version;
        ReceivedBase64 = base64;
        AckDue = false;
        CoopHeroKit.Remote = remote.Kit;
        _rxParts = Array.Empty<string>();
        _rxHave = 0;
        var r = remote.Kit;
        GD.Print($"[hero-state] v{version} received: '{r.Name}', hero {(r.Known ? "yes" : "no")}, " +
                 $"{(r.Female ? "female" : "male")}, {r.Worn.Length} worn " +
                 $"({r.WornDyes?.Length ?? 0} dyed), {r.Scars?.Length ?? 0} scar(s), {r.Inventory.Length} records, " +
                 $"melee 0x{r.MeleeId:X8}, ranged 0x{r.RangedId:X8}, " +
                 $"{payload.Length} bytes in {total} fragments");
        return true;
    }

    /// <summary>
    /// Sends the acknowledgement for the version most recently received.
    /// </summary>
    public static void SendAck()
    {
        // AckedToPeer and AckDue change only when the bridge takes the ack, so a refused ack stays
        // owed.
        if (ReceivedVersion != 0 && HostBridge.CoopSend(AckPrefix + ReceivedVersion.ToString(CultureInfo.InvariantCulture)))
        {
            var again = AckedToPeer == ReceivedVersion;
            AckedToPeer = ReceivedVersion;
            AckDue = false;
            GD.Print($"[hero-state] acked v{ReceivedVersion} to the peer{(again ? " (again)" : string.Empty)}");
        }
    }

    /// <summary>
    /// Forgets the exchange both ways: a stale acknowledgement or copy must not satisfy
    /// or contradict a new session.
    /// </summary>
    public static void Reset()
    {
        // Version is kept. With _local cleared, the next Send goes out as a version above any sent
        // before, and Delivered stays false until the peer acks it.
        AckedVersion = 0;
        _local = null;
        _fragments = Array.Empty<string>();
        _sinceSend = 0;
        _refusedReported = null;
        _refused = false;
        LocalBase64 = null;
        ReceivedVersion = 0;
        ReceivedBase64 = null;
        AckedToPeer = 0;
        AckDue = false;
        _rxVersion = 0;
        _rxParts = Array.Empty<string>();
        _rxHave = 0;
    }

    /// <summary>
    /// Reads a copy back with the version it carries. Null when it is too short, has
    /// another magic, or ends before its declared fields.
    /// </summary>
    public static (CoopHeroKit.Kit Kit, uint Version)? Deserialize(byte[] payload)
    {
        // Eight bytes hold the magic and the version; anything shorter cannot be read.
        if (payload is null || payload.Length < 8) return null;
        // A copy cut short inside its declared fields throws while reading and comes back as null.
        try
        {
            using var ms = new MemoryStream(payload, writable: false);
            using var r = new BinaryReader(ms, Encoding.UTF8, leaveOpen: true);
            if (r.ReadUInt32() != Magic) return null;
            var version = r.ReadUInt32();
            var flags = r.ReadByte();
            var female = (flags & 1) != 0;
            var following = (flags & 2) != 0;
            var blade = (flags & 4) != 0;
            var namelen = r.ReadByte();
            var name = Encoding.UTF8.GetString(r.ReadBytes(namelen), 0, namelen);
            var henchman = r.ReadUInt32();
            var heroX = r.ReadSingle();
            var heroY = r.ReadSingle();
            var heroZ = r.ReadSingle();
            var partnerX = r.ReadSingle();
            var partnerY = r.ReadSingle();
            var partnerZ = r.ReadSingle();
            var heroMana = r.ReadSingle();
            var heroHealth = r.ReadSingle();
            var gold = r.ReadInt32();
            var renown = r.ReadInt32();
            var nworn = r.ReadByte();
            var worn = new int[nworn];
            for (var i = 0; i < nworn; i++) worn[i] = r.ReadInt32();
            var nmorphs = r.ReadByte();
            var morphs = new float[nmorphs];
            for (var i = 0; i < nmorphs; i++) morphs[i] = r.ReadSingle();
            var ntints = r.ReadByte();
            var tints = new float[ntints];
            for (var i = 0; i < ntints; i++) tints[i] = r.ReadSingle();
            var meleeId = r.ReadUInt32();
            var rangedId = r.ReadUInt32();
            var ngang = r.ReadUInt16();
            var gang = new uint[ngang];
            for (var i = 0; i < ngang; i++) gang[i] = r.ReadUInt32();
            var ninv = r.ReadUInt16();
            var inv = new (uint, int)[ninv];
            for (var i = 0; i < ninv; i++)
            {
                var uid = r.ReadUInt32();
                var n = r.ReadUInt16();
                inv[i] = (uid, n);
            }

            var quest = r.ReadUInt32();
            var hairStyle = r.ReadByte();
            var facialHair = r.ReadByte();
            var dyes = new string[r.ReadByte()];
            for (var i = 0; i < dyes.Length; i++)
            {
                var namelen2 = r.ReadByte();
                dyes[i] = Encoding.UTF8.GetString(r.ReadBytes(namelen2), 0, namelen2);
            }

            var faces = new uint[r.ReadByte()];
            for (var i = 0; i < faces.Length; i++) faces[i] = r.ReadUInt32();

            var placelen = r.ReadByte();
            var place = Encoding.UTF8.GetString(r.ReadBytes(placelen), 0, placelen);
            var looks = ReadLooks(r);
            // When the following flag is clear, partner X goes in as -1 in place of the value
            // read; Y and Z pass through either way.
            return (new CoopHeroKit.Kit(blade, female, heroMana, heroHealth, renown, following ? partnerX : -1f,
                partnerY, partnerZ, worn, gang, inv, name, gold, morphs, tints, henchman, heroX, heroY, heroZ,
                meleeId, rangedId, quest, hairStyle, facialHair, dyes, faces, place, looks.Worn, looks.Scars), version);
        }

        catch (EndOfStreamException) { return null; }
        catch (IOException) { return null; }
        catch (ArgumentException) { return null; }
    }

    /// <summary>
    /// The worn dyes and the scars, after <see cref="LooksMagic"/>. A copy without that
    /// block, or one cut short inside it, reads as none.
    /// </summary>
    private static (Fable2Bridge.WornDye[] Worn, Fable2Bridge.Scar[] Scars) ReadLooks(BinaryReader r)
    {
        static Fable2Bridge.SlotDye? ReadSlot(BinaryReader v)
        {
            var slot = v.ReadByte();
            var kind = v.ReadByte();
            var dye = v.ReadByte();
            var power = v.ReadSingle();
            // A non-finite power drops that slot as though its present bit were clear. Its bytes
            // are still consumed.
            return float.IsFinite(power) ? new Fable2Bridge.SlotDye(slot, kind, dye, power) : null;
        }
        var none = (Worn: Array.Empty<Fable2Bridge.WornDye>(), Scars: Array.Empty<Fable2Bridge.Scar>());
        var tail = r.BaseStream;
        // A copy that ends with the place name has no looks block and reads as none. So does one
        // whose next word is not the magic.
        if (tail.Length - tail.Position < 4 || r.ReadUInt32() != LooksMagic) return none;
        // A cut inside the block drops everything read from it, dyes included.
        try
        {
            var dyes = new System.Collections.Generic.List<Fable2Bridge.WornDye>();
            var count = r.ReadUInt16();
            for (var i = 0; i < count; i++)
            {
                var uid = r.ReadUInt32();
                var present = r.ReadByte();
                var first = (present & 1) == 0 ? null : ReadSlot(r);
                var second = (present & 2) == 0 ? null : ReadSlot(r);
                // Entries with uid 0 are still read through so the stream stays aligned, then
                // dropped, as are entries with no usable slot.
                if (uid == 0) continue;
                if (first is { } || second is { })
                    dyes.Add(new Fable2Bridge.WornDye(uid, first, second));
            }

            var scars = new System.Collections.Generic.List<Fable2Bridge.Scar>();
            var scarCount = r.ReadByte();
            for (var i = 0; i < scarCount; i++)
            {
                var uid = r.ReadUInt32();
                var slot = r.ReadUInt32();
                var set = r.ReadByte() != 0;
                // A scar needs a nonzero uid and slot; the set byte is read either way.
                if (uid != 0 && slot != 0 ) scars.Add(new Fable2Bridge.Scar(uid, slot, set));
            }
        return (dyes.ToArray(), scars.ToArray());
        }

        catch (EndOfStreamException) { return none; }
    }

    /// <summary>
    /// The copy <see cref="Deserialize"/> reads: the magic, the version, the flags (female, has
    /// looks, known), the name, the hero's numbers and lists, the dog, then the looks block.
    /// Each list is cut to what its count field can hold.
    /// </summary>
    public static byte[] Serialize(in CoopHeroKit.Kit kit, uint version)
    {
        using var ms = new MemoryStream();
        using var w = new BinaryWriter(ms, Encoding.UTF8, leaveOpen: true);
        static void Text(BinaryWriter w, byte[] bytes)
        {
            var length = Math.Min(bytes.Length, byte.MaxValue);
            w.Write((byte)length);
            w.Write(bytes, 0, length);
        }
        w.Write(Magic);
        w.Write(version);
        w.Write((byte)((kit.Female ? 1 : 0) | (kit.Strength >= 0f ? 2 : 0) | (kit.Known ? 4 : 0)));
        Text(w, NameBytes(kit.Name ?? string.Empty));
        w.Write(kit.Face);
        w.Write(kit.Fat);
        w.Write(kit.Height);
        w.Write(kit.Tan);
        w.Write(kit.Strength);
        w.Write(kit.Skill);
        w.Write(kit.Will);
        w.Write(kit.Morality);
        w.Write(kit.Purity);
        w.Write(kit.Money);
        w.Write(kit.Renown);
        var abilities = kit.AbilityLevels ?? Array.Empty<int>();
        w.Write((byte)Math.Min(abilities.Length, byte.MaxValue));
        for (var i = 0; i < Math.Min(abilities.Length, byte.MaxValue); i++) w.Write(abilities[i]);
        foreach (var list in new[] { kit.Experience ?? Array.Empty<float>(), kit.TotalExperience ?? Array.Empty<float>() })
        {
            w.Write((byte)Math.Min(list.Length, byte.MaxValue));
            for (var i = 0; i < Math.Min(list.Length, byte.MaxValue); i++) w.Write(list[i]);
        }
        w.Write(kit.MeleeId);
        w.Write(kit.RangedId);
        var worn = kit.Worn ?? Array.Empty<uint>();
        w.Write((ushort)Math.Min(worn.Length, ushort.MaxValue));
        for (var i = 0; i < Math.Min(worn.Length, ushort.MaxValue); i++) w.Write(worn[i]);
        var inventory = kit.Inventory ?? Array.Empty<(uint Record, int Count)>();
        w.Write((ushort)Math.Min(inventory.Length, ushort.MaxValue));
        for (var i = 0; i < Math.Min(inventory.Length, ushort.MaxValue); i++)
        {
            w.Write(inventory[i].Record);
            w.Write((ushort)Math.Clamp(inventory[i].Count, 0, ushort.MaxValue));
        }
        w.Write(kit.DogDefinition);
        w.Write((byte)Math.Clamp(kit.DogSearching, 0, byte.MaxValue));
        w.Write((byte)Math.Clamp(kit.DogCombat, 0, byte.MaxValue));
        var tricks = kit.DogTricks ?? Array.Empty<string>();
        w.Write((byte)Math.Min(tricks.Length, byte.MaxValue));
        for (var i = 0; i < Math.Min(tricks.Length, byte.MaxValue); i++) Text(w, Encoding.UTF8.GetBytes(tricks[i] ?? string.Empty));
        var dogWorn = kit.DogWorn ?? Array.Empty<uint>();
        w.Write((byte)Math.Min(dogWorn.Length, byte.MaxValue));
        for (var i = 0; i < Math.Min(dogWorn.Length, byte.MaxValue); i++) w.Write(dogWorn[i]);
        Text(w, Encoding.UTF8.GetBytes(kit.DogName ?? string.Empty));
        w.Write(LooksMagic);
        var dyes = kit.WornDyes ?? Array.Empty<Fable2Bridge.WornDye>();
        w.Write((ushort)Math.Min(dyes.Length, ushort.MaxValue));
        for (var i = 0; i < Math.Min(dyes.Length, ushort.MaxValue); i++)
        {
            w.Write(dyes[i].Record);
            w.Write((byte)((dyes[i].Primary is null ? 0 : 1) | (dyes[i].Secondary is null ? 0 : 2)));
            foreach (var slot in new[] { dyes[i].Primary, dyes[i].Secondary })
            {
                if (slot is not { } dye) continue;
                w.Write(dye.Red);
                w.Write(dye.Green);
                w.Write(dye.Blue);
                w.Write(dye.Brightness);
            }
        }
        var scars = kit.Scars ?? Array.Empty<Fable2Bridge.Scar>();
        w.Write((byte)Math.Min(scars.Length, byte.MaxValue));
        for (var i = 0; i < Math.Min(scars.Length, byte.MaxValue); i++)
        {
            w.Write(scars[i].Area);
            w.Write(scars[i].Record);
            w.Write((byte)(scars[i].Permanent ? 1 : 0));
        }
        w.Flush();
        return ms.ToArray();
    }

    /// <summary>
    /// The name as UTF-8, cut on a character boundary rather than at 48 bytes flat: a
    /// naive cut leaves a lone lead byte, and the name round-trips ruined.
    /// </summary>
    private static byte[] NameBytes(string name)
    {
        var utf8 = Encoding.UTF8.GetBytes(name);
        if (utf8.Length <= NameLimit) return utf8;
        // Steps back over continuation bytes (10xxxxxx) so the cut lands on a lead byte, which is
        // dropped with its character. utf8[NameLimit] exists because the array is longer. Example:
        // a two-byte character at bytes 47 and 48 gives a cut of 47, keeping 47 bytes.
        var cut = NameLimit;
        while (cut > 0 && (utf8[cut] & 0xC0) == 0x80) cut--;
        return utf8.AsSpan(0, cut).ToArray();
    }
}
