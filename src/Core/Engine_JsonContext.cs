/*
 * Supplies compile-time generated System.Text.Json metadata for the pad frame and shadow bake
 * manifest types, so they serialize without runtime reflection.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Peldelix.Core;

[JsonSerializable(typeof(Peldelix.Game.GameDebugServer.PadFrame))]
[JsonSerializable(typeof(Peldelix.Lighting.Engine_LevelShadowPrebuild.ShadowBakeManifest))]
internal sealed partial class Engine_JsonContext : JsonSerializerContext
{
    /// <summary>
    /// A single shared instance that writes indented JSON, unlike the generated Default instance.
    /// </summary>
    public static Engine_JsonContext Indented { get; } = new Engine_JsonContext(new JsonSerializerOptions { WriteIndented = true });
}
