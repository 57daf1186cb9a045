/*
 * Fields and small helpers for a partial Godot debug-server node. They hold connected TCP clients,
 * test lights, pending waits, shared diagnostic objects, a per-process boot id and uptime clock,
 * and fixed name tables. Static helpers turn JSON stick values into integer axes, collect classic
 * frames into keyed arrays and convert nanoseconds to milliseconds.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using Godot;
using Peldelix.Core;
using Peldelix.Models;
namespace Peldelix.Game;
public partial class GameDebugServer : Node
{
  /// <summary>
  /// Stick axes are signed; StickAxis yields values in -32767..32767.
  /// </summary>
  public readonly record struct PadFrame(uint Buttons, uint Lt, uint Rt, int Lx, int Ly, int Rx,
    int Ry);

  static readonly Engine_ShaderZeroWorkControls ShaderZeroWork = new();
  static readonly Engine_ShaderCostDiagnostic ShaderCostDiagnostic = new();
  private readonly Engine_TreeDistanceDiagnostic _treeDistanceDiagnostic = new();
  /// <summary>
  /// The "N" format gives 32 hex digits with no hyphens, so this is the first 12 of a fresh GUID on
  /// each start.
  /// </summary>
  static readonly string BootId = Guid.NewGuid().ToString("N")[..12];
  static readonly Stopwatch Uptime = Stopwatch.StartNew();
  readonly List<StreamPeerTcp> _clients = [];
  readonly List<OmniLight3D> _testLights = [];
  static Key _heldKey = Key.None;
  static int _debugPads = 1;
  static readonly string[] KernelObjectTypes =
  [
    "Undefined", "Enumerator", "Event", "File", "IOCompletion", "Module", "Mutant",
    "NotifyListener", "Semaphore", "Session", "Socket", "SymbolicLink", "Thread", "Timer"
  ];
  static readonly string[] CvarTypes =
  [
    "bool", "int32", "int64", "uint32", "uint64", "double", "string", "command"
  ];
  static readonly string[] CvarLifecycles = ["init-only", "hot-reload", "requires-restart"];
  static readonly Dictionary<string, object?> Deferred = new() { ["__deferred"] = true };
  /// <summary>
  /// Lets NaN and Infinity be written as named literals instead of throwing.
  /// </summary>
  static readonly JsonSerializerOptions ReplyOptions = new() { NumberHandling =
    System.Text.Json.Serialization.JsonNumberHandling.AllowNamedFloatingPointLiterals };
  readonly string _started = DateTime.UtcNow.ToString("O");
  readonly List<PendingWait> _waits = [];
  static readonly Engine_ShaderCeiling ShaderCeiling = new(CeilingRoots, IsTreeProp,
    IsCharacterBody, CeilingSwitch);
  static string s_tracySavePath = string.Empty;
  internal static Dictionary<string, object?> ReadClassicFrames(bool pixel,
    params (string Slot, int Color, int Clut)[] list)
  {
    Dictionary<string, object?> result = [];
    // Key is "c{color} {slot}", e.g. color 2 and slot "idle" give "c2 idle"; a repeated pair
    // overwrites the earlier entry.
    foreach ((string slot, int color, int clut) in list)
      result[$"c{color} {slot}"] = Engine_ClassicConstants
        .ReadFrame(pixel, color, clut).Select(v => (double)v).ToArray();
    return result;
  }
  /// <summary>
  /// A missing property gives 0. Values are clamped to [-1, 1], scaled and truncated, so 0.5 gives
  /// 16383 and -2 gives -32767.
  /// </summary>
  internal static int StickAxis(JsonElement parent, string name) =>
    parent.TryGetProperty(name, out JsonElement value)
      ? (int)(Mathf.Clamp((float)value.GetDouble(), -1f, 1f) * 32767f) : 0;
  internal static float ClassicThemeParam(int index) => Engine_ClassicTheme.Param(index, 0);
  /// <summary>
  /// Rounds to three decimals, e.g. 1234567 ns gives 1.235 ms.
  /// </summary>
  internal static double NsToMs(long ns) => Math.Round(ns / 1000000.0, 3);
}
