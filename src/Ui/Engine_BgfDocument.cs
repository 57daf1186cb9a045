using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Peldelix.Core;

namespace Peldelix.Ui
{
    /// <summary>
    /// Engine_BgfDocument. Loads a .bgf (AnarkBGF) document:
    ///
    ///   file  :=  header(32)  container(memory_count[19] + extra words)
    ///             string[]  element[]  contract[]  animation[]
    ///             logic  params  slide[]        [EOF]
    ///
    /// Each section after the header starts with its u32 byte size.
    ///
    /// Nothing here writes a file. SetSceneSlide only switches the in-memory
    /// playback state that a viewer shows.
    /// </summary>
    public sealed class Engine_BgfDocument
    {
        public const string MagicText = "AnarkBGF";
        public const int SectionsStart = 32;
        public const int MemoryCountCount = 19;

        public bool BigEndian;
        public int Version;
        public int CanvasWidth;
        public int CanvasHeight;
        public byte[] Header = new byte[32];
        public uint[] MemoryCounts = Array.Empty<uint>();
        public uint[] MemoryExtra = Array.Empty<uint>();
        public int AnimationSectionSize;
        // Animation records: a 12-byte header (4+4+1+1+2) followed by
        // 24-byte keys. Left empty when the section walk does not fit
        // exactly; the raw section is then kept in AnimationRaw.
        public BgfAnimation[] Animations = Array.Empty<BgfAnimation>();
        public byte[] AnimationRaw;
        public byte[] LogicSection = Array.Empty<byte>();  // opaque
        public byte[] ParamsSection = Array.Empty<byte>();

        public string[] Strings = Array.Empty<string>();
        public BgfElement[] Elements = Array.Empty<BgfElement>();
        public BgfContract[] Contracts = Array.Empty<BgfContract>();

        /// <summary>
        /// Slides, memory_count[14] of them, each owned by one element.
        /// SLIDE_&lt;n&gt; targets the nth non-master slide of its owner, in
        /// file order; masters are never numbered.
        /// </summary>
        public BgfSlide[] Slides = Array.Empty<BgfSlide>();

        public BgfSlideState SlideState = BgfSlideState.Empty;

        internal Dictionary<int, List<BgfSlide>> SlidesByOwner;

        /// <summary>
        /// The scene owner (element 0): SetSceneSlide switches only its
        /// numbered slides.
        /// </summary>
        public const int SceneOwnerElement = 0;

        // Grouped once on demand, and rebuilt only when Slides is
        // replaced: the choosers below are called once per owner, so
        // regrouping there would be repeated work.
        private sealed class SlideGroup
        {
            public int Owner;
            public BgfSlide Master;
            public BgfSlide[] Owned = Array.Empty<BgfSlide>();
            public BgfSlide[] Numbered = Array.Empty<BgfSlide>();
        }

        private sealed class SlideGrouping
        {
            public BgfSlide[] From = Array.Empty<BgfSlide>();
            public int[] Owners = Array.Empty<int>();
            public string[] Names = Array.Empty<string>();
            public SlideGroup[] Groups = Array.Empty<SlideGroup>();
            public Dictionary<int, SlideGroup> ByOwner = new Dictionary<int, SlideGroup>();
        }

        private SlideGrouping _grouping;

        /// <summary>
        /// Per-element active flags of the current slide state.
        /// </summary>
        public bool[] MasterActive { get { return SlideState.Active; } }

        public static Engine_BgfDocument Load(string path)
        {
            return Parse(File.ReadAllBytes(path));
        }

        public static Engine_BgfDocument Parse(byte[] d)
        {
            // A first byte of 1 selects big-endian for every later read; any other value reads
            // little-endian. A file under 32 bytes fails with range exceptions from the reads
            // below rather than InvalidDataException.
            var doc = new Engine_BgfDocument { BigEndian = d[0] == 1 };
            var r = new Reader(d, doc.BigEndian);

            if (Encoding.ASCII.GetString(d, 6, 8) != MagicText)
                throw new InvalidDataException("bgf: bad magic, expected AnarkBGF");

            r.Pos = 14;
            doc.Version = checked((int)r.U32());
            if (doc.Version != 3)
                throw new InvalidDataException($"bgf: unsupported version {doc.Version}");

            r.Pos = 22;
            doc.CanvasWidth = r.U16();
            doc.CanvasHeight = r.U16();
            doc.Header = d.AsSpan(0, SectionsStart).ToArray();

            // Container: u32 section size, memory_count[19], then any
            // remaining u32 words up to the section end.
            r.Pos = SectionsStart;
            int sizeSection = checked((int)r.U32());
            int sectionEnd = r.Pos + sizeSection;

            doc.MemoryCounts = new uint[MemoryCountCount];
            for (int i = 0; i < MemoryCountCount; i++)
                doc.MemoryCounts[i] = r.U32();
            // Words left after memory_count[19]: an 84-byte section leaves 8 bytes, so two extra
            // words; a remainder under 4 bytes is skipped by the jump to sectionEnd.
            doc.MemoryExtra = new uint[Math.Max(0, (sectionEnd - r.Pos) / 4)];
            for (int i = 0; i < doc.MemoryExtra.Length; i++)
                doc.MemoryExtra[i] = r.U32();
            r.Pos = sectionEnd;

            // The element count is the sum of slots 0 and 1. A checked cast throws
            // OverflowException, not InvalidDataException, for a count of 2^31 or more.
            int elementCount = checked((int)(doc.MemoryCounts[0] + doc.MemoryCounts[1]));
            int stringCount = checked((int)doc.MemoryCounts[6]);
            int contractCount = checked((int)doc.MemoryCounts[3]);

            // String pool: u32 length-prefixed strings, decoded as UTF-8.
            int stringsEnd = checked((int)r.U32());
            int stringsBound = r.Pos + stringsEnd;
            // Only the 4-byte length prefixes are checked against the file; a string length past
            // the end makes GetString throw ArgumentOutOfRangeException.
            ExpectRoom(stringCount, 4, r.Pos, d.Length, "String");
            doc.Strings = new string[stringCount];
            for (int i = 0; i < stringCount; i++)
            {
                int len = checked((int)r.U32());
                doc.Strings[i] = Encoding.UTF8.GetString(d, r.Pos, len);
                r.Pos += len;
            }
            // Every section must be consumed exactly; extra or missing bytes between records
            // throw.
            Expect(r.Pos, stringsBound, "String");

            // Element pool: 14-byte header (u32 name_hash, u32 parent
            // ordinal, u32 object id, u8 type, u8 flags), components
            // add u8 pad + u32 extra, then attribute pool: u32 count,
            // 8 bytes apiece.
            int elementEnd = checked((int)r.U32());
            int elementBound = r.Pos + elementEnd;
            // 18 bytes is the fixed 14-byte header plus the attribute count; component bytes are
            // not included.
            ExpectRoom(elementCount, 18, r.Pos, d.Length, "Element");
            doc.Elements = new BgfElement[elementCount];
            for (int i = 0; i < elementCount; i++)
            {
                var e = new BgfElement
                {
                    NameHash = r.U32(),
                    ParentOrdinal = (int)r.U32(),
                    ObjectId = r.U32(),
                };
                e.Type = (BgfElementType)d[r.Pos++];
                e.Flags = d[r.Pos++];
                if (e.IsComponent)
                {
                    e.ComponentPad = d[r.Pos++];
                    e.ComponentExtra = r.U32();
                }
                int count = checked((int)r.U32());
                ExpectRoom(count, 8, r.Pos, d.Length, "Attribute");
                var attrs = new BgfAttribute[count];
                for (int a = 0; a < count; a++)
                    attrs[a] = ReadAttribute(ref r);
                e.Attributes = attrs;
                doc.Elements[i] = e;
            }
            Expect(r.Pos, elementBound, "Element");

            // Contract pool: u32 element ordinal, u32 count, then u32 string
            // indices.
            int contractEnd = checked((int)r.U32());
            int contractBound = r.Pos + contractEnd;
            ExpectRoom(contractCount, 8, r.Pos, d.Length, "Contract");
            doc.Contracts = new BgfContract[contractCount];
            for (int c = 0; c < contractCount; c++)
            {
                var contract = new BgfContract { ElementOrdinal = (int)r.U32() };
                int nameCount = checked((int)r.U32());
                ExpectRoom(nameCount, 4, r.Pos, d.Length, "Contract name");
                contract.Names = new string[nameCount];
                contract.NameIndices = new int[nameCount];
                for (int n = 0; n < nameCount; n++)
                {
                    int idx = (int)r.U32();
                    contract.NameIndices[n] = idx;
                    // An index out of range, including a value above int.MaxValue that the
                    // unchecked cast makes negative, gives an empty name, while NameIndices keeps
                    // the raw value.
                    contract.Names[n] = idx >= 0 && idx < doc.Strings.Length
                        ? doc.Strings[idx] : string.Empty;
                }
                doc.Contracts[c] = contract;
            }
            Expect(r.Pos, contractBound, "Contract");

            // Animation section: the record count is the first memory count
            // for which 12 * count + 24 * (some memory count) equals the
            // section size. The walk must then end exactly at the section
            // end; otherwise the raw bytes are kept.
            int animationEnd = checked((int)r.U32());
            int animationBound = r.Pos + animationEnd;
            doc.Animations = Array.Empty<BgfAnimation>();
            doc.AnimationSectionSize = animationEnd;
            // A zero-size section leaves Animations empty and AnimationRaw null.
            if (animationEnd > 0)
            {
                int shapeCount = -1;
                // Slots are tried in index order, and the key count may come from any slot, this
                // one included; the first slot with a nonzero count that fits wins. Example: a
                // 72-byte section and a count of 2 match 12 * 2 + 24 * 2. A match is only a guess,
                // which the walk below confirms.
                for (int slot = 0; slot < doc.MemoryCounts.Length && shapeCount < 0; slot++)
                {
                    for (int key = 0; key < doc.MemoryCounts.Length; key++)
                    {
                        long count = doc.MemoryCounts[slot];
                        long keys = doc.MemoryCounts[key];
                        if (count > 0 && 12L * count + 24L * keys == animationEnd)
                        {
                            shapeCount = (int)count;
                            break;
                        }
                    }
                }
                if (shapeCount > 0)
                {
                    ExpectRoom(shapeCount, 12, r.Pos, d.Length, "Animation");
                    var animations = new BgfAnimation[shapeCount];
                    bool walked = true;
                    for (int a = 0; a < shapeCount; a++)
                    {
                        if (r.Pos + 12 > animationBound) { walked = false; break; }
                        var animation = new BgfAnimation
                        {
                            ElementOrdinal = (int)r.U32(),
                            AttributeId = r.U32(),
                            ActiveOnLoad = d[r.Pos++] == 1,
                            Dynamic = d[r.Pos++] == 1,
                        };
                        int keyCount = r.U16();
                        // Computed in long so that 24 times a key count of up to 65535 cannot
                        // overflow; keys that would cross the bound stop the walk rather than read
                        // into the next section.
                        if (r.Pos + 24L * keyCount > animationBound) { walked = false; break; }
                        animation.Keys = new BgfAnimationKey[keyCount];
                        for (int k = 0; k < keyCount; k++)
                            animation.Keys[k] = new BgfAnimationKey(
                                r.TimeF32(), r.F32(), r.TimeF32(), r.F32(), r.TimeF32(), r.F32());
                        animations[a] = animation;
                    }
                    // Animations is set only when every record fit and the last one ended exactly
                    // at the bound; any shortfall leaves it empty, so AnimationRaw gets the bytes.
                    if (walked && r.Pos == animationBound)
                        doc.Animations = animations;
                }
                if (animationEnd > 0 && doc.Animations.Length == 0)
                    doc.AnimationRaw = d.AsSpan(animationBound - animationEnd, animationEnd).ToArray();
            }
            // Reset to the section end whatever the walk did: a failed or skipped walk leaves Pos
            // mid-section, and the logic section must be read from the bound.
            r.Pos = animationBound;

            int logicSize = checked((int)r.U32());
            // Copied as is; a size that runs past the end of the data throws from AsSpan.
            doc.LogicSection = d.AsSpan(r.Pos, logicSize).ToArray();
            r.Pos += logicSize;

            int paramsSize = checked((int)r.U32());
            doc.ParamsSection = d.AsSpan(r.Pos, paramsSize).ToArray();
            r.Pos += paramsSize;

            // Slide section: u32 section size, then memory_count[14]
            // records: a 16-byte name (trailing NULs trimmed), u32 owning
            // element, u8 flags, u32 start time, u32 end time, then
            // u32 entryCount entries: u32 element ordinal, u8 active flag,
            // u32 command count + 8-byte commands, u32 event count + u16
            // pairs (opcode, animation) apiece.
            int slidesEnd = checked((int)r.U32());
            int slidesBound = r.Pos + slidesEnd;
            int slideCount = checked((int)doc.MemoryCounts[14]);
            // 33 bytes: 16 name, 4 owner, 1 flags, 4 start, 4 end, 4 entry count.
            ExpectRoom(slideCount, 33, r.Pos, d.Length, "Slide");
            doc.Slides = new BgfSlide[slideCount];
            for (int s = 0; s < slideCount; s++)
            {
                var slide = new BgfSlide
                {
                    Name = Encoding.ASCII.GetString(d, r.Pos, 16).TrimEnd('\0'),
                };
                r.Pos += 16;
                slide.OwnerElement = (int)r.U32();
                slide.Flags = d[r.Pos++];
                slide.StartTime = (int)r.U32();
                slide.EndTime = (int)r.U32();
                int entryCount = checked((int)r.U32());
                // 13 bytes: 4 ordinal, 1 flag, 4 command count, 4 event count.
                ExpectRoom(entryCount, 13, r.Pos, d.Length, "Slide entry");
                slide.Entries = new BgfSlideEntry[entryCount];
                for (int e = 0; e < entryCount; e++)
                {
                    int elementOrdinal = (int)r.U32();
                    // Any nonzero byte counts as active here, whereas an animation's two flags
                    // count only the value 1.
                    bool active = d[r.Pos++] != 0;
                    int commandCount = checked((int)r.U32());
                    ExpectRoom(commandCount, 8, r.Pos, d.Length, "Slide command");
                    var commands = commandCount == 0
                        ? Array.Empty<BgfAttribute>() : new BgfAttribute[commandCount];
                    for (int a = 0; a < commandCount; a++)
                        commands[a] = ReadAttribute(ref r);
                    int eventCount = checked((int)r.U32());
                    ExpectRoom(eventCount, 4, r.Pos, d.Length, "Slide event");
                    var activated = eventCount == 0 ? Array.Empty<int>() : new int[eventCount];
                    var events = eventCount == 0
                        ? Array.Empty<BgfAnimationEvent>() : new BgfAnimationEvent[eventCount];
                    for (int a = 0; a < eventCount; a++)
                    {
                        ushort opcode = r.U16();
                        ushort animation = r.U16();
                        events[a] = new BgfAnimationEvent(opcode, animation);
                        // activated stays index-aligned with events; -1 marks an event that is not
                        // a track switched on.
                        activated[a] = events[a].IsTrack && events[a].On
                            ? animation : -1;
                    }
                    slide.Entries[e] = new BgfSlideEntry
                    {
                        ElementOrdinal = elementOrdinal,
                        Active = active,
                        Commands = commands,
                        EventCount = eventCount,
                        ActivatedAnimations = activated,
                        AnimationEvents = events,
                    };
                }
                doc.Slides[s] = slide;
            }
            Expect(r.Pos, slidesBound, "Slide");

            // Initial playback state: every owner's master plus the preview
            // pick among its numbered slides.
            doc.SlideState = doc.ComputeSlideState(null);

            // The whole file must be consumed; on trailing bytes the state computed above is
            // discarded along with the document.
            if (r.Pos != d.Length)
                throw new InvalidDataException(
                    $"bgf: {d.Length - r.Pos} trailing bytes, expected 0");

            return doc;
        }

        /// <summary>
        /// SLIDE_&lt;n&gt; shows the nth numbered slide of the scene owner;
        /// every other owner applies only its master. A number out of range
        /// selects no slide.
        /// </summary>
        public void SetSceneSlide(int sceneSlide)
        {
            // Fetched first so the chooser can look up numbered slides; ComputeSlideState calls
            // Grouped again and gets this same instance unless Slides changed in between.
            var grouping = Grouped();
            SlideState = ComputeSlideState((owner, owned) =>
            {
                // Only the scene owner gets a numbered slide; every other owner returns null and
                // applies only its master, unlike the state built by Parse, which gives them the
                // preview pick.
                if (owner != SceneOwnerElement) return null;
                var numbered = Numbered(grouping, owner);
                // sceneSlide is 1-based: with three numbered slides, 2 picks numbered[1], while 0
                // or 4 leaves the scene owner on its master alone.
                return sceneSlide >= 1 && sceneSlide <= numbered.Length
                    ? numbered[sceneSlide - 1] : null;
            });
        }

        private static readonly uint OpacityId = Engine_GameHash.AttributeId("opacity");
        private static readonly uint PositionXId = Engine_GameHash.AttributeId("position.x");
        private static readonly uint PositionYId = Engine_GameHash.AttributeId("position.y");

        private SlideGrouping Grouped()
        {
            var slides = Slides;
            var cached = _grouping;
            // A cached grouping is reused only if every slide is the same object with the same
            // owner and the same Name reference; a Name reassigned to an equal but new string
            // still forces a rebuild.
            if (cached != null && cached.From.Length == slides.Length)
            {
                // Slides may be replaced by another array of the same
                // length, or a slide's owner or name may change; compare
                // them so a stale grouping is not reused.
                bool same = true;
                for (int i = 0; i < slides.Length && same; i++)
                {
                    var s = slides[i];
                    same = ReferenceEquals(s, cached.From[i])
                        && s.OwnerElement == cached.Owners[i]
                        && ReferenceEquals(s.Name, cached.Names[i]);
                }
                if (same) return cached;
            }
            var grouping = new SlideGrouping
            {
                From = (BgfSlide[])slides.Clone(),
                Owners = new int[slides.Length],
                Names = new string[slides.Length],
            };
            var groups = new List<(SlideGroup Group, List<BgfSlide> Owned)>();
            var groupOf = new Dictionary<int, int>();
            for (int i = 0; i < slides.Length; i++)
            {
                var slide = slides[i];
                grouping.Owners[i] = slide.OwnerElement;
                grouping.Names[i] = slide.Name;
                // Groups keep the order in which each owner first appears in Slides, which is also
                // the apply order when no order is given.
                if (!groupOf.TryGetValue(slide.OwnerElement, out int g))
                {
                    groupOf[slide.OwnerElement] = g = groups.Count;
                    groups.Add((new SlideGroup { Owner = slide.OwnerElement }, new List<BgfSlide>()));
                }
                groups[g].Owned.Add(slide);
            }
            grouping.Groups = new SlideGroup[groups.Count];
            for (int g = 0; g < groups.Count; g++)
            {
                var (group, owned) = groups[g];
                group.Owned = owned.ToArray();
                // Only the first master of an owner is applied; any later master is ignored.
                // Numbered keeps file order, so index n - 1 is SLIDE_<n>.
                group.Master = owned.FirstOrDefault(s => s.IsMaster);
                group.Numbered = owned.Where(s => !s.IsMaster).ToArray();
                grouping.Groups[g] = group;
                grouping.ByOwner[group.Owner] = group;
            }
            _grouping = grouping;
            return grouping;
        }

        private static BgfSlide[] Numbered(SlideGrouping grouping, int owner)
        {
            return grouping.ByOwner.TryGetValue(owner, out var group)
                ? group.Numbered : Array.Empty<BgfSlide>();
        }

        public BgfSlideState ComputeSlideState(Func<int, BgfSlide[], BgfSlide> choose)
        {
            return ComputeSlideState(choose, null, false);
        }

        /// <summary>
        /// Playback semantics, not a read of the file. Element active flags
        /// start from the elements; then, per owner, its master and the
        /// slide chosen for it switch their entries on or off and override
        /// the commanded attributes, and each activated track applies its
        /// last key. choose picks which of an owner's owned slides applies
        /// (null result: none; null chooser: the preview pick). order sorts
        /// the owners, ties by owner ascending, or descending when
        /// ancestorsLast is set. The authored commands in the document are
        /// never modified.
        /// </summary>
        public BgfSlideState ComputeSlideState(
            Func<int, BgfSlide[], BgfSlide> choose,
            Func<int, int> order,
            bool ancestorsLast = false)
        {
            var active = new bool[Elements.Length];
            for (int i = 0; i < Elements.Length; i++)
                active[i] = Elements[i].IsActive;
            // An entry stays null for an element that nothing overrides; Apply creates it on the
            // first write.
            var overrides = new Dictionary<uint, BgfAttribute>[Elements.Length];

            void Apply(BgfSlide s)
            {
                foreach (var e in s.Entries)
                {
                    if (e.ElementOrdinal < 0 || e.ElementOrdinal >= active.Length) continue;
                    // The entry's flag replaces the current one outright, so a later slide can
                    // hide an element that an earlier one showed.
                    active[e.ElementOrdinal] = e.Active;
                    // Commands are applied before the entry's tracks, so a track on the same
                    // element and attribute wins over a command.
                    foreach (var c in e.Commands)
                        (overrides[e.ElementOrdinal] ??=
                            new Dictionary<uint, BgfAttribute>())[c.Id] = c;
                    // Activated tracks apply their last key at once.
                    foreach (var animation in e.ActivatedAnimations ?? Array.Empty<int>())
                    {
                        // A negative index marks an event that is not a track switched on, and is
                        // skipped. The track writes to its own element, which may differ from the
                        // entry's element.
                        if (animation < 0 || animation >= Animations.Length) continue;
                        var a = Animations[animation];
                        if (a.Keys.Length == 0
                            || a.ElementOrdinal < 0 || a.ElementOrdinal >= active.Length)
                            continue;
                        (overrides[a.ElementOrdinal] ??=
                            new Dictionary<uint, BgfAttribute>())[a.AttributeId] =
                            new BgfAttribute(a.AttributeId, BgfValueType.Float,
                                BitConverter.SingleToUInt32Bits(a.Keys[a.Keys.Length - 1].Value), 0);
                    }
                }
            }

            var grouping = Grouped();
            var groups = grouping.Groups;
            if (order != null)
            {
                // Ties in the order value apply by owner ascending, or descending with
                // ancestorsLast, whatever order the groups were built in.
                groups = ancestorsLast
                    ? groups.OrderBy(g => order(g.Owner)).ThenByDescending(group => group.Owner).ToArray()
                    : groups.OrderBy(g => order(g.Owner)).ThenBy(group => group.Owner).ToArray();
            }
            foreach (var group in groups)
            {
                // The master goes first so that the chosen slide overwrites its flags and
                // attributes for the same element; groups applied later overwrite earlier ones the
                // same way, which is why order matters.
                if (group.Master != null) Apply(group.Master);
                var numbered = choose != null
                    ? choose(group.Owner, group.Owned)
                    : PickForPreview(group.Owned);
                if (numbered != null) Apply(numbered);
            }
            return new BgfSlideState(active, overrides);
        }

        /// <summary>
        /// Preview pick among an owner's non-master slides: the one that hides
        /// the fewest elements (opacity at or below 0), then the smallest
        /// total absolute position, then the first in document order.
        /// </summary>
        private BgfSlide PickForPreview(BgfSlide[] owned)
        {
            BgfSlide best = null;
            int bestHidden = int.MaxValue;
            float bestNudge = float.MaxValue;
            foreach (var slide in owned)
            {
                if (slide.IsMaster) continue;
                int hidden = 0;
                float nudge = 0f;
                foreach (var entry in slide.Entries)
                {
                    if (!entry.Active) continue;
                    var values = new Dictionary<uint, float>();
                    foreach (var command in entry.Commands)
                        if (command.Type == BgfValueType.Float)
                            values[command.Id] = command.AsFloat();
                    // A track the entry activates on its own element counts
                    // with its last key.
                    foreach (int index in entry.ActivatedAnimations ?? Array.Empty<int>())
                    {
                        if (index < 0 || index >= Animations.Length
                            || Animations[index].Keys.Length == 0
                            || Animations[index].ElementOrdinal != entry.ElementOrdinal)
                            continue;
                        // A track's last key replaces a command for the same attribute, as in
                        // ComputeSlideState; tracks aimed at another element are not counted here.
                        values[Animations[index].AttributeId] =
                            Animations[index].Keys[Animations[index].Keys.Length - 1].Value;
                    }
                    foreach (var pair in values)
                    {
                        uint id = pair.Key;
                        float value = pair.Value;
                        // An opacity of -0 also counts as hidden; opacity never adds to the nudge.
                        if (id == OpacityId && value <= 0f) hidden++;
                        else if (id == PositionXId || id == PositionYId)
                            nudge += Math.Abs(value);
                    }
                }
                // Strict comparisons keep the earlier slide on a full tie, which gives the
                // document-order rule. Example: hidden 0 with nudge 40 beats hidden 1, and a later
                // hidden 0 with nudge 10 beats that.
                if (hidden < bestHidden || (hidden == bestHidden && nudge < bestNudge))
                { bestHidden = hidden; bestNudge = nudge; best = slide; }
            }
            // Null when the owner has no non-master slide, so only its master applies.
            return best;
        }

        /// <summary>
        /// Reader is a struct, so it is passed by ref: a copy would advance its own Pos, and the
        /// caller would read the same bytes again.
        /// </summary>
        private static BgfAttribute ReadAttribute(ref Reader r)
        {
            // Packed word: bits 0..26 the attribute id, bits 27..29 the value
            // type, bits 30..31 a small flag field; then the payload word.
            uint first = r.U32();
            uint id = r.U32();
            // Example: first = 0x48000005 gives id 5, type 1 and flag 1; the second word is passed
            // on as the payload.
            return new BgfAttribute(
                first & 0x7FFFFFFu,
                (BgfValueType)((first >> 27) & 7),
                id,
                (byte)(first >> 30));
        }

        public string GetName(BgfElement e)
        {
            return e.TryGetAttribute("name", out var a) && a.Type == BgfValueType.String
                ? GetString(a.AsStringIndex()) : string.Empty;
        }

        public string GetString(int index)
        {
            return index >= 0 && index < Strings.Length ? Strings[index] : string.Empty;
        }

        private static void ExpectRoom(int count, long itemSize, int pos, int length, string what)
        {
            // itemSize is a long, so count * itemSize cannot overflow. Only the fixed part of each
            // item is checked, and against the file end rather than the section bound; Expect
            // catches the rest. Example: 3 attributes of 8 bytes with 20 bytes left throws.
            if (count < 0 || count * itemSize > length - pos)
                throw new InvalidDataException(
                    $"bgf: {what} count {count} exceeds the remaining {length - pos} bytes");
        }

        private static void Expect(int actual, int expected, string section)
        {
            if (actual != expected)
                throw new InvalidDataException(
                    $"bgf: {section} section ended at {actual}, expected {expected}");
        }

        // Primitive reads in the document's byte order.
        private struct Reader
        {
            private readonly byte[] _d;
            private readonly bool _be;
            public int Pos;

            public Reader(byte[] d, bool bigEndian)
            {
                _d = d;
                _be = bigEndian;
                Pos = 0;
            }

            public uint U32()
            {
                // AsSpan throws ArgumentOutOfRangeException when fewer than 4 bytes remain, so a
                // short file never reads past its end.
                var s = _d.AsSpan(Pos, 4);
                Pos += 4;
                return _be ? BinaryPrimitives.ReadUInt32BigEndian(s)
                           : BinaryPrimitives.ReadUInt32LittleEndian(s);
            }

            public ushort U16()
            {
                var s = _d.AsSpan(Pos, 2);
                Pos += 2;
                return _be ? BinaryPrimitives.ReadUInt16BigEndian(s)
                           : BinaryPrimitives.ReadUInt16LittleEndian(s);
            }

            public float F32()
            {
                return BitConverter.UInt32BitsToSingle(U32());
            }

            // Keyframe times are stored as u32 frame numbers, not float bit
            // patterns.
            public float TimeF32() { return U32(); }
        }
    }
}
