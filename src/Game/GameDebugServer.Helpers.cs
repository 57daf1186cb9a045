using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime;
using System.Text.Json;
using Godot;
using Peldelix.Core;
using Peldelix.Host;
using Peldelix.Models;
using Peldelix.Mods;

namespace Peldelix.Game;

/// <summary>
/// The debug server's helpers that its request pieces call: whether the guest is up, the parked
/// waits, the deferred remount reply, the Tracy op, the shader diagnostics' publishing, and the
/// managed heap's report.
/// </summary>
public partial class GameDebugServer
{
    /// <summary>Whether the host bridge is loaded and its guest is running.</summary>
    static bool HostBridgeUp() => HostBridge.TryGetAbiVersion() != null && HostBridge.IsGuestUp;

    /// <summary>
    /// Answers each parked wait whose condition now holds, and each whose deadline has passed;
    /// a client that went away drops its wait.
    /// </summary>
    void ServeWaits()
    {
        for (int i = _waits.Count - 1; i >= 0; i--)
        {
            PendingWait wait = _waits[i];
            if (wait.Client.GetStatus() != StreamPeerSocket.Status.Connected)
            {
                _waits.RemoveAt(i);
                continue;
            }
            bool met = wait.Until switch
            {
                "guest" => HostBridgeUp(),
                "level" => GameWhereabouts.Current != null,
                "screen" => Peldelix.Ui.Engine_UiSource.Current.GetInGameScreens() is { } screens
                    && (uint)screens.Current == wait.WantScreen,
                "log" => LogMatched(wait),
                _ => false,
            };
            bool expired = DateTime.UtcNow >= wait.Deadline;
            if (!met && !expired) continue;
            _waits.RemoveAt(i);
            Dictionary<string, object> reply = met
                ? Ok(State())
                : new Dictionary<string, object> { ["ok"] = false, ["error"] = $"timed out waiting for '{wait.Until}'" };
            reply["waited"] = wait.Until;
            Send(wait.Client, reply);
        }
    }

    /// <summary>Sends the mod remount's report to the client that asked for it.</summary>
    static void ReplyRemount(StreamPeerTcp client, ModRemount.Report report)
    {
        if (client.GetStatus() != StreamPeerSocket.Status.Connected) return;
        Send(client, report.ToJson());
    }

    /// <summary>Writes one reply line to a client, outside the request's own answer.</summary>
    static void Send(StreamPeerTcp client, object reply)
        => client.PutData(System.Text.Encoding.UTF8.GetBytes(Engine_Json.Serialize(reply, ReplyOptions) + "\n"));

    /// <summary>
    /// The Tracy capture: "action" start (memoryMb, system, guestStacks), stop, discard, save
    /// (path) or status, the default.
    /// </summary>
    static Dictionary<string, object?> AnswerTracy(JsonElement root)
    {
        string action = root.TryGetProperty("action", out JsonElement actionEl) ? actionEl.GetString() ?? "status" : "status";
        switch (action)
        {
            case "start":
                long memoryMb = root.TryGetProperty("memoryMb", out JsonElement memEl) ? memEl.GetInt64() : 0;
                bool system = root.TryGetProperty("system", out JsonElement sysEl) && sysEl.ValueKind == JsonValueKind.True;
                bool guestStacks = root.TryGetProperty("guestStacks", out JsonElement gsEl) && gsEl.ValueKind == JsonValueKind.True;
                if (!HostTracy.Start(memoryMb * 1048576, system, guestStacks))
                    return new Dictionary<string, object?> { ["ok"] = false, ["error"] = "tracy did not start" };
                break;
            case "stop":
                HostTracy.Stop();
                break;
            case "discard":
                HostTracy.Discard();
                break;
            case "save":
                string path = root.TryGetProperty("path", out JsonElement pathEl) ? pathEl.GetString() ?? string.Empty : string.Empty;
                if (path.Length == 0)
                    return new Dictionary<string, object?> { ["ok"] = false, ["error"] = "save needs 'path'" };
                // A capture can take long to write, so it is saved off the main thread; status tells how it went.
                s_tracySavePath = path;
                s_tracySave = System.Threading.Tasks.Task.Run(() => HostTracy.Save(path));
                break;
            case "status":
                break;
            default:
                return new Dictionary<string, object?> { ["ok"] = false, ["error"] = $"unknown tracy action '{action}'" };
        }
        HostTracy.Status status = HostTracy.GetStatus();
        return new Dictionary<string, object?>
        {
            ["ok"] = true, ["live"] = HostTracy.Live, ["capture"] = status.Capture.ToString(),
            ["frames"] = status.Frames, ["zones"] = status.Zones, ["samples"] = status.Samples,
            ["memoryBytes"] = status.MemoryBytes, ["memoryLimit"] = status.MemoryLimit,
            ["contextSwitches"] = status.ContextSwitches,
            ["savePath"] = s_tracySavePath, ["saving"] = s_tracySave is { IsCompleted: false },
            ["saved"] = s_tracySave is { IsCompletedSuccessfully: true } && s_tracySave.Result,
        };
    }

    /// <summary>Publishes the shader cost diagnostic's mask as the global its shaders read.</summary>
    static void ApplyShaderCostDiagnostic(string global, int mask)
        => RenderingServer.GlobalShaderParameterSet(global, mask);

    /// <summary>
    /// Hides tree LODs beyond the requested distance from the camera (or shows them again), over
    /// every drawn mesh in the scene.
    /// </summary>
    void ApplyTreeDistanceDiagnostic(JsonElement root)
    {
        Vector3 eye = GetViewport()?.GetCamera3D()?.GlobalPosition ?? Vector3.Zero;
        _treeDistanceDiagnostic.ApplyRequest(root, () =>
        {
            var entries = new List<Engine_TreeDistanceDiagnostic.Entry>();
            var pending = new Stack<Node>();
            pending.Push(GetTree().Root);
            while (pending.Count > 0)
            {
                Node node = pending.Pop();
                if (node is MeshInstance3D { Mesh: { } mesh } instance)
                {
                    entries.Add(new Engine_TreeDistanceDiagnostic.Entry(instance.GetInstanceId(),
                        mesh.ResourceName.Length != 0 ? mesh.ResourceName : mesh.ResourcePath,
                        instance.Visible, instance.GlobalPosition.DistanceTo(eye)));
                }
                foreach (Node child in node.GetChildren()) pending.Push(child);
            }
            return entries;
        }, (id, visible) =>
        {
            if (GodotObject.InstanceFromId(id) is Node3D node) node.Visible = visible;
        });
    }

    /// <summary>The managed heap: collections per generation, sizes and the last pause.</summary>
    static Dictionary<string, object?> GcReport()
    {
        GCMemoryInfo info = GC.GetGCMemoryInfo();
        var generations = new List<Dictionary<string, object?>>();
        for (int i = 0; i < info.GenerationInfo.Length; i++)
        {
            generations.Add(new Dictionary<string, object?>
            {
                ["sizeBefore"] = info.GenerationInfo[i].SizeBeforeBytes,
                ["sizeAfter"] = info.GenerationInfo[i].SizeAfterBytes,
            });
        }
        return new Dictionary<string, object?>
        {
            ["gen0"] = GC.CollectionCount(0), ["gen1"] = GC.CollectionCount(1), ["gen2"] = GC.CollectionCount(2),
            ["managedBytes"] = GC.GetTotalMemory(false), ["heapBytes"] = info.HeapSizeBytes,
            ["committedBytes"] = info.TotalCommittedBytes, ["fragmentedBytes"] = info.FragmentedBytes,
            ["lastPauseMs"] = info.PauseDurations.Length != 0 ? info.PauseDurations[0].TotalMilliseconds : 0.0,
            ["latencyMode"] = GCSettings.LatencyMode.ToString(),
            ["generations"] = generations,
        };
    }
}
