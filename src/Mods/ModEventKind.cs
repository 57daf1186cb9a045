namespace Peldelix.Mods;

/// <summary>
/// The kinds of the records HostBridge.DrainModEvents hands the mod host: below 256 the kinds of
/// the event catalogue (<see cref="ModApi.Events"/>), from 1000 the host's own records.
/// </summary>
public static class ModEventKind
{
    public const int Tick = 0;
    /// <summary>hero_ready: a player's hero is there.</summary>
    public const int HeroAssigned = 1;
    /// <summary>hero_gone: the hero a player had left.</summary>
    public const int HeroCleared = 2;
    public const int SaveLoaded = ModSaveGate.SaveLoadedKind;
    /// <summary>level_loaded.</summary>
    public const int Loaded = 24;
    /// <summary>level_unloading: the game has started to unload the level.</summary>
    public const int Unloading = 25;
    public const int UnloadRequestStarted = Unloading;
    /// <summary>An effect request (Engine_FxPlayer.RequestKind).</summary>
    public const int Fx = 1001;
    /// <summary>A mod's signal or box request (Engine_UiModRequest.Kind).</summary>
    public const int ModSignal = 1002;
    /// <summary>A mod's menu rows message (Engine_UiModRows.Kind).</summary>
    public const int ModRowApplied = 1003;
    public const int SaveWritten = ModSaveGate.SaveWrittenKind;
    /// <summary>The receive-items screen's state (Engine_UiReceiveItemsSurface.StateKind).</summary>
    public const int UiReceiveItemsSurface = 1006;
}
