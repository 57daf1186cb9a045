#nullable enable
using System;
using Godot;
using Peldelix.Host;
using Peldelix.Ui;

namespace Peldelix.Titles.Fable2;

/// <summary>
/// The minimap as mods ask for it (minimap(p) and minimap_point(x, y, z) of the mod host): the
/// current level's minimap record, the asked hero's and the dog's places on it, and any world
/// point projected onto it. Places are in the pause minimap's own units around the centre of its
/// map image; half_size is that image's half size in the pause screen, when the pause root is
/// loaded. Empty, or null for a point, while no level or no minimap record is known.
/// </summary>
public static class Engine_UiMinimapMod
{
    /// <summary>The HUD's texture lookup, which gives mods the map's background texture.</summary>
    public static Func<uint, Texture2D>? ResolveTexture { get; set; }

    /// <summary>The pause presentation's root document, read at call time.</summary>
    public static Func<Engine_UiScreen?>? PauseRoot { get; set; }

    public static Godot.Collections.Dictionary State(uint hero)
    {
        var state = new Godot.Collections.Dictionary();
        if (!TryMap(out string level, out Engine_UiMinimapPage.Info info, out Fable2Bridge.MinimapLive live))
        {
            return state;
        }
        state["level"] = level;
        state["proper"] = info.Proper;
        state["degrees_to_north"] = info.DegreesToNorth;
        state["extent"] = live.Extent;
        if (Engine_UiPauseMinimap.ImageHalfSize(PauseRoot?.Invoke()) is float half)
        {
            state["half_size"] = half;
        }
        if (info.Background != 0 && ResolveTexture?.Invoke(info.Background) is { } background)
        {
            state["texture"] = background;
        }
        if (Engine_UiMinimapPage.Place(info, Vector2.Zero, hero, live.Extent) is Vector2 heroAt)
        {
            state["hero"] = heroAt;
            state["hero_turn"] = Engine_UiPauseMinimap.PlayerTurn(info, hero);
        }
        if (Engine_UiMinimapPage.Place(info, Vector2.Zero, live.Dog, live.Extent) is Vector2 dogAt)
        {
            state["dog"] = dogAt;
        }
        return state;
    }

    public static Vector2? Point(Vector3 world)
        => TryMap(out _, out Engine_UiMinimapPage.Info info, out Fable2Bridge.MinimapLive live) && live.Extent > 0f
            ? Engine_UiMinimapPage.Project(info, Vector2.Zero, world, live.Extent)
            : null;

    private static bool TryMap(out string level, out Engine_UiMinimapPage.Info info, out Fable2Bridge.MinimapLive live)
    {
        level = HostBridge.GetCurrentLevel() is { Level.Length: > 0 } current ? current.Level : string.Empty;
        info = Engine_UiMinimapPage.Resolve(level, HostBridge.GetActiveScenario() ?? string.Empty, "mod");
        live = Fable2Bridge.GetMinimapLive();
        return info is not null;
    }
}
