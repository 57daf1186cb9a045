/*
 * Holds what a parsed effect bank yields: header values, materials, systems, entity types kept in
 * one list per kind, and effect collections. The dictionaries map an id to an index into the
 * matching list, so a lookup works only when the list and the dictionary were filled together.
 * Entity adds a step: its reference also stores a type id, which selects the list to index.
 */
using System.Collections.Generic;

namespace Peldelix.Fx.Xex;

/// <summary>
/// Parsed .xex effect bank: header values, section parameters and offsets,
/// materials, systems, entity types of every kind and effect collections,
/// with lookups by id.
/// </summary>
public sealed class XexBank
{
    public bool Ok;
    public string Error = string.Empty;
    public uint BankVersion;

    // HEADER .....
    public bool HadHeaderMarker, Fable3Layout;
    public uint HeaderFlag;
    public float GlobalFloat;
    public uint Section2Param, Section3Param, Section4Param, Section5Version;
    public int Section2Offset, Section3Offset, Section4Offset, Section5Offset, EndOffset;

    // SYSTEM .....
    public List<XexMaterial> Materials = new();
    public List<XexSystemDef> Systems = new();

    // ENTITY .....
    public List<XexStandardEmitterType> StdEmitters = new();
    public List<XexSplineEmitterType> SplineEmitters = new();
    public List<XexSplineEntityType> SplineEntities = new();
    public List<XexOrbitalEntityType> Orbitals = new();
    public List<XexAttractorEntityType> Attractors = new();
    public List<XexPointLightEntityType> PointLights = new();
    public List<XexSpotLightEntityType> SpotLights = new();
    public List<XexRootEntityType> Roots = new();

    /// <summary>Id to index lookups.</summary>
    public Dictionary<uint, int> MaterialById = new(), SystemById = new(), EffectById = new();
    public Dictionary<uint, XexEntityRef> EntityById = new();
    public List<XexEntityRef> EntityOrder = new();

    // XED .....
    public List<XexEffectCollection> Effects = new();

    public XexEntityType? Entity(uint id)
    {
        if (!EntityById.TryGetValue(id, out var r)) return null;
        // Type ids 1, 2 and any above 9 have no list here and give null, as does an unknown id; a
        // stale index throws from the list indexer.
        return r.TypeId switch
        {
            0 => StdEmitters[r.Index],
            3 => Orbitals[r.Index],
            4 => Attractors[r.Index],
            5 => SplineEntities[r.Index],
            6 => Roots[r.Index],
            7 => PointLights[r.Index],
            8 => SpotLights[r.Index],
            9 => SplineEmitters[r.Index],
            _ => null,
        };
    }

    /// <summary>
    /// An unknown id gives null rather than throwing.
    /// </summary>
    public XexSystemDef? System(uint id) =>
        SystemById.TryGetValue(id, out var i) ? Systems[i] : null;

    public XexEffectCollection? Effect(uint id) =>
        EffectById.TryGetValue(id, out var i) ? Effects[i] : null;
}
