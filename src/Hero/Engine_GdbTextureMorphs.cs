using System.Collections.Generic;
using Godot;
using Peldelix.Gdb;

namespace Peldelix.Hero;

/// <summary>
/// The game database's texture morphs: for each, the morph type it weighs in with, the original
/// texture, the texture laid over or swapped for it, its layer and its blend.
/// </summary>
public static class Engine_GdbTextureMorphs
{
    /// <summary>
    /// Every texture morph the views hold. The database names of the texture-morph records'
    /// fields (the list a record keeps them in, the original and morph textures, the layer and the
    /// blend) are not known, so no record can be read as one: the table is empty, and every
    /// material keeps its own textures, as with no database.
    /// </summary>
    public static List<TextureMorphPair> Build(GdbMulti multi)
    {
        GD.Print("[morph] texture morphs: the database field names of the texture-morph records are not known; "
            + "no texture morph is read");
        return new List<TextureMorphPair>();
    }
}
