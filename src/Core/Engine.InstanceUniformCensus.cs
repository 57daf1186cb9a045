using System.Collections.Generic;
using Godot;

namespace Peldelix.Core;

/// <summary>
/// How full the shared instance-uniform buffer is: the geometry instances that
/// carry instance shader parameters, set against the slots the buffer holds.
/// </summary>
public static class Engine_InstanceUniformCensus
{
    public const int SlotsPerInstance = 16;

    /// <summary>
    /// Slots in the global shader variable buffer, read from the project
    /// setting with its overrides.
    /// </summary>
    public static int Capacity()
    {
        // The buffer size setting counts slots, and each instance takes SlotsPerInstance of them.
        // For example, 65536 slots / 16 = 4096 instances. Integer division drops any remainder.
        return ProjectSettings
            .GetSettingWithOverride("rendering/limits/global_shader_variables/buffer_size")
            .AsInt32() / SlotsPerInstance;
    }

    /// <summary>
    /// Geometry instances whose geometry reads instance uniforms, grouped the
    /// way Engine.DrawCensus groups them: plain instances by owner, batched
    /// instances per owner.
    /// </summary>
    public static Dictionary<string, object> Describe(Node root)
    {
        // This one map is shared by every OwnerOf call in this pass, so it is created outside the
        // loop.
        Dictionary<ulong, string> noted = new Dictionary<ulong, string>();
        // Rows stay sorted by key with the default string comparer, so the output order is the
        // same each run.
        System.Collections.Generic.SortedDictionary<string, int> rows = new();
        int carrying = 0;
        int considered = 0;

        // owned: false also finds nodes that have no owner, such as ones added at run time.
        foreach (Node found in root.FindChildren(
            "*",
            nameof(GeometryInstance3D),
            recursive: true,
            owned: false
        ))
        {
            if (found is not GeometryInstance3D geometry)
            {
                continue;
            }
            considered++;

            Godot.Collections.Array<Godot.Collections.Dictionary> parameters = RenderingServer
                .InstanceGeometryGetShaderParameterList(geometry.GetInstance());
            // A node with no instance shader parameters still counts in geometryNodes but not in
            // instances.
            if (parameters.Count == 0)
            {
                continue;
            }
            carrying++;

            string key = Engine_DrawCensus.OwnerOf(geometry, noted)
                + (geometry is MultiMeshInstance3D ? " batch" : "");
            rows[key] = rows.GetValueOrDefault(key) + 1;
        }

        List<Dictionary<string, object>> groups = new List<Dictionary<string, object>>();
        foreach (var (name, instances) in rows)
        {
            groups.Add(new Dictionary<string, object>
            {
                ["name"] = name,
                ["instances"] = instances,
            });
        }

        return new Dictionary<string, object>
        {
            ["instances"] = carrying,
            ["capacity"] = Capacity(),
            ["geometryNodes"] = considered,
            ["rows"] = groups,
        };
    }
}
