using System;
using System.Collections.Generic;

namespace Peldelix.Ui;

/// <summary>
/// The guest's elements, held as a by-name tree under the presentation file they came from,
/// with no Godot handle anywhere near it.
///
/// A headless handle names an element id. The id is mapped to an element of the presentation's
/// parsed document by walking the ids as they were created. Element 0 is the root. Every other
/// id was created under a recorded parent with a recorded name. The n-th creation of a name
/// under a parent takes the n-th child of that name in the file.
/// </summary>
public sealed class Engine_UiHeadlessElements
{
    /// <summary>
    /// A headless handle is marked by the top bit of the guest word.
    /// </summary>
    public const uint HeadlessOrdinal = 0x8000_0000u;

    /// <summary>The marker's bit, for callers that must ask without naming the number.</summary>
    public static bool IsHeadless(uint ordinalWord) => (ordinalWord & HeadlessOrdinal) != 0;

    /// <summary>An element id's recorded parent id and name hash for a presentation, or
    /// false where none is recorded.</summary>
    public delegate bool ElementSource(uint presentation, uint serial, uint id,
        out uint parentId, out uint nameHash);

    /// <summary>
    /// One entry per presentation address, rebuilt whenever that address's serial changes.
    /// </summary>
    private readonly Dictionary<uint, Presentation> _byAddress = new();
    private readonly Func<uint, uint, string?> _fileOf;       // presentation, serial → file path
    private readonly ElementSource _elementOf;
    private readonly Func<string, Engine_BgfDocument?> _documentOf;  // file path → parsed document
    private readonly Action<string> _log;

    public Engine_UiHeadlessElements(
        Func<uint, uint, string?> fileOf,
        ElementSource elementOf,
        Func<string, Engine_BgfDocument?> documentOf,
        Action<string> log)
    {
        _fileOf = fileOf;
        _elementOf = elementOf;
        _documentOf = documentOf;
        _log = log;
    }

    /// <summary>
    /// The guest handle's element, or <c>false</c> where the presentation's file does not
    /// resolve or has no elements, or the handle names no element. An unresolved id is logged
    /// once with the reason.
    /// </summary>
    public bool TryResolve(uint presentation, uint serial, uint ordinalWord, bool timelineOwner,
        out uint rootHash, out int ordinal)
    {
        rootHash = 0;
        ordinal = -1;
        Presentation? held = Held(presentation, serial);
        Engine_BgfDocument? document = held?.Document;
        if (document is not { Elements.Length: > 0 }) return false;
        // Clears the headless marker, leaving the element id. Id 0 is the root.
        uint id = ordinalWord & 0x7FFF_FFFFu;
        int found = OrdinalOf(presentation, held!, document, id, 0);
        // A timeline's owner is the nearest component at or above the element; where there is
        // none above it, the owner does not resolve.
        if (found >= 0 && timelineOwner)
        {
            // The element itself counts if it is a component. Climbing past the root's negative
            // parent ends with found below 0.
            while (found >= 0 && !document.Elements[found].IsComponent)
            {
                found = document.Elements[found].ParentOrdinal;
            }
        }
        if (found < 0)
        {
            // Timeline-owner lookups are keyed with the top bit set, which the masked id never
            // uses. So one id can be logged once per mode.
            if (held!.Unresolved.Add(id | (timelineOwner ? 0x8000_0000u : 0u)))
            {
                _log($"Peldelix headless elements: id {id} of 0x{presentation:X8} ({held.File}) is " +
                     $"not in the {(timelineOwner ? "file under a component" : "file")} — {WhyUnresolved(presentation, held, document, id)}");
            }
            return false;
        }
        // The hash is always that of the file's root, whichever element was found.
        rootHash = document.Elements[0].NameHash;
        ordinal = found;
        return true;
    }

    /// <summary>
    /// Why an id has no file element: either no record was given for it, or the name it was
    /// created with is not a child of the parent its record resolves to.
    /// </summary>
    private string WhyUnresolved(uint presentation, Presentation held, Engine_BgfDocument document, uint id)
    {
        if (!Made(presentation, held, id, out uint recordedParent, out uint name, out _))
        {
            return "the guest never stated it; its statements are dropped";
        }
        // The recorded parent is resolved the same way, recursively.
        int under = OrdinalOf(presentation, held, document, recordedParent, 0);
        return under < 0
            ? $"named 0x{name:X8} under id {recordedParent}, which is not in the file either; its statements are dropped"
            : $"named 0x{name:X8} under file element #{under} (0x{document.Elements[under].NameHash:X8}), " +
              "which has no child of that name: child-by-name answers 0 on a loaded tree, so the " +
              "original's writes reached no element; its statements are dropped";
    }

    /// <summary>
    /// A presentation's file resolved and parsed, or <c>null</c> where the file does not
    /// resolve. Re-resolved when the handle's serial changes.
    /// </summary>
    private Presentation? Held(uint presentation, uint serial)
    {
        // Only a matching serial reuses the entry. A new serial starts with empty ordinals,
        // records and logged ids.
        if (_byAddress.TryGetValue(presentation, out Presentation? held) && held.Serial == serial)
        {
            return held;
        }
        held = new Presentation { Serial = serial };
        string? file = _fileOf(presentation, serial);
        // An unnamed file is not cached, so the next call asks for it again.
        if (file == null)
        {
            return null;
        }
        held.File = file;
        held.Document = _documentOf(file);
        // A file that does not read is still cached, so it is logged and read only once per
        // serial.
        if (held.Document == null)
        {
            _log($"Peldelix headless elements: 0x{presentation:X8} serial {serial} names '{file}', " +
                 "which does not read");
        }
        else
        {
            BgfElement[] all = held.Document.Elements;
            held.Children = new List<int>[all.Length];
            for (int i = 0; i < all.Length; i++)
            {
                held.Children[i] = new List<int>();
            }
            // Children are added in ascending ordinal, so each list is in file order. Sibling
            // ranks count in that order.
            for (int i = 0; i < all.Length; i++)
            {
                int parent = all[i].ParentOrdinal;
                // Parents outside the document, such as the root's negative one, are left out.
                if (parent >= 0 && parent < all.Length)
                {
                    held.Children[parent].Add(i);
                }
            }
        }
        _byAddress[presentation] = held;
        return held;
    }

    /// <summary>
    /// An id's record — (parent id, name hash, rank among same-named siblings under that
    /// parent). Records are fetched in id order up to the id asked for, so the running count per
    /// (parent, name) is the sibling rank.
    /// </summary>
    private bool Made(uint presentation, Presentation held, uint id,
        out uint parentId, out uint nameHash, out int rank)
    {
        // Records are fetched lazily and in order, from id 1 up to the id asked for, so Made[id -
        // 1] is that id's record. At most 1,048,576 are fetched, so higher ids never resolve.
        while (held.Made.Count < id && held.Made.Count < 1_048_576)
        {
            uint next = (uint)held.Made.Count + 1;
            if (_elementOf(presentation, held.Serial, next, out uint parent, out uint name))
            {
                // Created in id order, so a name's earlier occurrences are already counted: the
                // running per-(parent, name) index IS the sibling rank.
                held.SameName.TryGetValue((parent, name), out int nth);
                held.SameName[(parent, name)] = nth + 1;
                held.Made.Add((parent, name, nth));
            }
            else
            {
                // A missing record still takes a slot, keeping indices aligned with ids. It adds
                // to no sibling count.
                held.Made.Add((0, 0, -1));
            }
        }
        parentId = 0;
        nameHash = 0;
        rank = -1;
        // Id 0 is the root and has no record.
        if (id == 0 || id > held.Made.Count) return false;
        (uint madeParent, uint madeName, int madeRank) = held.Made[(int)id - 1];
        parentId = madeParent;
        nameHash = madeName;
        rank = madeRank;
        return rank >= 0;
    }

    /// <summary>
    /// An element id's ordinal in the presentation's document, found by the ids as they were
    /// created: id 0 is the root, and every other id takes the child of its recorded parent
    /// whose name matches, at its sibling rank.
    /// </summary>
    private int OrdinalOf(uint presentation, Presentation held, Engine_BgfDocument document, uint id, int depth)
    {
        if (id == 0) return 0;
        // Only successful lookups are cached. Failures are worked out again each time, reusing the
        // fetched records.
        if (held.Ordinals.TryGetValue(id, out int found)) return found;
        // The depth limit stops a parent chain that loops or runs deeper than 256 levels.
        if (depth > 256 || !Made(presentation, held, id, out uint parentId, out uint nameHash, out int rank))
        {
            return -1;
        }
        int parentOrdinal = OrdinalOf(presentation, held, document, parentId, depth + 1);
        int result = -1;
        if (parentOrdinal >= 0)
        {
            // An id made directly under the root with the root's own name maps to the root itself,
            // whatever its rank.
            if (parentId == 0 && document.Elements[0].NameHash == nameHash)
            {
                result = 0;
            }
            else
            {
                // Only same-named children are counted, so rank n picks the n-th match in file
                // order.
                int seen = 0;
                foreach (int child in held.Children[parentOrdinal])
                {
                    if (document.Elements[child].NameHash == nameHash)
                    {
                        if (seen++ == rank)
                        {
                            result = child;
                            break;
                        }
                    }
                }
            }
        }
        if (result >= 0)
        {
            held.Ordinals[id] = result;
        }
        return result;
    }

    // ---- the presentation's file -------------------------------

    private sealed class Presentation
    {
        public uint Serial;
        public Engine_BgfDocument? Document;
        public string File = string.Empty;
        /// <summary>
        /// Stays empty until a document reads.
        /// </summary>
        public List<int>[] Children = Array.Empty<List<int>>();
        public readonly Dictionary<uint, int> Ordinals = new();
        public readonly HashSet<uint> Unresolved = new();
        /// <summary>Per element id, in creation order: (recorded parent id, name hash, sibling
        /// rank among created siblings naming the same hash under the same parent) —
        /// rank −1 where no record was given.</summary>
        public readonly List<(uint parent, uint name, int rank)> Made = new();
        /// <summary>Running (parent, name hash) → how many have been created, folded in as ids
        /// are walked.</summary>
        public readonly Dictionary<(uint parent, uint name), int> SameName = new();
    }
}
