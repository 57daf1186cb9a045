/*
 * Answers one debug request. Answer parses the JSON text, reads its op and switches to a case that
 * either reads state or changes it, and returns the reply as a dictionary. The state comes from
 * the guest bridge, the engine's static switches and counters, and the live Godot scene. Most
 * replies go through Ok. A refusal is built directly with ok false and an error text. Wait and
 * mods-remount can return Deferred instead of a reply. Some ops keep state in the class's fields
 * across calls: press and key hold counts, the pad recording and replay buffers, the cached scene
 * scan for metrics, and the sequence number that call and lua share with call-result. Ops that no
 * case names go to the active title, then to an error reply that lists the known ops.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using Godot;
using Peldelix.Animations;
using Peldelix.Bnk;
using Peldelix.Equipment;
using Peldelix.Game;
using Peldelix.Fx;
using Peldelix.Gdb;
using Peldelix.Host;
using Peldelix.Level;
using Peldelix.Mods;
using Peldelix.Models;
using Peldelix.Ui;
using Peldelix.Textures;
using Peldelix.Entities;
using Peldelix.Achievements;
using Peldelix.AndroidRuntime;
using Peldelix.Core;
using Peldelix.Lighting;
using Peldelix.Launcher.Core;
using Peldelix.Physics;

namespace Peldelix.Game;

/// <summary>
/// The debug port's request handler: each JSON request names an <c>op</c> and gets one reply.
/// Ops this handler does not know fall through to the active title's own debug verbs.
/// </summary>
public partial class GameDebugServer : Node
{
    /// <summary>
    /// Builds the reply for one request from a TCP client. The client is passed on only to ops that
    /// answer later: wait, and mods-remount through its completion callback. A request whose op is
    /// unknown to both this switch and the title still gets a dictionary, with ok false, so the
    /// caller always has something to send.
    /// </summary>
    private Dictionary<string, object?> Answer(StreamPeerTcp client, string request)
    {
        // The parsed document is disposed when Answer returns, so every JsonElement taken from
        // root must be read before then. The callbacks handed to ModRemount and ModHostQueries
        // capture only the client and their own arguments. Text that is not valid JSON throws from
        // Parse and leaves Answer without a reply dictionary.
        using var document = JsonDocument.Parse(request);
        JsonElement root = document.RootElement;
        // A request with no op property, or with a null op, gets the empty string. No case matches
        // it, so it goes through default: first the title's own verbs, then the unknown-op reply.
        string op = root.TryGetProperty("op", out JsonElement opElement) ? opElement.GetString() ?? string.Empty : string.Empty;
        switch (op)
        {
            case "ping":
                {
                    // guest is whether the host bridge is up. The arena fields are added only when
                    // the bridge reports arena info, so a ping made before the guest starts has
                    // just the guest flag.
                    var pong = new Dictionary<string, object?> { ["guest"] = HostBridgeUp() };
                    var arena = HostBridge.GetGuestArenaInfo();
                    if (arena != null)
                    {
                        // Item1 and Item2 of the arena tuple go out under the keys arena and
                        // membase, in that order.
                        pong["arena"] = arena.Value.Item1;
                        pong["membase"] = arena.Value.Item2;
                    }
                    return Ok(pong);
                }
            case "hang":
                {
                    var hang = new Dictionary<string, object?>();
                    // A null report means the bridge is down. The reply is then only bridge: down,
                    // with no counts, so a client must not expect the other keys.
                    var report = HostBridge.HangReport();
                    if (report == null) { hang["bridge"] = "down"; return Ok(hang); }
                    hang["reports"] = report.Value.Count;
                    hang["stalled"] = report.Value.Stalled;
                    hang["lastStallSeconds"] = report.Value.LastStallSeconds;
                    hang["lastPath"] = report.Value.LastPath;
                    // The dump file is read only when at least one stall was reported, a path was
                    // given and the file exists. A path to a file that has since been deleted just
                    // leaves out summary and does not throw.
                    if (report.Value.Count > 0 && report.Value.LastPath.Length > 0 && File.Exists(report.Value.LastPath))
                    {
                        // Only the section headers of the newest dump: which phase and thread each stall sat in.
                        var lines = new List<string>();
                        foreach (string line in File.ReadLines(report.Value.LastPath))
                        {
                            // Lines are kept by prefix only, in file order. The prefixes are
                            // section banners, the stall line, the phase, memory, time base and
                            // the main thread's header. Everything under those headers, such as
                            // stack lines, is dropped, so the summary stays short whatever the
                            // dump's size.
                            if (line.StartsWith("=== ") || line.StartsWith("stall:") || line.StartsWith("in phase")
                                || line.StartsWith("memory:") || line.StartsWith("time base:") || line.StartsWith("--- main thread"))
                            {
                                lines.Add(line);
                            }
                        }
                        hang["summary"] = lines;
                    }
                    return Ok(hang);
                }
            case "state":
                return Ok(State());
            case "rows":
                return Ok(Rows());
            case "frontend":
                // The model the front end draws.
                return Ok(FrontEnd());
            case "wait":
                // wait takes four optional fields. for names what to wait on. timeout defaults to
                // 120 seconds. screen is read as a 64-bit integer and cast to uint, defaulting to
                // 0. match is a text filter. Each absent field falls back to its default, so a
                // bare wait with only for is valid.
                string waitFor = root.TryGetProperty("for", out JsonElement wf) ? wf.GetString() ?? string.Empty : string.Empty;
                double timeout = root.TryGetProperty("timeout", out JsonElement to) ? to.GetDouble() : 120;
                uint wantedScreen = (uint)(root.TryGetProperty("screen", out JsonElement ws) ? ws.GetInt64() : 0);
                string match = root.TryGetProperty("match", out JsonElement mm) ? mm.GetString() ?? string.Empty : string.Empty;
                // When Wait returns null, the op answers with Deferred and sends no reply now. The
                // client passed in is what a later reply would be addressed to.
                return Wait(client, waitFor, wantedScreen, timeout, match) ?? Deferred;
            case "peek":
                // addr is a hexadecimal string, not a JSON number: "8200A000" is read as
                // 0x8200A000. A null string is read as "0". words defaults to 8 and is cast to
                // uint from a 64-bit read.
                uint peekAddr = root.TryGetProperty("addr", out JsonElement pa) ? Convert.ToUInt32(pa.GetString() ?? "0", 16) : 0;
                uint peekWords = (uint)(root.TryGetProperty("words", out JsonElement pw) ? pw.GetInt64() : 8);
                uint[] peeked = HostBridge.Peek(peekAddr, peekWords);
                List<string> words = new(peeked.Length);
                foreach (uint value in peeked)
                {
                    // Each word becomes eight upper-case hex digits, so 0x1F prints as 0000001F,
                    // and the list keeps the order the bridge returned.
                    words.Add($"{value:X8}");
                }
                return Ok(new Dictionary<string, object?> { ["addr"] = $"{peekAddr:X8}", ["words"] = words });
            case "gdb":
                // A record lookup by hash across the catalogue, clothing and item databases, or a name
                // search across the catalogue's views.
                uint gHash = root.TryGetProperty("hash", out JsonElement hEl) ? Convert.ToUInt32(hEl.GetString() ?? "0", 16) : 0;
                // A string name switches gdb into search mode and returns before any hash lookup.
                // A request carrying both name and hash therefore searches by name only, and hash
                // is ignored.
                if (root.TryGetProperty("name", out JsonElement nEl) && nEl.ValueKind == JsonValueKind.String)
                {
                    string text = nEl.GetString() ?? string.Empty;
                    var hits = new List<string>();
                    var census = Peldelix.Gdb.Engine_GdbCatalog.All;
                    if (census != null)
                    {
                        foreach (var view in census.Views)
                        {
                            foreach (var (objectHash, objectName) in view.RecordNames)
                            {
                                // The match is case-insensitive. The 200-hit cap is checked on
                                // each record, so the loops still walk every view, but nothing
                                // past the 200th hit is added. The reply is empty when the
                                // catalogue is not loaded.
                                if (objectName.Contains(text, StringComparison.OrdinalIgnoreCase) && hits.Count < 200)
                                {
                                    hits.Add($"{objectHash:X8} {objectName}");
                                }
                            }
                        }
                    }
                    return Ok(new Dictionary<string, object?> { ["name"] = text, ["matches"] = hits });
                }
                var found = new List<object?>();
                // The same hash is looked up in all three databases in this order. A record found
                // in several of them appears once per database under its own name, and a database
                // that is not loaded is skipped.
                var databases = new List<(string Name, GdbMulti? Database)>
                {
                    ("all", Peldelix.Gdb.Engine_GdbCatalog.All),
                    ("clothing", Peldelix.Equipment.Engine_ClothingIndex.Database),
                    ("items", Peldelix.Equipment.Engine_ItemIndex.Database),
                };
                foreach (var (name, database) in databases)
                {
                    // The record's own fields together with those it inherits.
                    if (database != null && database.TryLookup(gHash, out GdbCursor cursor))
                    {
                        var fields = new List<string>();
                        foreach (var (field, fieldType, value) in database.InheritedFields(cursor))
                        {
                            string fieldName = database.NameOf(field);
                            // Reference fields show the raw value and the name the database gives
                            // that value, for example 1234ABCD 'name'. Any other field type shows
                            // only the hex value.
                            string rendered = fieldType is GdbFieldType.Reference or GdbFieldType.ResourceReference
                                ? $"{value:X8} '{database.NameOf(value)}'"
                                : $"{value:X8}";
                            // A field whose hash has no name in the database is labelled with its
                            // hash in eight hex digits instead. Each line reads label [type] =
                            // value.
                            fields.Add($"{(fieldName.Length != 0 ? fieldName : $"{field:X8}")} [{fieldType}] = {rendered}");
                        }
                        found.Add(new Dictionary<string, object?>
                        {
                            ["database"] = name, ["name"] = database.NameOf(gHash), ["fields"] = fields,
                        });
                    }
                }
                // Which body clusters and areas the record hides.
                var suit = Peldelix.Entities.Engine_HiddenClusters.DetailFor(gHash);
                return Ok(new Dictionary<string, object?>
                {
                    ["hash"] = $"{gHash:X8}", ["records"] = found,
                    ["clustersCovered"] = suit?.ClustersCovered,
                    ["femaleClustersCovered"] = suit?.FemaleClustersCovered,
                    ["openClustersCovered"] = suit?.OpenClustersCovered,
                    ["bodyAreasCovered"] = suit is { } d ? $"{d.BodyAreasCovered:X8}" : null,
                    ["wornModel"] = suit?.WornModelPath,
                });
            case "threads":
                {
                    // Every guest thread with its registers and, for guest threads, a backtrace.
                    bool backtraces = !root.TryGetProperty("bt", out JsonElement bt) || bt.GetBoolean();
                    var threads = new List<Dictionary<string, object?>>();
                    foreach (HostBridge.GuestThreadInfo thread in HostBridge.GetGuestThreads())
                    {
                        var entry = new Dictionary<string, object?>
                        {
                            ["tid"] = thread.Tid, ["name"] = thread.Name, ["guest"] = thread.IsGuestThread,
                            ["main"] = thread.IsMainThread, ["running"] = thread.Running,
                            ["priority"] = thread.Priority, ["cpu"] = thread.Cpu,
                            ["r1"] = $"{thread.R1:X8}", ["lr"] = $"{thread.Lr:X8}",
                        };
                        // Only guest threads get a backtrace, capped at 48 program counters, each
                        // written as eight hex digits. Host threads carry just their registers and
                        // flags.
                        if (backtraces && thread.IsGuestThread)
                        {
                            var frames = new List<string>();
                            foreach (uint pc in HostBridge.GetGuestBacktrace(thread.Tid, 48))
                            {
                                frames.Add($"{pc:X8}");
                            }
                            entry["backtrace"] = frames;
                        }
                        threads.Add(entry);
                    }
                    return Ok(new Dictionary<string, object?> { ["threads"] = threads });
                }
            case "objects":
                {
                    // Guest kernel objects with their type and kernel name.
                    string wantName = root.TryGetProperty("match", out JsonElement mEl) ? mEl.GetString() ?? string.Empty : string.Empty;
                    string wantType = root.TryGetProperty("type", out JsonElement tEl) ? tEl.GetString() ?? string.Empty : string.Empty;
                    var objects = new List<Dictionary<string, object?>>();
                    var kernelObjects = HostBridge.GetKernelObjects(out uint total);
                    foreach (HostBridge.KernelObjectInfo obj in kernelObjects)
                    {
                        // The type index is looked up in KernelObjectTypes when it is in range.
                        // Past the table's end it is written as its decimal number, so a type
                        // filter for such an object must be that number as text.
                        string typeName = obj.Type < KernelObjectTypes.Length ? KernelObjectTypes[obj.Type] : $"{obj.Type}";
                        // The type filter needs an exact match, ignoring case. The name filter
                        // only needs the name to contain the text. An empty filter lets every
                        // object through, and both filters must pass for the object to be listed.
                        if (wantType.Length != 0 && !typeName.Equals(wantType, StringComparison.OrdinalIgnoreCase))
                        {
                            continue;
                        }
                        if (wantName.Length != 0 && !obj.Name.Contains(wantName, StringComparison.OrdinalIgnoreCase))
                        {
                            continue;
                        }
                        objects.Add(new Dictionary<string, object?> { ["handle"] = $"{obj.Handle:X8}", ["type"] = typeName, ["name"] = obj.Name });
                    }
                    // total is what the bridge reports for all kernel objects, and listed counts
                    // only those that passed the filters. With no filters the two can still differ
                    // if the bridge returns fewer objects than its total.
                    return Ok(new Dictionary<string, object?> { ["total"] = total, ["listed"] = objects.Count, ["objects"] = objects });
                }
            case "perf":
                {
                    // Host-side counters and the last frame's snapshots.
                    var counters = new Dictionary<string, object?>();
                    // Counters and last-frame snapshots go into separate maps. A name in both
                    // lists appears once in each. Within one list a repeated name keeps its last
                    // value.
                    foreach (var (name, value) in HostBridge.GetPerfCounters())
                    {
                        counters[name] = value;
                    }
                    var frame = new Dictionary<string, object?>();
                    foreach (var (name, value) in HostBridge.GetPerfSnapshots())
                    {
                        frame[name] = value;
                    }
                    return Ok(new Dictionary<string, object?> { ["counters"] = counters, ["lastFrame"] = frame });
                }
            case "exports":
                {
                    // The guest's imported-API table, paged from the bridge, optionally filtered to the
                    // unimplemented ones or by name.
                    bool only = root.TryGetProperty("unimplemented", out JsonElement uEl) && uEl.GetBoolean();
                    string filter = root.TryGetProperty("match", out JsonElement eEl) ? eEl.GetString() ?? string.Empty : string.Empty;
                    int limit = root.TryGetProperty("limit", out JsonElement lEl) ? lEl.GetInt32() : 200;
                    var matched = new List<Dictionary<string, object?>>();
                    uint total = 0, next = 0;
                    // Pages are fetched from offset next until one of three things happens: limit
                    // matches are collected, the bridge returns an empty page, or next reaches the
                    // total from the latest page. For example, with a total of 500 and pages of
                    // 128, the offsets go 0, 128, 256, 384. After the fourth page next is 512,
                    // which is at least 500, so the loop stops.
                    while (matched.Count < limit)
                    {
                        var page = HostBridge.GetKernelExports(next, only, out total);
                        if (page.Count == 0)
                        {
                            break;
                        }
                        foreach (var export in page)
                        {
                            // The inner check stops a page part-way once the limit is reached.
                            // listed can therefore never exceed limit, even when one page holds
                            // more matches than are still needed.
                            if (matched.Count >= limit)
                            {
                                break;
                            }
                            if (filter.Length == 0 || export.Name.Contains(filter, StringComparison.OrdinalIgnoreCase))
                            {
                                matched.Add(new Dictionary<string, object?>
                                {
                                    ["name"] = export.Name, ["ordinal"] = export.Ordinal, ["implemented"] = export.Implemented, ["variable"] = export.IsVariable,
                                });
                            }
                        }
                        // next advances by the page's size, not by the matches found in it.
                        // Filtering here never causes the same page to be fetched twice.
                        next += (uint)page.Count;
                        if (next >= total)
                        {
                            break;
                        }
                    }
                    return Ok(new Dictionary<string, object?>
                    {
                        ["total"] = total, ["listed"] = matched.Count, ["exports"] = matched,
                    });
                }
            case "cvars":
                {
                    // The guest's own CVars, then the launcher-side config keys the guest does not shadow.
                    string wantCv = root.TryGetProperty("match", out JsonElement cvEl) ? cvEl.GetString() ?? string.Empty : string.Empty;
                    var listed = new List<Dictionary<string, object?>>();
                    var shadowed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    // Guest CVars are read by index from 0 to count minus one. An index that
                    // yields null is skipped rather than ending the loop.
                    int count = HostBridge.GetCvarCount();
                    for (int i = 0; i < count; i++)
                    {
                        HostBridge.CvarInfo? guest = HostBridge.GetCvar(i);
                        if (guest is not { } go)
                        {
                            continue;
                        }
                        // Every guest name goes into shadowed before the filter is checked. A
                        // launcher key with the same name, ignoring case, is then skipped below
                        // even when the guest's own entry did not pass the filter.
                        shadowed.Add(go.Name);
                        // The filter matches the name or the category, case-insensitively. An
                        // empty filter lists everything.
                        if (wantCv.Length == 0 || go.Name.Contains(wantCv, StringComparison.OrdinalIgnoreCase) || go.Category.Contains(wantCv, StringComparison.OrdinalIgnoreCase))
                        {
                            listed.Add(new Dictionary<string, object?>
                            {
                                ["name"] = go.Name, ["value"] = go.Value, ["default"] = go.Default, ["category"] = go.Category,
                                ["type"] = go.Type < CvarTypes.Length ? CvarTypes[go.Type] : $"{go.Type}",
                                ["lifecycle"] = go.Lifecycle < CvarLifecycles.Length ? CvarLifecycles[go.Lifecycle] : $"{go.Lifecycle}",
                                ["modified"] = go.Modified, ["debugOnly"] = go.DebugOnly,
                            });
                        }
                    }
                    // Launcher-side keys are added after all guest CVars, so the guest's entries
                    // always come first. They always report lifecycle hot-reload and debugOnly
                    // false, and their type is the definition's enum name in lower case.
                    foreach (var (definition, display, modified) in Peldelix.Core.Engine_PeldelixConfig.GetGodotCvars())
                    {
                        if (shadowed.Contains(definition.Name))
                        {
                            continue;
                        }
                        if (wantCv.Length == 0 || definition.Name.Contains(wantCv, StringComparison.OrdinalIgnoreCase) || definition.Category.Contains(wantCv, StringComparison.OrdinalIgnoreCase))
                        {
                            listed.Add(new Dictionary<string, object?>
                            {
                                ["name"] = definition.Name, ["value"] = display, ["default"] = definition.DefaultValue, ["category"] = definition.Category,
                                ["type"] = definition.Type.ToString().ToLowerInvariant(),
                                ["lifecycle"] = "hot-reload",
                                ["modified"] = modified, ["debugOnly"] = false,
                            });
                        }
                    }
                    return Ok(new Dictionary<string, object?> { ["count"] = listed.Count, ["cvars"] = listed });
                }
            case "cvar-set":
                {
                    // Writes a CVar by name, to the guest and to the launcher-side config alike.
                    string cvName = root.TryGetProperty("name", out JsonElement cnEl) ? cnEl.GetString() ?? string.Empty : string.Empty;
                    string cvValue = root.TryGetProperty("value", out JsonElement cvEl) ? cvEl.GetString() ?? string.Empty : string.Empty;
                    if (cvName.Length == 0)
                    {
                        return new Dictionary<string, object?> { ["ok"] = false, ["error"] = "cvar-set needs a name" };
                    }
                    // Both writes are always attempted, because each is its own statement.
                    // accepted is true when either side took the value. The reply does not say
                    // which side took it.
                    bool guest = HostBridge.SetCvar(cvName, cvValue);
                    bool godot = Peldelix.Core.Engine_PeldelixConfig.TrySetGodotCvar(cvName, cvValue);
                    return Ok(new Dictionary<string, object?> { ["name"] = cvName, ["accepted"] = guest || godot });
                }
            case "vfs":
                {
                    // Resolves a path through the guest's mounted VFS.
                    string vfsPath = root.TryGetProperty("path", out JsonElement vpEl) ? vpEl.GetString() ?? string.Empty : string.Empty;
                    if (vfsPath.Length == 0)
                    {
                        return new Dictionary<string, object?> { ["ok"] = false, ["error"] = "vfs needs a path" };
                    }
                    // A null resolution means there is no mounted VFS to ask, which is a different
                    // case from a path that was resolved but not found. Not found comes back as
                    // found false in a normal reply.
                    HostBridge.VfsResolution? vr = HostBridge.VfsResolve(vfsPath);
                    if (vr is not { } vrv)
                    {
                        return new Dictionary<string, object?> { ["ok"] = false, ["error"] = "no VFS — the guest is not up" };
                    }
                    return Ok(new Dictionary<string, object?>
                    {
                        ["path"] = vfsPath, ["found"] = vrv.Found, ["rootIsLink"] = vrv.RootIsLink,
                        ["absolute"] = vrv.AbsolutePath, ["linkTarget"] = vrv.LinkTarget, ["size"] = vrv.Size,
                        ["attributes"] = $"{vrv.Attributes:X}",
                    });
                }
            case "rumble":
                {
                    // Vibration readout per pad, beside the guest's and the launcher's own switches.
                    var pads = new List<object?>();
                    // All four pad indices, 0 through 3, are read whether a pad is connected or
                    // not. What each readout holds for an absent pad is up to GameInput.
                    for (int pad = 0; pad < 4; pad++)
                    {
                        var (joypad, left, right, run, weak, strong) = GameInput.RumbleReadout(pad);
                        pads.Add(new Dictionary<string, object?>
                        {
                            ["pad"] = pad, ["joypad"] = joypad, ["left"] = left, ["right"] = right,
                            ["running"] = run, ["weak"] = weak, ["strong"] = strong,
                        });
                    }
                    return Ok(new Dictionary<string, object?>
                    {
                        ["guestSwitch"] = Peldelix.Core.Engine_TitleGame.Active.GuestVibrationEnabled,
                        ["launcherSwitch"] = GameInput.ControllerVibration, ["pads"] = pads, ["handheld"] = HandheldRumble(),
                    });
                }
            case "sockets":
                {
                    // Guest sockets: handle, bound port and the native handle behind it.
                    var sockets = new List<Dictionary<string, object?>>();
                    foreach (var (handle, port, native) in HostBridge.GetGuestSockets())
                    {
                        sockets.Add(new Dictionary<string, object?>
                        {
                            ["handle"] = $"{handle:X8}", ["boundPort"] = port, ["nativeHandle"] = native,
                        });
                    }
                    return Ok(new Dictionary<string, object?> { ["sockets"] = sockets });
                }
            case "menu":
                // Front-end navigation: a screen action or a named front-end event.
                string menuVerb = root.TryGetProperty("verb", out JsonElement mvEl) ? mvEl.GetString() ?? string.Empty : string.Empty;
                bool held = root.TryGetProperty("held", out JsonElement hdEl) && hdEl.GetBoolean();
                // held picks between two sets of screen codes four apart. Not held adds 4, so up
                // sends 28 when held and 32 otherwise, and right sends 31 or 35.
                uint screenOffset = held ? 0u : 4u;
                uint? result = menuVerb switch
                {
                    "up" => HostBridge.ScreenAction(28u + screenOffset),
                    "down" => HostBridge.ScreenAction(29u + screenOffset),
                    "left" => HostBridge.ScreenAction(30u + screenOffset),
                    "right" => HostBridge.ScreenAction(31u + screenOffset),
                    "select" => HostBridge.ScreenAction(36u),
                    "action" => HostBridge.ScreenAction((uint)(root.TryGetProperty("code", out JsonElement cd) ? cd.GetInt64() : 36)),
                    "event" => HostBridge.MenuEvent(
                        root.TryGetProperty("name", out JsonElement nm) ? nm.GetString() ?? string.Empty : string.Empty,
                        root.TryGetProperty("type", out JsonElement ty) ? ty.GetInt32() : 0,
                        (uint)(root.TryGetProperty("id", out JsonElement jb) ? jb.GetInt64() : 0)),
                    _ => null,
                };
                // Any verb not in the switch yields null, and null is answered with ok false and
                // the list of accepted verbs.
                return result == null
                    ? new Dictionary<string, object?> { ["ok"] = false, ["error"] = "verb must be up/down/left/right/select/action/event" }
                    : Ok(new Dictionary<string, object?> { ["verb"] = menuVerb, ["result"] = result.Value });
            case "action":
                string actionName = root.TryGetProperty("name", out JsonElement anEl) ? anEl.GetString() ?? string.Empty : string.Empty;
                if (actionName.Length == 0)
                {
                    return new Dictionary<string, object?> { ["ok"] = false, ["error"] = "action needs a name" };
                }
                // Recompiles the FX recipe catalogue.
                if (actionName == "fx-recipes-reload")
                {
                    Peldelix.Fx.Engine_FxRecipes.Reload();
                    return Ok(new Dictionary<string, object?> { ["recipes"] = Peldelix.Fx.Engine_FxRecipes.All.Count });
                }
                // "mod-setting <key> <number>" writes a mod setting; "mod-value <n1> <n2> ..." reads mod values back.
                if (actionName.StartsWith("mod-setting ", StringComparison.Ordinal))
                {
                    // The text is split on spaces with empty parts dropped, so repeated spaces are
                    // harmless. There must be exactly three parts: the word mod-setting, a key and
                    // a number. The number is parsed with the invariant culture, so "0.5" works in
                    // every locale and "0,5" fails.
                    string[] parts = actionName.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    if (parts.Length != 3
                        || !float.TryParse(parts[2], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float settingValue))
                    {
                        return new Dictionary<string, object?> { ["ok"] = false, ["error"] = "mod-setting needs <key> <number>" };
                    }
                    ModSettings.Set(parts[1], settingValue);
                    return Ok(new Dictionary<string, object?> { ["setting"] = parts[1], ["value"] = settingValue });
                }
                if (actionName.StartsWith("mod-value ", StringComparison.Ordinal))
                {
                    var values = new Dictionary<string, object?>();
                    // Every word after mod-value is a key, read back in order. A key the bridge
                    // does not know maps to null rather than being left out, so the reply has one
                    // entry per requested key.
                    foreach (string key in actionName.Split(' ', StringSplitOptions.RemoveEmptyEntries).Skip(1))
                    {
                        values[key] = HostBridge.TryGetModValue(key, out float value) ? value : null;
                    }
                    return Ok(new Dictionary<string, object?> { ["values"] = values });
                }
                // "player-value <player> <n1> <n2> ..." reads the title's per-player counters.
                if (actionName.StartsWith("player-value ", StringComparison.Ordinal))
                {
                    string[] parts = actionName.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    var values = new Dictionary<string, object?>();
                    // An unparsable player number leaves values empty rather than failing, so
                    // "player-value x health" replies ok with no values.
                    if (parts.Length >= 2 && int.TryParse(parts[1], out int playerNumber))
                    {
                        foreach (string key in parts.Skip(2))
                        {
                            values[key] = HostBridge.GetPlayerValue(playerNumber, key);
                        }
                    }
                    return Ok(new Dictionary<string, object?> { ["values"] = values });
                }
                // Any other name is posted as a front-end action as it is. The reply's queued
                // field is whatever PostFrontEndAction returns.
                return Ok(new Dictionary<string, object?> { ["queued"] = HostBridge.PostFrontEndAction(actionName) });
            case "call":
                {
                    // Queues a guest function call with its arguments.
                    string addrText = root.TryGetProperty("addr", out JsonElement aEl) ? aEl.GetString() ?? string.Empty : string.Empty;
                    // The address text leads the list and is passed on as written, empty if
                    // absent. The bridge receives it as text, not as a parsed number.
                    var attrs = new List<string> { addrText };
                    if (root.TryGetProperty("args", out JsonElement argsEl))
                    {
                        foreach (JsonElement a in argsEl.EnumerateArray())
                        {
                            // String arguments are passed as written, and numbers are turned into
                            // unpadded hex. For addr "82001234" and args [255, "r4"] the action
                            // posted is debug-call:82001234:FF:r4.
                            attrs.Add(a.ValueKind == JsonValueKind.String ? a.GetString() ?? "0" : $"{a.GetInt64():X}");
                        }
                    }
                    // The sequence number before queueing, so the caller can tell a fresh result from a stale one.
                    var stale = HostBridge.DebugCallResult();
                    // seqBefore is 0 when the bridge has no result yet. The client compares it
                    // with the seq from a later call-result: a larger number means its own call
                    // has answered.
                    ulong seqBefore = stale is { } s ? s.Seq : 0;
                    uint call = HostBridge.PostFrontEndAction("debug-call:" + string.Join(":", attrs));
                    return Ok(new Dictionary<string, object?> { ["queued"] = call, ["seqBefore"] = seqBefore });
                }
            case "lua":
                {
                    // Runs a chunk of Lua in the guest; its result is read through `call-result`.
                    string chunk = root.TryGetProperty("chunk", out JsonElement luEl) ? luEl.GetString() ?? string.Empty : string.Empty;
                    if (chunk.Length == 0)
                    {
                        return new Dictionary<string, object?> { ["ok"] = false, ["error"] = "lua needs a chunk" };
                    }
                    // A chunk beginning "@game " runs with the game's own globals.
                    string action = chunk.StartsWith("@game ", StringComparison.Ordinal)
                        ? "debug-gamelua:" + chunk.Substring("@game ".Length)
                        : "debug-lua:" + chunk;
                    var lstale = HostBridge.DebugCallResult();
                    // As with call, this is the result sequence number as it stood before
                    // queueing, so call-result can show when the chunk has run.
                    ulong ldir = lstale is { } ls ? ls.Seq : 0;
                    uint lua = HostBridge.PostFrontEndAction(action);
                    return Ok(new Dictionary<string, object?> { ["queued"] = lua, ["seqBefore"] = ldir });
                }
            case "timeofday":
                {
                    // Posts a time-of-day command, or reads the last answered time of day.
                    if (root.TryGetProperty("hours", out JsonElement hoursEl))
                    {
                        // A hours value that is not a number is turned into NaN, which
                        // TimeOfDayCommand turns down with null. The request then fails with the
                        // finite-hours error instead of posting a command.
                        string? line = TimeOfDayCommand(hoursEl.ValueKind == JsonValueKind.Number ? hoursEl.GetDouble() : double.NaN);
                        if (line == null)
                        {
                            return new Dictionary<string, object?> { ["ok"] = false, ["error"] = "timeofday needs finite hours" };
                        }
                        HostBridge.PostModCommand(line);
                        return Ok(new Dictionary<string, object?> { ["posted"] = line });
                    }
                    // Without hours this is a read. The callback stores the answered hours in
                    // _lastTimeOfDay, or null when the answer has none. The reply carries
                    // _lastTimeOfDay as it stands once Ask returns, so it can be from an earlier
                    // answer.
                    Peldelix.Mods.ModHostQueries.Ask("time_of_day", string.Empty, value => _lastTimeOfDay =
                        value.TryGetValue("hours", out object? hours) && hours is not null ? Convert.ToDouble(hours) : null);
                    return Ok(new Dictionary<string, object?> { ["hours"] = _lastTimeOfDay });
                }
            case "call-result":
                {
                    // The newest result of a `call` or `lua` request.
                    var callResult = HostBridge.DebugCallResult();
                    // A null result means no bridge. A bridge with no call made yet still returns
                    // a result, with whatever seq it holds.
                    if (callResult is not { } cr)
                    {
                        return new Dictionary<string, object?> { ["ok"] = false, ["error"] = "no bridge" };
                    }
                    return Ok(new Dictionary<string, object?>
                    {
                        ["seq"] = cr.Seq, ["addr"] = $"{cr.Addr:X8}", ["r3"] = $"{cr.R3:X}", ["note"] = cr.Note,
                    });
                }
            case "mod-errors":
                {
                    // The mods' failures since the sequence number the caller saw.
                    long since = root.TryGetProperty("since", out JsonElement seEl) && seEl.TryGetInt64(out long se) ? se : 0;
                    var errors = new List<Dictionary<string, object?>>();
                    foreach (var error in ModErrors.Recent(since))
                    {
                        errors.Add(new Dictionary<string, object?>
                        {
                            ["seq"] = error.Seq, ["time"] = error.Time.ToString("O"),
                            ["mod"] = error.Mod, ["text"] = error.Text,
                        });
                    }
                    // The reply's seq is ModErrors' current sequence, which the client sends back
                    // as since next time, so each error is fetched once.
                    return Ok(new Dictionary<string, object?> { ["seq"] = ModErrors.Sequence, ["errors"] = errors });
                }
            case "mods-remount":
                {
                    // Re-reads the mod set and swaps it into the live Lua runtimes; the report is sent
                    // to the client once the remount finishes.
                    if (!ModRemount.Start(
                        root.TryGetProperty("lua", out JsonElement lEl) && lEl.ValueKind == JsonValueKind.True,
                        report => ReplyRemount(client, report),
                        out string refusal))
                    {
                        return new Dictionary<string, object?> { ["ok"] = false, ["error"] = refusal };
                    }
                    return Deferred;
                }
            case "poke":
                {
                    // Direct write into the mapped guest memory.
                    uint pokeAddr = root.TryGetProperty("addr", out JsonElement pka) ? Convert.ToUInt32(pka.GetString() ?? "0", 16) : 0;
                    // Both address and value are hexadecimal strings. The poke is a single 32-bit
                    // word, so "value": "3F800000" writes that exact bit pattern.
                    uint pokeValue = root.TryGetProperty("value", out JsonElement pkv) ? Convert.ToUInt32(pkv.GetString() ?? "0", 16) : 0;
                    bool ok = HostBridge.Poke(pokeAddr, pokeValue);
                    // wrote mirrors the bridge's answer. refused is filled only when the write did
                    // not happen, and stays null when it did.
                    return Ok(new Dictionary<string, object?>
                    {
                        ["addr"] = $"{pokeAddr:X8}", ["wrote"] = ok,
                        ["refused"] = ok ? null : "page is untracked or not writable",
                    });
                }
            case "heap":
                {
                    uint heapAddr = root.TryGetProperty("addr", out JsonElement hAddr) ? Convert.ToUInt32(hAddr.GetString() ?? "0", 16) : 0;
                    var heapInfo = HostBridge.HeapLookup(heapAddr);
                    // An address outside any heap still gets ok, with heap false, so a client can
                    // probe addresses without handling errors.
                    if (heapInfo is not { } hi)
                    {
                        return Ok(new Dictionary<string, object?> { ["addr"] = $"{heapAddr:X8}", ["heap"] = false });
                    }
                    return Ok(new Dictionary<string, object?>
                    {
                        ["addr"] = $"{heapAddr:X8}", ["heap"] = true,
                        ["heapBase"] = $"{hi.HeapBase:X8}", ["heapSize"] = hi.HeapSize,
                        ["pageSize"] = hi.PageSize, ["protect"] = hi.Protect,
                        // Bit 1 of the page protection is the write permission.
                        ["writable"] = (hi.Protect & 0x2u) != 0,
                    });
                }
            case "heapcensus":
                // collect is true only for a JSON true. What collecting does is up to
                // Engine_HeapCensus.Describe.
                return Ok(Peldelix.Core.Engine_HeapCensus.Describe(
                    root.TryGetProperty("collect", out JsonElement hcCollect) && hcCollect.ValueKind == JsonValueKind.True));
            case "probe":
                {
                    // Execution probes: an exact-PC hit counter plus the last arguments.
                    string action = root.TryGetProperty("do", out JsonElement pdEl) ? pdEl.GetString() ?? string.Empty : string.Empty;
                    // do selects set, snapshot or clear. Any other value, or none, falls through
                    // to the listing of armed probes below.
                    if (action == "set")
                    {
                        uint probeAddr = root.TryGetProperty("addr", out JsonElement pdA) ? Convert.ToUInt32(pdA.GetString() ?? "0", 16) : 0;
                        int slot = HostBridge.ProbeSet(probeAddr);
                        return Ok(new Dictionary<string, object?>
                        {
                            ["slot"] = slot,
                            ["error"] = slot switch
                            {
                                -1 => "all 16 slots armed — clear one",
                                -2 => "not a recompiled function start",
                                -3 => "guest not up",
                                _ => null,
                            },
                        });
                    }
                    if (action == "snapshot")
                    {
                        // slot defaults to -1 when absent. The bridge is given that value as it
                        // stands.
                        int slot = root.TryGetProperty("slot", out JsonElement pdS) ? pdS.GetInt32() : -1;
                        // With arm: true the call only arms the snapshot and returns. The next
                        // call without arm reads it.
                        if (root.TryGetProperty("arm", out JsonElement pdA) && pdA.ValueKind == JsonValueKind.True)
                        {
                            return Ok(new Dictionary<string, object?> { ["armed"] = HostBridge.ProbeSnapshotArm(slot) });
                        }
                        // A null read means the snapshot is not ready. ready is false and both
                        // arrays are null.
                        float[]? snap = HostBridge.ProbeSnapshotRead(slot);
                        return Ok(new Dictionary<string, object?>
                        {
                            ["ready"] = snap != null,
                            ["vs"] = snap?.Take(1024).Select(v => (double)v).ToArray(),
                            ["ps"] = snap?.Skip(1024).Select(v => (double)v).ToArray(),
                        });
                    }
                    if (action == "clear")
                    {
                        int slot = root.TryGetProperty("slot", out JsonElement pdS) ? pdS.GetInt32() : -1;
                        return Ok(new Dictionary<string, object?> { ["cleared"] = HostBridge.ProbeClear(slot) });
                    }
                    var probes = new List<Dictionary<string, object?>>();
                    // Slots 0 to 15 are read. A slot with address 0 counts as unarmed and is left
                    // out, so the list shows only armed probes, each with its own slot number.
                    for (int i = 0; i < 16; i++)
                    {
                        var probe = HostBridge.ProbeRead(i);
                        if (probe is { } pr && pr.Addr != 0)
                        {
                            var args = new List<string>();
                            foreach (ulong arg in pr.LastArgs)
                            {
                                // Each last argument is written as unpadded hex, in the order the
                                // probe recorded them.
                                args.Add($"{arg:X}");
                            }
                            probes.Add(new Dictionary<string, object?>
                            {
                                ["slot"] = i, ["addr"] = $"{pr.Addr:X8}", ["hits"] = pr.Hits,
                                ["lastLr"] = $"{pr.LastLr:X8}", ["lastArgs"] = args,
                            });
                        }
                    }
                    return Ok(new Dictionary<string, object?> { ["probes"] = probes });
                }
            case "guestlog":
                {
                    // Tails the guest's log or the launcher's own log files.
                    string which = root.TryGetProperty("which", out JsonElement wh) ? wh.GetString() ?? "guest" : "guest";
                    int lines = root.TryGetProperty("lines", out JsonElement lin) ? lin.GetInt32() : 40;
                    string filter = root.TryGetProperty("match", out JsonElement gMatch) ? gMatch.GetString() ?? string.Empty : string.Empty;
                    // The launcher's logs are in a logs folder beside the executable. The guest's
                    // folder and file pattern come from the active title.
                    string dir = which == "launcher"
                        ? Path.Combine(Path.GetDirectoryName(OS.GetExecutablePath())!, "logs")
                        : Engine_Title.Active.LogsDirectory;
                    string[] logFiles;
                    try
                    {
                        logFiles = which == "launcher"
                            ? Directory.GetFiles(dir, "peldelix-launcher.log*")      // the launcher rotates by size
                            : Directory.GetFiles(dir, Engine_Title.Active.GuestLogPattern);
                    }
                    catch (Exception e)
                    {
                        // A missing or unreadable folder answers ok false with the folder path, so
                        // the client can see where it looked.
                        return new Dictionary<string, object?> { ["ok"] = false, ["error"] = e.Message, ["dir"] = dir };
                    }
                    // Files are sorted by ordinal name before tailing, and tailing then walks them
                    // in that sorted order.
                    Array.Sort(logFiles, StringComparer.Ordinal);
                    var tail = new List<string>();
                    foreach (string path in logFiles)
                    {
                        if (tail.Count >= lines)
                        {
                            break;
                        }
                        tail.AddRange(TailOf(path, lines - tail.Count, filter));
                    }
                    return Ok(new Dictionary<string, object?> { ["dir"] = dir, ["lines"] = tail });
                }
            case "tracy":
                return AnswerTracy(root);
            case "mark":
                {
                    string markText = root.TryGetProperty("text", out JsonElement ml) ? ml.GetString() ?? string.Empty : string.Empty;
                    // The text goes to both the Godot log and the guest trace with different
                    // prefixes, so one marker can line up the two logs.
                    GD.Print("[mark] " + markText);
                    HostBridge.TraceMessage("mark: " + markText);
                    return Ok(new Dictionary<string, object?> { ["marked"] = markText });
                }
            case "lights":
                {
                    // count is clamped to 1 through 64 and defaults to 12. A count that is not a
                    // number also gives 12.
                    int wantLights = root.TryGetProperty("count", out JsonElement lc) && lc.ValueKind == JsonValueKind.Number
                        ? Math.Clamp(lc.GetInt32(), 1, 64)
                        : 12;
                    var sceneLights = new List<Light3D>();
                    Engine_LevelLights.SnapshotLights(sceneLights);
                    // Distances are measured from the camera.
                    var viewportCamera = GetViewport()?.GetCamera3D();
                    // With no 3D camera the eye is the world origin, so distances are then
                    // measured from there.
                    Vector3 eye = viewportCamera?.GlobalPosition ?? Vector3.Zero;
                    var inTree = new List<(float Distance, Light3D Light)>();
                    // Lights that are not inside the scene tree are left out of the ranking, but
                    // they still count in total, visible and fading below.
                    foreach (Light3D light in sceneLights)
                    {
                        // A light's position is its node's global translation.
                        if (light.IsInsideTree())
                        {
                            inTree.Add((eye.DistanceTo(light.GlobalPosition), light));
                        }
                    }
                    // Sorted nearest first. GetRange then takes at most the wanted count, so a
                    // scene with 5 lights and count 12 lists 5.
                    inTree.Sort((one, two) => one.Distance.CompareTo(two.Distance));
                    var nearest = new List<string>();
                    foreach ((float distance, Light3D light) in inTree.GetRange(0, Math.Min(wantLights, inTree.Count)))
                    {
                        // Only omni and spot lights have a range. Any other light, such as a
                        // directional one, reports range 0.
                        float range = light is OmniLight3D omni ? omni.OmniRange : light is SpotLight3D spot ? spot.SpotRange : 0f;
                        Vector3 lightPosition = light.GlobalPosition;
                        nearest.Add($"{light.Name} d={distance:0.0} at=({lightPosition.X:0.0},{lightPosition.Y:0.0},{lightPosition.Z:0.0}) range={range:0.0} " +
                                    $"energy={light.LightEnergy:0.00} colour=({light.LightColor.R:0.00},{light.LightColor.G:0.00},{light.LightColor.B:0.00}) " +
                                    $"fade={(light.DistanceFadeEnabled ? $"{light.DistanceFadeBegin:0}+{light.DistanceFadeLength:0}" : "off")} " +
                                    $"visible={light.Visible} shadow={light.ShadowEnabled} cull=0x{light.LightCullMask:X8} " +
                                    $"host={(light.HasMeta("light_host_record") ? $"0x{(uint)light.GetMeta("light_host_record", 0).AsInt64():X8}" : "-")}");
                    }
                    return Ok(new Dictionary<string, object?>
                    {
                        ["total"] = sceneLights.Count,
                        ["visible"] = sceneLights.Count(l => l.Visible),
                        ["fading"] = sceneLights.Count(l => l.DistanceFadeEnabled),
                        ["eye"] = $"({eye.X:0.0},{eye.Y:0.0},{eye.Z:0.0})",
                        ["lights"] = nearest,
                        // The FX-owned light sources, nearest first.
                        ["fxLights"] = GameFx.Current?.DescribeLights(eye, wantLights) ?? new List<string>(),
                    });
                }
            case "fx":
                // What the effect system drew this frame, with placement, and its counters.
                int wantFx = root.TryGetProperty("count", out JsonElement fxCount) && fxCount.ValueKind == JsonValueKind.Number
                    ? Math.Clamp(fxCount.GetInt32(), 1, 128) : 16;
                var fxEye = GetViewport()?.GetCamera3D()?.GlobalPosition ?? Vector3.Zero;
                var fx = GameFx.Current;
                return Ok(new Dictionary<string, object?>
                {
                    ["drawn"] = fx?.DrawnCount ?? 0,
                    ["recipesActive"] = Peldelix.Fx.Engine_FxRecipes.ActiveCount,
                    ["recipesLoaded"] = Peldelix.Fx.Engine_FxRecipes.All.Count,
                    ["nodesRead"] = fx?.NodesRead ?? 0,
                    ["nodesSaturated"] = HostBridge.ActiveFxSaturated,
                    ["spawnsWaiting"] = fx?.SpawnsWaiting ?? 0,
                    ["spawnsDeferred"] = fx?.SpawnsDeferred ?? 0L,
                    ["statedCount"] = HostBridge.StatedFxCount(),
                    ["placedFromStated"] = GameFx.StatedPlacements,
                    ["placedFromWalk"] = GameFx.WalkedPlacements,
                    ["visualsBuilt"] = Engine_FxSystem.VisualsBuilt,
                    ["visualsChainedAway"] = Engine_FxSystem.ChainedNoVisuals,
                    ["visualsChainedButDrawable"] = Engine_FxSystem.ChainedButDrawable,
                    ["visualsBuiltEmpty"] = Engine_FxSystem.BuiltButEmpty,
                    // Why an active system emitted no billboard this frame.
                    ["emitZeroSize"] = Engine_FxSystem.SkipZeroSize,
                    ["emitZeroAlpha"] = Engine_FxSystem.SkipZeroAlpha,
                    ["emitEarlyReject"] = Engine_FxSystem.SkipEarly,
                    ["emitEmitterRejects"] = Engine_FxSystem.SkipEmitters,
                    ["emitBillboards"] = Engine_FxSystem.EmittedBillboards,
                    ["batchMaterialHits"] = Engine_FxSystem.BatchMaterialHits,
                    ["batchMaterialMisses"] = Engine_FxSystem.BatchMaterialMisses,
                    ["batchMissedNames"] = string.Join(" ", Engine_FxSystem.MissedNames),
                    ["stated"] = StatedFxRows(),
                    ["frozenSinceLastRead"] = FableFx.FrozenThisFrame,
                    ["eye"] = $"({fxEye.X:0.0},{fxEye.Y:0.0},{fxEye.Z:0.0})",
                    ["effects"] = fx?.Describe(fxEye, wantFx) ?? new List<string>(),
                    ["levelDoubles"] = fx == null ? null : DoublesReply(fx.DescribeLevelDoubles(0.5f, wantFx)),
                });
            case "fxlayer":
                // The FX layer's own colour buffer and its state.
                var fxLayer = Engine_FxAdditiveLayer.Current;
                // A numeric gain is stored before the report is built, clamped to 0 through 64, so
                // the reply shows the new gain. Other kinds of gain are ignored.
                if (root.TryGetProperty("gain", out JsonElement fxGainEl) && fxGainEl.ValueKind == JsonValueKind.Number)
                {
                    Engine_FxAdditiveLayer.Gain = Math.Clamp((float)fxGainEl.GetDouble(), 0f, 64f);
                }
                var fxLayerReport = new Dictionary<string, object?>
                {
                    ["present"] = Engine_FxAdditiveLayer.Present,
                    ["usable"] = fxLayer?.Usable ?? false,
                    ["activeThisFrame"] = Engine_FxAdditiveLayer.IsViewActive(0),
                    ["size"] = fxLayer != null ? $"{fxLayer.Size.X}x{fxLayer.Size.Y}" : "none",
                    ["gain"] = Engine_FxAdditiveLayer.Gain,
                    ["postfxEnabled"] = Engine_PostFxParams.Enabled,
                    ["postFxRoute"] = Engine_PostFxRoute.Current.ToString(),
                    ["fxLegacyLayers"] = Engine_PostFxRoute.LegacyLayers,
                };
                // The captured buffer, measured: mean and peak of each pixel's brightest channel and how
                // many pixels are lit; `dump` writes the buffer as a PNG.
                if (fxLayer != null && fxLayer.Capture() is { } fxLayerImage && !fxLayerImage.IsEmpty())
                {
                    int pixelsWidth = fxLayerImage.GetWidth(), pixelsHeight = fxLayerImage.GetHeight();
                    double sum = 0;
                    float peak = 0;
                    int lit = 0;
                    for (int py = 0; py < pixelsHeight; py++)
                    {
                        for (int px = 0; px < pixelsWidth; px++)
                        {
                            Color c = fxLayerImage.GetPixel(px, py);
                            // Each pixel is measured by its brightest channel. meanMax averages
                            // that over every pixel, peak is the largest, and litPixels counts
                            // those above 0.004.
                            float m = Math.Max(c.R, Math.Max(c.G, c.B));
                            sum += m;
                            if (m > peak) peak = m;
                            if (m > 0.004f) lit++;
                        }
                    }
                    fxLayerReport["format"] = fxLayerImage.GetFormat().ToString();
                    // The divisor is at least 1, so the mean cannot divide by zero.
                    fxLayerReport["meanMax"] = sum / Math.Max(1, pixelsWidth * pixelsHeight);
                    fxLayerReport["peak"] = peak;
                    fxLayerReport["litPixels"] = lit;
                    if (root.TryGetProperty("dump", out JsonElement fxDump) && fxDump.ValueKind == JsonValueKind.True)
                    {
                        // Dumps go to .cache/peldelix-scratch/fxlayer under HOME, or under the
                        // working folder when HOME is unset. Each file is named by the engine's
                        // millisecond tick.
                        string dir = System.IO.Path.Combine(System.Environment.GetEnvironmentVariable("HOME") ?? ".", ".cache", "peldelix-scratch", "fxlayer");
                        System.IO.Directory.CreateDirectory(dir);
                        string path = System.IO.Path.Combine(dir, $"layer_{Godot.Time.GetTicksMsec()}.png");
                        // The copy is converted to RGBA8 before saving, so the captured image
                        // keeps its own format. dumped holds the path on success and failed
                        // otherwise.
                        var copy = (Image)fxLayerImage.Duplicate(false);
                        copy.Convert(Image.Format.Rgba8);
                        fxLayerReport["dumped"] = copy.SavePng(path) == Godot.Error.Ok ? path : "failed";
                    }
                }
                return Ok(fxLayerReport);
            case "render":
                // Applies whichever render switches the request carries, then reads them all back.
                var surfacePacker = Peldelix.Models.Engine_MeshLodPolicy.ReadProfilerThreshold(root);
                var surfacePackerFlag = Peldelix.Fx.Engine_FxSurfacePacker.ReadRequest(root);
                var fxGeometryFlag = Peldelix.Fx.Engine_FxGeometryWork.ReadRequest(root);
                var fxFastPathFlag = Peldelix.Fx.Engine_FxFastPaths.ReadRequest(root);
                var (stableLightFlag, stableLightSentinel) = Peldelix.Lighting.Engine_StableLightCounts.ReadRequest(root);
                var canvasLean = Peldelix.Ui.Engine_CanvasLean.ReadRequest(root);
                var postFxFlag = Peldelix.Core.Engine_PresentationPolicy.ReadPostFxRequest(root);
                var postFxRoute = Peldelix.Lighting.Engine_PostFxRoute.ReadRequest(root);
                var fxDepthFlag = Peldelix.Fx.Engine_FxDepthReads.ReadRequest(root);
                var skyLean = Peldelix.Level.Engine_SkyCosts.ReadRequest(root, "skyRadianceLean");
                var shaderCeilingFlag = Peldelix.Core.Engine_ShaderCeiling.Parse(root);
                // The shader cost and tree distance diagnostics apply their own keys from root
                // straight away, before any flag below.
                ShaderCostDiagnostic.ApplyRequest(root, ApplyShaderCostDiagnostic);
                ApplyTreeDistanceDiagnostic(root);
                if (shaderCeilingFlag is { } shaderCeilingRequest)
                {
                    ApplyShaderCeiling(shaderCeilingRequest);
                }
                if (surfacePackerFlag is { } surfacePackToggle)
                {
                    Peldelix.Fx.Engine_FxSurfacePacker.Enabled = surfacePackToggle;
                }
                if (fxGeometryFlag is { } fxGeometryToggle)
                {
                    Peldelix.Fx.Engine_FxGeometryWork.Enabled = fxGeometryToggle;
                }
                if (fxFastPathFlag is { } fxFastPathToggle)
                {
                    Peldelix.Fx.Engine_FxFastPaths.Enabled = fxFastPathToggle;
                }
                if (stableLightSentinel is { } stableLightZero)
                {
                    Peldelix.Lighting.Engine_StableLightCounts.Sentinel = stableLightZero;
                }
                if (stableLightFlag is { } stableLightToggle)
                {
                    Peldelix.Lighting.Engine_StableLightCounts.Enabled = stableLightToggle;
                }
                if (canvasLean is { } canvasLeanToggle)
                {
                    Peldelix.Ui.Engine_CanvasLean.Enabled = canvasLeanToggle;
                }
                if (postFxFlag is { } postFxToggle)
                {
                    Peldelix.Lighting.Engine_PostFxParams.Enabled = postFxToggle;
                }
                if (postFxRoute is { } postFxRouteToggle)
                {
                    Peldelix.Lighting.Engine_PostFxRoute.LegacyLayers = postFxRouteToggle;
                }
                if (fxDepthFlag is { } fxDepthToggle)
                {
                    Peldelix.Fx.Engine_FxDepthReads.Enabled = fxDepthToggle;
                }
                if (skyLean is { } skyLeanToggle)
                {
                    Peldelix.Level.Engine_SkyCosts.RadianceLean = skyLeanToggle;
                }
                // Each masked shader switch in the request is passed to the rendering server as a
                // global shader parameter.
                ShaderZeroWork.ApplyRequest(
                    root,
                    (name, masked) => Godot.RenderingServer.GlobalShaderParameterSet(name, masked));
                // The LOD threshold from ReadProfilerThreshold goes to the main viewport last
                // among the parsed values.
                if (surfacePacker is { } threshold)
                {
                    GetViewport().MeshLodThreshold = threshold;
                }
                if (root.TryGetProperty("shadowBudget", out JsonElement shadowBudget) && shadowBudget.ValueKind == JsonValueKind.Number)
                {
                    Engine_LightShadowBudget.Budget = shadowBudget.GetInt32();
                }
                if (root.TryGetProperty("lightBudget", out JsonElement lightBudget) && lightBudget.ValueKind == JsonValueKind.Number)
                {
                    Engine_LightShadowBudget.LightBudget = lightBudget.GetInt32();
                }
                if (root.TryGetProperty("lightDebug", out JsonElement lightDebug) && lightDebug.ValueKind == JsonValueKind.Number)
                {
                    // lightDebug is clamped to 0 through 11 and kept in _lightDebug, so the report
                    // shows it, then sent as a global shader parameter.
                    _lightDebug = Math.Clamp(lightDebug.GetInt32(), 0, 11);
                    Godot.RenderingServer.GlobalShaderParameterSet("fable_light_debug", _lightDebug);
                }
                // Only a JSON true or false changes the GI switch. False forces GI off and true
                // clears the force, while a number or string is ignored.
                if (root.TryGetProperty("gi", out JsonElement gi) && (gi.ValueKind is JsonValueKind.True or JsonValueKind.False))
                {
                    Engine_GiRefresh.ForcedOff = gi.ValueKind == JsonValueKind.False;
                }
                if (root.TryGetProperty("entityBatches", out JsonElement entityBatches)
                    && (entityBatches.ValueKind is JsonValueKind.True or JsonValueKind.False))
                {
                    Engine_EntityBatches.Enabled = entityBatches.ValueKind == JsonValueKind.True;
                }
                if (root.TryGetProperty("entitySkipIndex", out JsonElement entitySkipIndex)
                    && (entitySkipIndex.ValueKind is JsonValueKind.True or JsonValueKind.False))
                {
                    GameEntities.SkipIndexEnabled = entitySkipIndex.ValueKind == JsonValueKind.True;
                }
                if (root.TryGetProperty("fxVisible", out JsonElement fxVisible)
                    && (fxVisible.ValueKind is JsonValueKind.True or JsonValueKind.False))
                {
                    Engine_FxDriver.SetAllVisible(fxVisible.ValueKind == JsonValueKind.True);
                }
                if (root.TryGetProperty("bodyVariants", out JsonElement bodyVariants)
                    && (bodyVariants.ValueKind is JsonValueKind.True or JsonValueKind.False))
                {
                    Engine_BodyVariants.Enabled = bodyVariants.ValueKind == JsonValueKind.True;
                }
                if (root.TryGetProperty("reflectContract", out JsonElement reflectContract)
                    && (reflectContract.ValueKind is JsonValueKind.True or JsonValueKind.False))
                {
                    Engine_ReflectionLayer.FollowGuest = reflectContract.ValueKind == JsonValueKind.True;
                    // After the flag changes, every Engine_WaterReflection in the tree reapplies
                    // its cull mask, so reflections pick up the new setting now rather than later.
                    foreach (Node reflectionNode in GetTree().Root.FindChildren("*", nameof(Engine_WaterReflection), recursive: true, owned: false))
                    {
                        (reflectionNode as Engine_WaterReflection)?.ApplyCullMask();
                    }
                }
                if (root.TryGetProperty("propShadow", out JsonElement propShadow)
                    && (propShadow.ValueKind is JsonValueKind.True or JsonValueKind.False))
                {
                    Engine_PropShadow.Enabled = propShadow.ValueKind == JsonValueKind.True;
                }
                if (root.TryGetProperty("shadowProxy", out JsonElement shadowProxy)
                    && (shadowProxy.ValueKind is JsonValueKind.True or JsonValueKind.False))
                {
                    Engine_ShadowProxy.Enabled = shadowProxy.ValueKind == JsonValueKind.True;
                }
                if (root.TryGetProperty("fillFloor", out JsonElement fillFloor) && fillFloor.ValueKind == JsonValueKind.Number)
                {
                    // fillFloor is clamped to 0 through 1.
                    Engine_LightingFrame.ModernFloorShare = Math.Clamp(fillFloor.GetSingle(), 0f, 1f);
                }
                if (root.TryGetProperty("giHalf", out JsonElement giHalf) && giHalf.ValueKind is JsonValueKind.True or JsonValueKind.False)
                {
                    Engine_LevelLighting.GiHalfResolution = giHalf.ValueKind == JsonValueKind.True;
                }
                // A number locks exposure at that value, and null unlocks it. Any other kind
                // leaves the lock as it was.
                if (root.TryGetProperty("exposureLock", out JsonElement exposureLockEl))
                {
                    if (exposureLockEl.ValueKind == JsonValueKind.Number)
                    {
                        Engine_PostFxParams.ExposureLockValue = exposureLockEl.GetSingle();
                        Engine_PostFxParams.ExposureLock = true;
                    }
                    else if (exposureLockEl.ValueKind == JsonValueKind.Null)
                    {
                        Engine_PostFxParams.ExposureLock = false;
                    }
                }
                // The three placed-shadow settings share one retune. RetuneShadows runs once per
                // request however many of them changed, and not at all when none did.
                bool placedShadowTuneChanged = false;
                if (root.TryGetProperty("placedShadowBlur", out JsonElement blurEl) && blurEl.ValueKind == JsonValueKind.Number)
                {
                    Engine_LevelLights.PlacedShadowBlur = blurEl.GetSingle();
                    placedShadowTuneChanged = true;
                }
                if (root.TryGetProperty("placedShadowNormalBias", out JsonElement nbEl) && nbEl.ValueKind == JsonValueKind.Number)
                {
                    Engine_LevelLights.PlacedShadowNormalBias = nbEl.GetSingle();
                    placedShadowTuneChanged = true;
                }
                if (root.TryGetProperty("placedShadowBias", out JsonElement bEl))
                {
                    if (bEl.ValueKind == JsonValueKind.Number)
                    {
                        Engine_LevelLights.PlacedShadowBias = bEl.GetSingle();
                        placedShadowTuneChanged = true;
                    }
                    else if (bEl.ValueKind == JsonValueKind.Null)
                    {
                        // A null bias stores NaN, which the report turns back into null. So null
                        // both clears the bias here and shows that it is cleared.
                        Engine_LevelLights.PlacedShadowBias = float.NaN;
                        placedShadowTuneChanged = true;
                    }
                }
                if (placedShadowTuneChanged)
                {
                    Engine_LevelLights.RetuneShadows();
                }
                if (root.TryGetProperty("positionalFilter", out JsonElement posFilter) && posFilter.ValueKind == JsonValueKind.Number)
                {
                    // The number is clamped to 0 through 5, kept in _positionalFilter for the
                    // report, and cast straight to the rendering server's shadow quality enum.
                    _positionalFilter = Math.Clamp(posFilter.GetInt32(), 0, 5); // 0 hard .. 5 ultra
                    RenderingServer.PositionalSoftShadowFilterSetQuality((RenderingServer.ShadowQuality)_positionalFilter.Value);
                }
                if (root.TryGetProperty("positionalAtlas", out JsonElement posAtlas) && posAtlas.ValueKind == JsonValueKind.Number)
                {
                    Viewport vp = GetViewport();
                    if (vp != null)
                    {
                        // The atlas size is clamped to 256 through 16384 and set only when there
                        // is a viewport.
                        vp.PositionalShadowAtlasSize = Math.Clamp(posAtlas.GetInt32(), 256, 16384);
                    }
                }
                if (root.TryGetProperty("lightFlickerRadius", out JsonElement radEps)
                    && radEps.ValueKind == JsonValueKind.Number)
                {
                    Engine_LightFlicker.RadiusEpsilon = (float)radEps.GetDouble();
                }
                if (root.TryGetProperty("lightRangeScale", out JsonElement rangeScaleEl)
                    && rangeScaleEl.ValueKind == JsonValueKind.Number)
                {
                    // The scale is stored and then applied at once to the placed lights.
                    Engine_LevelLights.RangeScale = (float)rangeScaleEl.GetDouble();
                    Engine_LevelLights.ApplyRangeScale();
                }
                if (root.TryGetProperty("poseFullRate", out JsonElement poseRateEl)
                    && poseRateEl.ValueKind == JsonValueKind.Number)
                {
                    GameEntities.PoseFullRateRadius = (float)poseRateEl.GetDouble();
                }
                if (root.TryGetProperty("farRigPoseHz", out JsonElement farHzEl)
                    && farHzEl.ValueKind == JsonValueKind.Number)
                {
                    // The far-rig pose rate is passed through Engine_FarRigPoseRate.Clamp before
                    // it is stored.
                    GameEntities.FarRigPoseHz = Engine_FarRigPoseRate.Clamp((float)farHzEl.GetDouble());
                }
                if (root.TryGetProperty("farRigPoseSpread", out JsonElement farSpreadEl)
                    && farSpreadEl.ValueKind is JsonValueKind.True or JsonValueKind.False)
                {
                    GameEntities.FarRigPoseSpread = farSpreadEl.ValueKind == JsonValueKind.True;
                }
                if (root.TryGetProperty("asyncEntityWalk", out JsonElement asyncWalkEl)
                    && asyncWalkEl.ValueKind is JsonValueKind.True or JsonValueKind.False)
                {
                    HostEntityWalk.Enabled = asyncWalkEl.GetBoolean();
                }
                if (root.TryGetProperty("managedClips", out JsonElement managedClipsEl)
                    && managedClipsEl.ValueKind != JsonValueKind.Null)
                {
                    Peldelix.Animations.Engine_ClipAnimator.ManagedClipSampling = managedClipsEl.GetBoolean();
                }
                if (root.TryGetProperty("sunSplits", out JsonElement sunSplitsEl))
                {
                    // A number sets the sun split override, and any other kind, null included,
                    // clears it back to null.
                    Engine_LevelLighting.SunSplitsOverride = sunSplitsEl.ValueKind == JsonValueKind.Number
                        ? sunSplitsEl.GetInt32() : (int?)null;
                }
                if (root.TryGetProperty("vrs", out JsonElement vrsEl) && vrsEl.ValueKind == JsonValueKind.Number)
                {
                    // 0 = off; 1 = the coarser rate everywhere, 2 = half rate, 3 = half rate with a
                    // full-rate centre region.
                    int vrsMode = vrsEl.GetInt32();
                    Viewport vp = GetViewport();
                    if (vrsMode <= 0)
                    {
                        vp.VrsMode = Viewport.VrsModeEnum.Disabled;
                    }
                    else
                    {
                        // The rate image is 48 by 27 texels filled with one colour. Mode 2 uses
                        // the 170 value and every other positive mode uses the 85 value, so modes
                        // 1 and 4 and up are the same.
                        var rateImage = Image.CreateEmpty(48, 27, false, Image.Format.Rgb8);
                        var rate = vrsMode == 2 ? Color.Color8(170, 170, 0, 255)
                            : Color.Color8(85, 85, 0, 255);
                        rateImage.Fill(rate);
                        if (vrsMode == 3)
                        {
                            // For mode 3 the rectangle at 16,9 sized 16 by 9 is the middle third
                            // of the image in both width and height, filled with black.
                            rateImage.FillRect(new Rect2I(16, 9, 16, 9), Color.Color8(0, 0, 0, 255));
                        }
                        vp.VrsTexture = ImageTexture.CreateFromImage(rateImage);
                        // The texture is read once rather than each frame, so a new mode needs a
                        // new request.
                        vp.VrsUpdateMode = Viewport.VrsUpdateModeEnum.Once;
                        vp.VrsMode = Viewport.VrsModeEnum.Texture;
                    }
                }
                if (root.TryGetProperty("hdr2d", out JsonElement hdr2dEl) && hdr2dEl.ValueKind is JsonValueKind.True or JsonValueKind.False)
                {
                    GetViewport().UseHdr2D = hdr2dEl.ValueKind == JsonValueKind.True;
                }
                if (root.TryGetProperty("sunBlend", out JsonElement sunBlend))
                {
                    // null clears the sun blend override, and a boolean sets it.
                    Engine_LevelLighting.SunBlendOverride = sunBlend.ValueKind == JsonValueKind.Null
                        ? (bool?)null : sunBlend.GetBoolean();
                }
                if (root.TryGetProperty("terrainShadow", out JsonElement terrainShadow)
                    && terrainShadow.ValueKind is JsonValueKind.True or JsonValueKind.False)
                {
                    var castShadow = terrainShadow.ValueKind == JsonValueKind.True
                        ? GeometryInstance3D.ShadowCastingSetting.On
                        : GeometryInstance3D.ShadowCastingSetting.Off;
                    // Every Node3D named Terrain anywhere in the tree is found. Its parent's
                    // terrain chunks get the shadow setting, and the Terrain node itself is left
                    // alone.
                    foreach (Node terrainNode in GetTree().Root.FindChildren("Terrain", "Node3D", recursive: true, owned: false))
                    {
                        foreach (MeshInstance3D chunk in Engine_LevelScene.TerrainChunksOf(terrainNode.GetParent()))
                        {
                            chunk.CastShadow = castShadow;
                        }
                    }
                }
                if (root.TryGetProperty("sunShadow", out JsonElement sunShadowEl))
                {
                    Engine_LevelLighting.SunShadowOverride = sunShadowEl.ValueKind == JsonValueKind.Null
                        ? (bool?)null : sunShadowEl.GetBoolean();
                }
                if (root.TryGetProperty("mipBias", out JsonElement mipBiasEl) && mipBiasEl.ValueKind == JsonValueKind.Number)
                {
                    GetViewport().TextureMipmapBias = mipBiasEl.GetSingle();
                }
                if (root.TryGetProperty("aniso", out JsonElement anisoEl) && anisoEl.ValueKind == JsonValueKind.Number)
                {
                    // The level is rounded down to a supported step: 10 gives 8X, 3 gives 2X, and
                    // 1 or less turns filtering off.
                    GetViewport().AnisotropicFilteringLevel = anisoEl.GetInt32() switch
                    {
                        >= 16 => Viewport.AnisotropicFiltering.Anisotropy16X,
                        >= 8 => Viewport.AnisotropicFiltering.Anisotropy8X,
                        >= 4 => Viewport.AnisotropicFiltering.Anisotropy4X,
                        >= 2 => Viewport.AnisotropicFiltering.Anisotropy2X,
                        _ => Viewport.AnisotropicFiltering.Disabled,
                    };
                }
                if (root.TryGetProperty("occlusionCulling", out JsonElement occEl) && occEl.ValueKind is JsonValueKind.True or JsonValueKind.False)
                {
                    GetViewport().UseOcclusionCulling = occEl.ValueKind == JsonValueKind.True;
                }
                if (root.TryGetProperty("reflections", out JsonElement reflEl) && reflEl.ValueKind != JsonValueKind.Null)
                {
                    Engine_WaterReflection.Enabled = reflEl.GetBoolean();
                }
                if (root.TryGetProperty("reflectionCadence", out JsonElement cadEl) && cadEl.ValueKind == JsonValueKind.Number)
                {
                    Engine_WaterReflection.Cadence = cadEl.GetInt32();
                }
                if (root.TryGetProperty("fx", out JsonElement fxEl) && fxEl.ValueKind != JsonValueKind.Null)
                {
                    Engine_FxDisplacement.Current?.SetEnabled(fxEl.GetBoolean());
                }
                if (root.TryGetProperty("shadowPrincipal", out JsonElement shpEl) && shpEl.ValueKind != JsonValueKind.Null)
                {
                    Engine_ShadowSkeletons.PrincipalEveryFrame = shpEl.GetBoolean();
                }
                if (root.TryGetProperty("feedEveryFrame", out JsonElement feedEl) && feedEl.ValueKind != JsonValueKind.Null)
                {
                    GameEntities.FeedEveryFrame = feedEl.GetBoolean();
                }
                if (root.TryGetProperty("entities", out JsonElement entEl) && entEl.ValueKind != JsonValueKind.Null)
                {
                    if (GameEntities.Current is { } ents)
                    {
                        ents.Visible = entEl.GetBoolean();
                    }
                }
                if (root.TryGetProperty("hud", out JsonElement hudEl) && hudEl.ValueKind != JsonValueKind.Null)
                {
                    Engine_HudView.Enabled = hudEl.GetBoolean();
                }
                if (root.TryGetProperty("vsync", out JsonElement vsyncEl) && vsyncEl.ValueKind != JsonValueKind.Null)
                {
                    // true picks Mailbox and false picks Disabled. Strings are mapped by name, and
                    // any string not listed, such as mailbox, also gives Mailbox.
                    DisplayServer.VSyncMode mode = vsyncEl.ValueKind == JsonValueKind.False ? DisplayServer.VSyncMode.Disabled
                        : vsyncEl.ValueKind == JsonValueKind.True ? DisplayServer.VSyncMode.Mailbox
                        : (vsyncEl.GetString() ?? string.Empty) switch
                        {
                            "off" or "disabled" or "false" => DisplayServer.VSyncMode.Disabled,
                            "on" or "fifo" => DisplayServer.VSyncMode.Enabled,
                            "adaptive" => DisplayServer.VSyncMode.Adaptive,
                            _ => DisplayServer.VSyncMode.Mailbox,
                        };
                    DisplayServer.WindowSetVsyncMode(mode);
                }
                if (root.TryGetProperty("maxFps", out JsonElement maxFpsEl) && maxFpsEl.ValueKind == JsonValueKind.Number)
                {
                    // Negative values become 0.
                    Engine.MaxFps = Math.Max(0, maxFpsEl.GetInt32());
                }
                if (root.TryGetProperty("hostPhase", out JsonElement hostPhaseEl)
                    && hostPhaseEl.ValueKind is JsonValueKind.True or JsonValueKind.False)
                {
                    Engine_TickClock.UseHostPhase = hostPhaseEl.GetBoolean();
                }
                if (root.TryGetProperty("clockFit", out JsonElement clockFitEl) && clockFitEl.ValueKind != JsonValueKind.Null)
                {
                    Engine_TickClock.Disciplined = clockFitEl.GetBoolean();
                }
                if (root.TryGetProperty("motionArrivalFit", out JsonElement motionArrivalFitEl)
                    && motionArrivalFitEl.ValueKind is JsonValueKind.True or JsonValueKind.False)
                {
                    Engine_TickTimeline.ArrivalFit = motionArrivalFitEl.GetBoolean();
                }
                if (root.TryGetProperty("clockHost", out JsonElement clockHostEl) && clockHostEl.ValueKind != JsonValueKind.Null)
                {
                    Engine_TickClock.HostOwnsClock = clockHostEl.GetBoolean();
                }
                if (root.TryGetProperty("clockStated", out JsonElement clockStatedEl) && clockStatedEl.ValueKind != JsonValueKind.Null)
                {
                    Engine_TickClock.UseStatedClock = clockStatedEl.GetBoolean();
                }
                if (root.TryGetProperty("timeBase", out JsonElement timeBaseEl) && timeBaseEl.ValueKind == JsonValueKind.Number)
                {
                    // _timeBase keeps the tuple the bridge returns. metrics later splits its
                    // packed parts into separate counters.
                    _timeBase = HostBridge.TimeBase((HostBridge.TimeBaseMode)timeBaseEl.GetInt32());
                }
                if (root.TryGetProperty("testLights", out JsonElement tl) && tl.ValueKind == JsonValueKind.Number)
                {
                    // The test light count is clamped to 0 through 512.
                    int n = Math.Clamp(tl.GetInt32(), 0, 512);
                    SetTestLights(n);
                }
                // The report reads everything back after the writes above, so it shows the state
                // the request left behind, including values that were clamped.
                var renderReport = new Dictionary<string, object?>
                {
                    ["testLights"] = _testLights.Count,
                    ["shaderZeroSpecular"] = ShaderZeroWork.Specular,
                    ["shaderCostDiagnostic"] = ShaderCostDiagnostic.Mask,
                    ["treeDiagnosticDistance"] = _treeDistanceDiagnostic.Metres,
                    ["treeDiagnosticHiddenNodes"] = _treeDistanceDiagnostic.Hidden,
                    ["shaderCeiling"] = ShaderCeiling.Describe(),
                    ["shaderZeroCliff"] = ShaderZeroWork.Cliff,
                    ["shaderNearFog"] = ShaderZeroWork.NearFog,
                    ["shaderSparseTerrain"] = ShaderZeroWork.SparseTerrain,
                    ["fxPackedWrites"] = Peldelix.Fx.Engine_FxSurfacePacker.Enabled,
                    ["fxBulkGeometry"] = Peldelix.Fx.Engine_FxGeometryWork.Enabled,
                    ["fxFastPaths"] = Peldelix.Fx.Engine_FxFastPaths.Enabled,
                    ["stableLightCounts"] = Peldelix.Lighting.Engine_StableLightCounts.Enabled,
                    ["stableLightSentinel"] = Peldelix.Lighting.Engine_StableLightCounts.Sentinel,
                    ["stableLightFillers"] = Peldelix.Lighting.Engine_StableLightCounts.Standing,
                    ["canvasLean"] = Peldelix.Ui.Engine_CanvasLean.Enabled,
                    ["canvasLeanSharedInto"] = Peldelix.Ui.Engine_CanvasLean.SharedInto,
                    ["canvasLeanBlocker"] = Peldelix.Ui.Engine_CanvasLean.Blocker,
                    ["postFxEnabled"] = Engine_PostFxParams.Enabled,
                    ["postFxChainRequested"] = Engine_PostFxParams.ChainRequested,
                    ["postFxRoute"] = Engine_PostFxRoute.Current.ToString(),
                    ["fxLegacyLayers"] = Engine_PostFxRoute.LegacyLayers,
                    ["fxAdditiveLayerPresent"] = Engine_FxAdditiveLayer.Present,
                    ["fxNoDepthReads"] = Engine_FxDepthReads.Enabled,
                    ["fxHardCapableMaterials"] = Engine_FxDepthReads.AdoptedCount,
                    ["skyRadianceLean"] = Engine_SkyCosts.RadianceLean,
                    ["skyRadianceHeld"] = Engine_SkyCosts.LeanRadianceState,
                    ["skyRadianceInputs"] = Engine_SkyCosts.LastInputs,
                    ["meshLodThreshold"] = GetViewport().MeshLodThreshold,
                    ["scaling3dMode"] = GetViewport().Scaling3DMode.ToString(),
                    ["scaling3dScale"] = GetViewport().Scaling3DScale,
                    // The internal 3D buffer size, the window size and the viewport texture's size.
                    ["internal3dSize"] = new
                    {
                        width = Math.Max(1, (int)MathF.Round(GetTree().Root.Size.X * GetViewport().Scaling3DScale)),
                        height = Math.Max(1, (int)MathF.Round(GetTree().Root.Size.Y * GetViewport().Scaling3DScale)),
                    },
                    ["viewportPhysicalSize"] = new
                    {
                        width = GetTree().Root.Size.X,
                        height = GetTree().Root.Size.Y,
                    },
                    ["viewportTextureAccessorSize"] = new
                    {
                        width = GetViewport().GetTexture().GetWidth(),
                        height = GetViewport().GetTexture().GetHeight(),
                    },
                    ["viewportTextureAccessorScope"] = "raw Window ViewportTexture accessor, may include canvas stretch; not internal3D or RenderingServer extent",
                    ["project3dScale"] = ProjectSettings.GetSetting("rendering/scaling_3d/scale", 1f).AsSingle(),
                    ["cameraPose"] = CaptureCameraTelemetry(),
                    ["shadowReach"] = Engine_ShadowReach.Enabled,
                    ["shadowSuppressed"] = Engine_ShadowReach.Suppressed,
                    ["shadowConsidered"] = Engine_ShadowReach.Considered,
                    ["shadowBudget"] = Engine_LightShadowBudget.Budget,
                    ["shadowLimit"] = Engine_LightShadowBudget.MaxDynamicEntityShadowLights,
                    ["shadowCasting"] = Engine_LightShadowBudget.Casting,
                    ["shadowEligible"] = Engine_LightShadowBudget.Eligible,
                    ["gi"] = !Engine_GiRefresh.ForcedOff,
                    ["sdfgiConfigured"] = Engine_LevelLighting.SdfgiEnabled,
                    // The live world's environment, not the stored one.
                    ["sdfgiLive"] = GetViewport().World3D?.Environment?.SdfgiEnabled ?? false,
                    ["giHalf"] = Engine_LevelLighting.GiHalfResolution,
                    ["fillFloor"] = Engine_LightingFrame.ModernFloorShare,
                    ["giRebuilds"] = Engine_GiRefresh.Rebuilds,
                    ["shadowProxy"] = Engine_ShadowProxy.Enabled,
                    ["entityBatches"] = Engine_EntityBatches.Enabled,
                    ["entityBatched"] = Engine_EntityBatches.Batched,
                    ["entityBatchCount"] = Engine_EntityBatches.Batches,
                    ["entityBatchPromotions"] = Engine_EntityBatches.Promotions,
                    ["entityBatchDemotions"] = Engine_EntityBatches.Demotions,
                    ["entitySkipIndex"] = GameEntities.SkipIndexEnabled,
                    ["entitySkipIndexHits"] = GameEntities.SkipIndexHits,
                    ["entitySkipIndexHeld"] = GameEntities.SkipIndexHeld,
                    ["bodyVariants"] = Engine_BodyVariants.Enabled,
                    ["bodyVariantsBuilt"] = Engine_BodyVariants.Built,
                    ["bodyVariantSurfacesRemoved"] = Engine_BodyVariants.SurfacesRemoved,
                    ["propShadow"] = Engine_PropShadow.Enabled,
                    ["reflectContract"] = Engine_ReflectionLayer.FollowGuest,
                    ["propShadowBatches"] = Engine_PropShadow.Batches,
                    ["propShadowSurfacesMerged"] = Engine_PropShadow.SurfacesMerged,
                    ["shadowProxies"] = Engine_ShadowProxy.Active,
                    ["shadowProxySurfacesMerged"] = Engine_ShadowProxy.SurfacesMerged,
                    ["lightDebug"] = _lightDebug,
                    ["exposureLock"] = Engine_PostFxParams.ExposureLock ? Engine_PostFxParams.ExposureLockValue : (object?)null,
                    ["placedShadowBlur"] = Engine_LevelLights.PlacedShadowBlur,
                    ["placedShadowNormalBias"] = Engine_LevelLights.PlacedShadowNormalBias,
                    ["placedShadowBias"] = float.IsNaN(Engine_LevelLights.PlacedShadowBias) ? (object?)null : Engine_LevelLights.PlacedShadowBias,
                    ["positionalFilter"] = _positionalFilter ?? ProjectSettings.GetSetting("rendering/lights_and_shadows/positional_shadow/soft_shadow_filter_quality").AsInt32(),
                    ["positionalAtlas"] = GetViewport()?.PositionalShadowAtlasSize,
                    ["interior"] = Engine_LightingFrame.CurrentInterior,
                    ["paintedWeight"] = Engine_SkyEnvironmentNode.Current?.Lighting?.PaintedWeight,
                    ["skylightWeight"] = Engine_SkyEnvironmentNode.Current?.Lighting?.SkylightWeight,
                    ["interiorFogScale"] = Engine_LightingFrame.InteriorFogScale,
                    ["outdoorFogScale"] = Engine_LightingFrame.OutdoorFogScale,
                    ["interiorVolumetricShaftScale"] = Engine_PostFxParams.InteriorVolumetricShaftScale,
                    ["outdoorVolumetricShaftScale"] = Engine_PostFxParams.OutdoorVolumetricShaftScale,
                    ["volumetricShaftScale"] = Engine_PostFxParams.VolumetricShaftScale,
                    ["bakeWeight"] = Engine_LevelBakedLighting.BakeWeight,
                    ["lightTable"] = Peldelix.Lighting.Engine_LightTable.Live,
                    ["lightBudget"] = Engine_LightShadowBudget.LightBudget,
                    ["lightFlickerRadius"] = Engine_LightFlicker.RadiusEpsilon,
                    ["lightRangeScale"] = Engine_LevelLights.RangeScale,
                    ["poseFullRate"] = GameEntities.PoseFullRateRadius,
                    ["farRigPoseHz"] = GameEntities.FarRigPoseHz,
                    ["farRigPoseSpread"] = GameEntities.FarRigPoseSpread,
                    ["farRigsWritten"] = GameEntities.FarRigsWritten,
                    ["farRigsHeld"] = GameEntities.FarRigsHeld,
                    ["managedClips"] = Peldelix.Animations.Engine_ClipAnimator.ManagedClipSampling,
                    ["asyncEntityWalk"] = HostEntityWalk.Enabled,
                    ["asyncEntityWalkTaken"] = HostEntityWalk.Taken,
                    ["asyncEntityWalkWaited"] = HostEntityWalk.Waited,
                    ["asyncEntityWalkTorn"] = HostEntityWalk.TornWalks,
                    ["flickerRadiusWrites"] = Engine_LightFlicker.RadiusWrites,
                    ["flickerRadiusCandidates"] = Engine_LightFlicker.RadiusCandidates,
                    ["hero"] = GameEntities.HeroPosition is { } h ? $"({h.X:0.0}, {h.Y:0.0}, {h.Z:0.0})" : null,
                    ["heroLocal"] = GameEntities.HeroPosition is { } hero
                        && Engine_SkyEnvironmentNode.Current?.GetParent() is Node3D sceneParent
                        && (sceneParent.GlobalTransform.AffineInverse() * hero) is var heroLocal
                        ? $"({heroLocal.X:0.0}, {heroLocal.Y:0.0}, {heroLocal.Z:0.0})" : null,
                    ["painted"] = Engine_SkyEnvironmentNode.Current?.Painted?.Describe(),
                    ["sunShadow"] = Engine_LevelLighting.SunShadowOverride,
                    ["sunSplits"] = Engine_LevelLighting.SunSplitsOverride,
                    ["sunBlend"] = Engine_LevelLighting.SunBlendOverride,
                    ["vrs"] = GetViewport().VrsMode.ToString(),
                    ["hdr2d"] = GetViewport().UseHdr2D,
                    ["reflections"] = Engine_WaterReflection.Enabled,
                    ["occlusionCulling"] = GetViewport().UseOcclusionCulling,
                    ["mipBias"] = GetViewport().TextureMipmapBias,
                    ["aniso"] = GetViewport().AnisotropicFilteringLevel.ToString(),
                    ["occluders"] = Engine_BuildingOccluders.Placed,
                    ["occluderTriangles"] = Engine_BuildingOccluders.Triangles,
                    ["reflectionCadence"] = Engine_WaterReflection.Cadence,
                    ["vsync"] = DisplayServer.WindowGetVsyncMode().ToString(),
                    ["maxFps"] = Engine.MaxFps,
                    ["clockFit"] = Engine_TickClock.Disciplined,
                    ["motionArrivalFit"] = Engine_TickTimeline.ArrivalFit,
                    ["playheadVsNewest"] = Engine_TickClock.PlayheadVsNewest,
                    ["refreshHz"] = DisplayServer.ScreenGetRefreshRate(DisplayServer.WindowGetCurrentScreen()),
                };
                // The whole render report goes through FiniteRenderTelemetry before Ok.
                return Ok(FiniteRenderTelemetry(renderReport));
            case "guestrender":
                // Turns guest rendering on or off; without `on` it only reads.
                bool? guestRenderOn = root.TryGetProperty("on", out JsonElement onEl)
                    ? onEl.ValueKind switch
                    {
                        JsonValueKind.True => (bool?)true,
                        JsonValueKind.False => false,
                        _ => null,
                    }
                    : null;
                return Ok(new Dictionary<string, object?>
                {
                    ["applied"] = HostBridge.SetGuestRender(guestRenderOn),
                    ["on"] = guestRenderOn,
                });
            case "classic":
                // Camera cull-mask layers and node visibility by absolute scene path.
                var classicCamera = GetViewport().GetCamera3D();
                if (classicCamera != null)
                {
                    // cullHide and cullShow are layer numbers for the camera's cull mask. Both can
                    // arrive in one request, and show runs after hide.
                    if (root.TryGetProperty("cullHide", out JsonElement cullHide) && cullHide.ValueKind == JsonValueKind.Number)
                    {
                        classicCamera.SetCullMaskValue(cullHide.GetInt32(), false);
                    }
                    if (root.TryGetProperty("cullShow", out JsonElement cullShow) && cullShow.ValueKind == JsonValueKind.Number)
                    {
                        classicCamera.SetCullMaskValue(cullShow.GetInt32(), true);
                    }
                }
                if (root.TryGetProperty("hideNode", out JsonElement hideNode) && hideNode.ValueKind == JsonValueKind.String)
                {
                    // The path is looked up from the tree root. Only a Node3D is changed, and a
                    // missing path or a node of another type is ignored.
                    if (GetTree().Root.GetNodeOrNull(hideNode.GetString()!) is Node3D node3d)
                    {
                        node3d.Visible = false;
                    }
                }
                if (root.TryGetProperty("showNode", out JsonElement showNode) && showNode.ValueKind == JsonValueKind.String)
                {
                    if (GetTree().Root.GetNodeOrNull(showNode.GetString()!) is Node3D node3dOn)
                    {
                        node3dOn.Visible = true;
                    }
                }
                // The classic shadow maps' mode: capture, black or white.
                if (root.TryGetProperty("shadowMaps", out JsonElement shadowMapsEl) && shadowMapsEl.ValueKind == JsonValueKind.String)
                {
                    string mapsMode = shadowMapsEl.GetString() ?? "capture";
                    // Only capture, black and white are accepted. Any other text leaves the mode
                    // unchanged and is not reported as an error.
                    if (mapsMode is "capture" or "black" or "white")
                    {
                        Engine_ClassicShadows.MapMode = mapsMode;
                    }
                }
                // The classic lighting inputs: lights, sun, constants banks and their counters.
                var classicLightsReport = new List<Dictionary<string, object?>>();
                // At most the first 12 classic lights are reported in detail, while lightCount
                // gives the full number.
                foreach (var light in Engine_ClassicLights.Lights.Take(12))
                {
                    classicLightsReport.Add(new Dictionary<string, object?>
                    {
                        ["index"] = light.Index, ["type"] = light.Type,
                        ["position"] = new float[] { light.Position.X, light.Position.Y, light.Position.Z },
                        ["radius"] = light.Radius,
                        ["colour"] = new float[] { light.Colour.X, light.Colour.Y, light.Colour.Z },
                        ["intensity"] = light.Intensity,
                        ["direction"] = new float[] { light.Direction.X, light.Direction.Y, light.Direction.Z },
                        ["range"] = light.Range, ["flags"] = light.Flags, ["zone"] = $"{light.Zone:X8}",
                    });
                }
                bool sunAvailable = Engine_ClassicFeed.TrySun(out Vector3 sunColour, out Vector3 sunDirection, out float sunIntensity);
                (long feedFrames, long fed) = Engine_ClassicFeed.Counts;
                (int attached, int litInstances) = Engine_ClassicLitInstances.Counts;
                (int built, int fellBack) = Engine_ClassicMaterial.Counts;
                (int particleGroups, int drawn, int accepted) = Engine_ClassicParticles.Instance?.Counts ?? (0, 0, 0);
                var constantsReport = new Dictionary<string, object?>
                {
                    ["active"] = Engine_ClassicMaterial.Active,
                    ["frame"] = Engine_ClassicFeed.RawFrame.Select(v => (double)v).ToArray(),
                    ["psRow"] = Engine_ClassicConstants.ReadFrame(true, 0, 256).Select(v => (double)v).ToArray(),
                    ["vsRow"] = Engine_ClassicConstants.ReadFrame(false, 0, 256).Select(v => (double)v).ToArray(),
                    ["lightsRaw"] = Engine_ClassicLights.RawLights().Select(v => (double)v).ToArray(),
                    ["mistsRaw"] = Engine_ClassicMist.RawMists().Select(v => (double)v).ToArray(),
                    ["feedFrames"] = feedFrames,
                    ["fed"] = fed,
                    ["seconds"] = Engine_ClassicFeed.Seconds,
                    ["lights"] = classicLightsReport,
                    ["lightCount"] = Engine_ClassicLights.Lights.Count,
                    ["litInstances"] = litInstances,
                    ["attachedInstances"] = attached,
                    ["liveRows"] = Engine_ClassicConstants.LiveRows,
                    ["sharedLightRows"] = Engine_ClassicLitInstances.SharedRows,
                    ["mists"] = Engine_ClassicMist.Volumes.Count,
                    ["particles"] = drawn,
                    ["particleGroups"] = particleGroups,
                    ["waterSurfaces"] = Engine_ClassicWater.Count,
                    ["materialsBuilt"] = built,
                    ["materialsFellBack"] = fellBack,
                    ["shadowMaps"] = Engine_ClassicShadows.MapMode,
                    ["shadowsUp"] = Engine_ClassicShadows.Instance != null,
                    ["sun"] = sunAvailable ? new Dictionary<string, object?>
                    {
                        ["colour"] = new float[] { sunColour.X, sunColour.Y, sunColour.Z },
                        ["direction"] = new float[] { sunDirection.X, sunDirection.Y, sunDirection.Z },
                        ["intensity"] = sunIntensity,
                    } : null,
                    ["sky"] = Engine_ClassicSkyElements.Active ? SkyReadout() : null,
                    ["water"] = Engine_ClassicWater.Describe(),
                    ["particleGroups"] = Engine_ClassicParticles.Instance?.Describe(),
                    ["casters"] = Engine_ClassicCasters.Census(),
                    ["litAssigned"] = Engine_ClassicLitInstances.LastAssigned,
                    ["litSkipped"] = Engine_ClassicLitInstances.LastSkipped,
                    ["ambient"] = new float[] { Engine_ClassicFeed.GlobalAmbient.X, Engine_ClassicFeed.GlobalAmbient.Y, Engine_ClassicFeed.GlobalAmbient.Z },
                    // The constants banks' named rows: name, first row, row count.
                    ["ps"] = ReadClassicFrames(true,
                        ("ShadowRangeConstants", 12, 1), ("ShadowMapResolution", 13, 2),
                        ("FadeBeginDistanceAndRange", 15, 1), ("SimulationTime", 17, 1),
                        ("PerspectiveConstants", 18, 1), ("EyePosition", 19, 1),
                        ("GlobalAmbientAndBrightness", 20, 1), ("LightmapFactorAndGamma", 21, 1),
                        ("AmbientNormalMapDarkeningColour", 22, 1), ("NormalMapLightAngleConstants", 23, 1),
                        ("AtmosphericFactors", 28, 1), ("GlobalTextureGammaRamp", 30, 1),
                        ("DirectionalLightShadowTransform0", 36, 4), ("DirectionalLightShadowTransform1", 40, 4),
                        ("Atmosphere", 64, 5), ("Mist", 72, 5),
                        ("LightPositions", 80, 2), ("LightColors", 87, 2), ("LightType", 94, 1),
                        ("LightInvRadii", 96, 1), ("LightSpotDirections", 98, 1), ("LightSpotParameters", 105, 1),
                        ("LightPrimaryDirection", 109, 1), ("LightScreenSpaceShadowMask", 112, 1),
                        ("LightSpotShadowMask", 114, 1)),
                    ["vs"] = ReadClassicFrames(false,
                        ("AtmosphericAdditiveFactor", 8, 1), ("EyePosition", 9, 1), ("SimulationTime", 10, 1),
                        ("TreeConstants", 15, 3), ("LightmapFactorAndGamma", 18, 1),
                        ("AmbientLightReferenceDirection", 19, 1), ("GlobalAmbientAndBrightness", 54, 1),
                        ("LightPositions", 76, 2), ("LightColors", 83, 2), ("LightType", 90, 1),
                        ("LightPrimaryDirection", 105, 1), ("Atmosphere", 108, 5)),
                };
                return Ok(constantsReport);
            case "looks":
                // The entities' looks nearest the camera.
                int wantLooks = root.TryGetProperty("count", out JsonElement lc2) && lc2.ValueKind == JsonValueKind.Number ? Math.Clamp(lc2.GetInt32(), 1, 64) : 12;
                var eyeForLooks = GetViewport()?.GetCamera3D()?.GlobalPosition ?? Vector3.Zero;
                return Ok(new Dictionary<string, object?>
                {
                    ["looks"] = GameEntities.Current?.DescribeLooks(eyeForLooks, wantLooks),
                });
            case "entity":
                {
                    // addr is a hex string. A missing address, or one that is not a string, gives
                    // 0.
                    uint which = root.TryGetProperty("addr", out JsonElement idEl) && idEl.ValueKind == JsonValueKind.String
                        ? Convert.ToUInt32(idEl.GetString(), 16) : 0;
                    // lighting: true is checked before anything else and works with any address, 0
                    // included.
                    if (root.TryGetProperty("lighting", out JsonElement lit) && lit.ValueKind == JsonValueKind.True)
                    {
                        return Ok(new Dictionary<string, object?> { ["lighting"] = GameEntities.Current?.DescribeLighting(which) });
                    }
                    // An address of 0 returns the animator table, so none of the per-entity
                    // branches below ever run for it.
                    if (which == 0)
                    {
                        // Without an address: the animator table.
                        return Ok(new Dictionary<string, object?> { ["animators"] = GameEntities.Current?.DescribeAnimators() });
                    }
                    uint[] morphParts = HostBridge.GetEntityMorphParts(which, out int morphBuilt);
                    uint[] meshParts = HostBridge.GetEntityMeshParts(which, out int meshTotal);
                    var parts = new List<object?>();
                    // The morph and mesh part hashes are listed in that order, each with the model
                    // path Engine_PropModelIndex resolves for it.
                    foreach (uint hash in morphParts.Concat(meshParts))
                    {
                        parts.Add(new Dictionary<string, object?>
                        {
                            ["hash"] = $"{hash:X8}",
                            ["path"] = Engine_PropModelIndex.Resolve(hash),
                        });
                    }
                    // `trace` arms the per-bone recorder for the entity's next frames; `traceReport` reads it.
                    if (root.TryGetProperty("trace", out JsonElement tr) && tr.ValueKind == JsonValueKind.Number)
                    {
                        GameEntities.Current?.BeginTrace(which, tr.GetInt32());
                        return Ok(new Dictionary<string, object?> { ["tracing"] = $"{which:X8}" });
                    }
                    if (root.TryGetProperty("traceReport", out JsonElement trb) && trb.ValueKind == JsonValueKind.True)
                    {
                        return Ok(new Dictionary<string, object?>
                        {
                            ["address"] = $"{which:X8}",
                            ["trace"] = GameEntities.Current?.TraceReport(),
                        });
                    }
                    if (root.TryGetProperty("sources", out JsonElement src) && src.ValueKind == JsonValueKind.String)
                    {
                        return Ok(new Dictionary<string, object?>
                        {
                            ["address"] = $"{which:X8}",
                            ["sources"] = GameEntities.Current?.DescribeLocalSources(which, src.GetString() ?? string.Empty),
                        });
                    }
                    if (root.TryGetProperty("skinning", out JsonElement skin) && skin.ValueKind == JsonValueKind.String)
                    {
                        return Ok(new Dictionary<string, object?>
                        {
                            ["address"] = $"{which:X8}",
                            ["skinning"] = GameEntities.Current?.DescribeSkinning(which, skin.GetString() ?? string.Empty),
                        });
                    }
                    if (root.TryGetProperty("bones", out JsonElement bo) && bo.ValueKind == JsonValueKind.True)
                    {
                        return Ok(new Dictionary<string, object?>
                        {
                            ["address"] = $"{which:X8}",
                            ["rig"] = GameEntities.Current?.DescribeBones(which),
                        });
                    }
                    if (root.TryGetProperty("surfaces", out JsonElement surf) && surf.ValueKind == JsonValueKind.True)
                    {
                        return Ok(new Dictionary<string, object?>
                        {
                            ["address"] = $"{which:X8}",
                            ["surfaces"] = GameEntities.Current?.DescribeSurfaces(which),
                        });
                    }
                    // With none of those keys the default entity summary is returned, with the
                    // pose fields null when the bridge has no pose.
                    var pose = HostBridge.GetEntityPose(which);
                    return Ok(new Dictionary<string, object?>
                    {
                        ["address"] = $"{which:X8}", ["morphBuilt"] = morphBuilt, ["meshTotal"] = meshTotal,
                        ["parts"] = parts,
                        ["attachments"] = GameEntities.Current?.DescribeAttachments(which),
                        ["poseBones"] = pose?.BoneCount, ["poseSpace"] = pose?.Space, ["poseTorn"] = pose?.Torn,
                        ["rig"] = GameEntities.Current?.DescribeRig(which),
                        ["leaves"] = GameEntities.Current?.DescribeLeaves(which),
                    });
                }
            case "cloth":
                return Ok(Engine_ClothBody.Describe());
            case "twins":
                // The twin comparison for one model; `apply` realigns it.
                string twinModel = root.TryGetProperty("model", out JsonElement tmEl) && tmEl.ValueKind == JsonValueKind.String ? tmEl.GetString() ?? string.Empty : string.Empty;
                bool twinApply = root.TryGetProperty("apply", out JsonElement taEl) && taEl.ValueKind == JsonValueKind.True;
                // model is the empty string when absent. The apply flag is true only for a JSON
                // true.
                return Ok(GameEntities.Current?.DescribeTwins(twinModel, twinApply) ?? new Dictionary<string, object?>());
            case "casters":
                // The shadow-caster census, its moving subset, the materials, or a timed dirtier sampling.
                var castWorld = GameEntities.Current?.GetTree()?.Root;
                bool castMoving = root.TryGetProperty("moving", out JsonElement cmEl) && cmEl.ValueKind == JsonValueKind.True;
                if (root.TryGetProperty("dirtiers", out JsonElement cdEl) && cdEl.ValueKind == JsonValueKind.Number)
                {
                    // A positive number of seconds starts the dirtier sampling when a world
                    // exists. 0 or a negative number only reads the current report.
                    int sec = cdEl.GetInt32();
                    if (sec > 0 && castWorld != null)
                    {
                        Engine_ShadowDirtiers.Start(castWorld, sec);
                    }
                    return Ok(Engine_ShadowDirtiers.Report());
                }
                // materials is checked before moving, so a request carrying both gets the
                // materials.
                if (castWorld != null && root.TryGetProperty("materials", out JsonElement cmatEl) && cmatEl.ValueKind == JsonValueKind.True)
                {
                    return Ok(Engine_CasterCensus.Materials(castWorld));
                }
                return Ok(castWorld != null
                    ? (castMoving
                        ? Engine_CasterCensus.Moving(castWorld)
                        : Engine_CasterCensus.Describe(castWorld))
                    : new Dictionary<string, object?>());
            case "doubles":
                // Standing instances grouped as duplicates when their positions agree within `radius`.
                float dblRadius = root.TryGetProperty("radius", out JsonElement dblEl) && dblEl.ValueKind == JsonValueKind.Number ? (float)dblEl.GetDouble() : 0.5f;
                return Ok(GameEntities.Current?.DescribeDoubles(dblRadius) ?? new Dictionary<string, object?>());
            case "drawcensus":
                // Visible scene leaves with effective draw ranges.
                var censusWorld = GameEntities.Current?.GetTree()?.Root;
                var censusCamera = GameEntities.Current?.GetViewport()?.GetCamera3D();
                return Ok(censusWorld != null && censusCamera != null
                    ? Peldelix.Core.Engine_DrawCensus.Describe(censusWorld, censusCamera)
                    : new Dictionary<string, object?>());
            case "charcensus":
                var charCamera = GameEntities.Current?.GetViewport()?.GetCamera3D();
                return Ok(GameEntities.Current != null && charCamera != null
                    ? AndroidCharacterCensus.Describe(GameEntities.Current, charCamera)
                    : new Dictionary<string, object?>());
            case "lightpairs":
                var lightPairViewport = GameEntities.Current?.GetViewport() ?? GetViewport();
                Camera3D? lightPairCamera = lightPairViewport?.GetCamera3D();
                // The light-pair census uses the entity view's camera when there is one, otherwise
                // the main viewport's, and covers 12 pairs.
                return Ok(lightPairCamera != null
                    ? AndroidLightPairCensus.Describe(GetTree().Root, lightPairCamera, 12)
                    : new Dictionary<string, object?>());
            case "instanceuniforms":
                return Ok(Peldelix.Core.Engine_InstanceUniformCensus.Describe(GetTree().Root));
            case "canvascensus":
                return Ok(Peldelix.Ui.Engine_CanvasCensus.Describe(GetTree()));
            case "lodcensus":
                var lodWorld = GameEntities.Current?.GetTree()?.Root;
                var lodViewport = GameEntities.Current?.GetViewport();
                return Ok(lodWorld != null && lodViewport != null
                    ? Peldelix.Models.Engine_MdlLodCensus.Describe(lodWorld, lodViewport)
                    : new Dictionary<string, object?>());
            case "gpuprofile":
                return Ok(Engine_GpuPasses.Report());
            case "gcframes":
                {
                    // Guest collector invocations joined to the host frames they landed in. `since` is the
                    // caller's cursor; `rows: true` adds the per-frame arrays.
                    long gcSince = root.TryGetProperty("since", out JsonElement gsEl) && gsEl.TryGetInt64(out long gsv) ? gsv : long.MaxValue;
                    bool gcRows = root.TryGetProperty("rows", out JsonElement grEl) && grEl.ValueKind == JsonValueKind.True;
                    var gcReport = new Dictionary<string, object?>
                    {
                        ["frame"] = Engine_GcFrames.LatestFrame,
                        // `workers` counts the compaction workers by outcome.
                        ["workers"] = Engine_GcFrames.Workers(),
                    };
                    if (gcSince != long.MaxValue)
                    {
                        var gcRowsList = Engine_GcFrames.RowsSince(gcSince);
                        gcReport["summary"] = Engine_GcFrames.Summarise(gcRowsList);
                        var gcColl = new List<object?>();
                        foreach (Engine_GcFrames.Collection c in Engine_GcFrames.CollectionsSince(gcSince))
                        {
                            gcColl.Add(Engine_GcFrames.Describe(c));
                        }
                        gcReport["collections"] = gcColl;
                        if (gcRows)
                        {
                            // One array per column, with one slot per row since the cursor.
                            var f = new double[gcRowsList.Count];
                            var ms = new double[gcRowsList.Count];
                            var main = new double[gcRowsList.Count];
                            var total = new double[gcRowsList.Count];
                            var gen = new double[gcRowsList.Count];
                            var pauseMs = new double[gcRowsList.Count];
                            for (int i = 0; i < gcRowsList.Count; i++)
                            {
                                Engine_GcFrames.Row r = gcRowsList[i];
                                f[i] = r.Frame;
                                ms[i] = Math.Round(r.FrameMs, 2);
                                // Byte counts are turned into kilobytes with one decimal, so
                                // 3,145,728 main bytes is 3072.0.
                                main[i] = Math.Round(r.MainBytes / 1024.0, 1);
                                total[i] = Math.Round(r.TotalBytes / 1024.0, 1);
                                // gen is the highest generation collected in that frame: 2, 1, 0,
                                // or -1 for a frame with no collection.
                                gen[i] = r.Gen2 > 0 ? 2 : r.Gen1 > 0 ? 1 : r.Gen0 > 0 ? 0 : -1;
                                pauseMs[i] = Math.Round(r.PauseMs, 2);
                            }
                            gcReport["rows"] = new Dictionary<string, object?>
                            {
                                ["frame"] = f, ["ms"] = ms, ["mainKB"] = main, ["totalKB"] = total,
                                ["gen"] = gen, ["pauseMs"] = pauseMs,
                            };
                        }
                    }
                    return Ok(gcReport);
                }
            case "framephases":
                return Ok(Engine_FramePhases.Report());
            case "capture":
                {
                    // RenderDoc frame capture, when RenderDoc is armed for this run; `list` only lists.
                    var captureReport = new Dictionary<string, object?>
                    {
                        ["armed"] = Engine_RenderDoc.Armed,
                        ["version"] = Engine_RenderDoc.Version,
                        ["captureDir"] = Engine_RenderDoc.CaptureDirectory,
                        ["installRoot"] = Engine_RenderDoc.InstallRoot,
                    };
                    // When RenderDoc is not armed, the reply explains how to arm it and nothing
                    // else is tried.
                    if (!Engine_RenderDoc.Armed)
                    {
                        captureReport["note"] = "RenderDoc is not armed for this run: set renderdoc = true in " + Engine_Title.Active.ConfigFileName + " (and renderdoc_path if the install is not on PATH) and relaunch";
                        return Ok(captureReport);
                    }
                    // Without list: true a capture is triggered. With it the captures are only
                    // listed.
                    if (!(root.TryGetProperty("list", out JsonElement lst) && lst.ValueKind == JsonValueKind.True))
                    {
                        captureReport["triggered"] = Engine_RenderDoc.TriggerCapture();
                    }
                    captureReport["capturing"] = Engine_RenderDoc.IsCapturing;
                    var files = new List<Dictionary<string, object?>>();
                    foreach ((string path, ulong timestamp) in Engine_RenderDoc.Captures())
                    {
                        files.Add(new Dictionary<string, object?> { ["path"] = path, ["timestamp"] = timestamp });
                    }
                    captureReport["captures"] = files;
                    return Ok(captureReport);
                }
            case "metrics":
                // The stated clock is sampled first, so the stated seconds, tick and derived
                // fields in this report come from this call.
                SampleStatedClock();
                // The main viewport's render timings and draw counts.
                var renderViewport = GetViewport();
                double renderCpuMs = 0, renderGpuMs = 0,
                    visibleCalls = 0, shadowCalls = 0,
                    visiblePrims = 0, shadowPrims = 0,
                    visibleObjects = 0, shadowObjects = 0;
                // Without a viewport every render figure stays at 0 rather than being left out.
                if (renderViewport != null)
                {
                    Engine_RenderStats.Sample renderStats = Engine_RenderStats.Of(renderViewport);
                    renderCpuMs = renderStats.CpuMs;
                    renderGpuMs = renderStats.GpuMs;
                    visibleCalls = renderStats.VisibleCalls;
                    shadowCalls = renderStats.ShadowCalls;
                    visiblePrims = renderStats.VisiblePrims;
                    shadowPrims = renderStats.ShadowPrims;
                    visibleObjects = renderStats.VisibleObjects;
                    shadowObjects = renderStats.ShadowObjects;
                }
                // Processing nodes by kind and type, and the SubViewports: the scan walks the whole tree,
                // so its answer is cached for two seconds.
                ulong nowMs = Godot.Time.GetTicksMsec();
                // The tree scan runs again when either cache is empty or the time is past its
                // expiry. 60 * 1000 / 30 is 2000 ms.
                if (_cachedProcessingCensus == null || _cachedSubViewports == null || nowMs >= _cachedProcessingCensusUntilMs)
                {
                    var census = new Dictionary<string, int>();
                    var onlyStated = new List<SubViewport>();
                    foreach (Node sample in GetTree().Root.FindChildren("*", recursive: true, owned: false))
                    {
                        if (sample is SubViewport onlyViewport)
                        {
                            onlyStated.Add(onlyViewport);
                        }
                        // A node is counted once, under the first kind that applies: internal
                        // processing, then process, then physics. Nodes that do none of these are
                        // skipped. Keys look like process:Node3D.
                        string kind = sample.IsProcessingInternal() ? "internal:"
                            : sample.IsProcessing() ? "process:"
                            : sample.IsPhysicsProcessing() ? "physics:" : string.Empty;
                        if (kind.Length == 0)
                        {
                            continue;
                        }
                        string type = kind + sample.GetType().Name;
                        census[type] = census.TryGetValue(type, out int c) ? c + 1 : 1;
                    }
                    _cachedProcessingCensus = census;
                    _cachedSubViewports = onlyStated;
                    _cachedProcessingCensusUntilMs = nowMs + 60 * 1000 / 30;
                }
                var processingCensus = _cachedProcessingCensus;
                var renderViewports = new List<object?>();
                // The SubViewport list can be up to two seconds old, so each one is checked for
                // being a valid instance inside the tree before its stats are read.
                foreach (SubViewport onlyViewport in _cachedSubViewports)
                {
                    if (!GodotObject.IsInstanceValid(onlyViewport) || !onlyViewport.IsInsideTree())
                    {
                        continue;
                    }
                    // Each SubViewport's own render cost.
                    Engine_RenderStats.Sample viewportStats = Engine_RenderStats.Of(onlyViewport);
                    renderViewports.Add(new Dictionary<string, object?>
                    {
                        ["path"] = onlyViewport.GetPath().ToString(),
                        ["size"] = $"{onlyViewport.Size.X}x{onlyViewport.Size.Y}",
                        ["update"] = onlyViewport.RenderTargetUpdateMode.ToString(), ["own3d"] = onlyViewport.OwnWorld3D,
                        ["cpuMs"] = viewportStats.CpuMs, ["gpuMs"] = viewportStats.GpuMs,
                        ["visibleCalls"] = viewportStats.VisibleCalls, ["visiblePrims"] = viewportStats.VisiblePrims,
                        ["shadowCalls"] = viewportStats.ShadowCalls, ["shadowPrims"] = viewportStats.ShadowPrims,
                    });
                }
                var placedLights = new List<Light3D>();
                Engine_LevelLights.SnapshotLights(placedLights);
                int shadowLightCount = placedLights.Count(l => l.ShadowEnabled);
                // Item4 of the time base is unpacked into watchdog, pending and step-in-flight.
                // With no time base 0 is unpacked.
                HostBridge.UnpackTimeBaseWatchdog(_timeBase?.Item4 ?? 0, out ulong watchdog, out ulong pending, out bool stepInFlight);
                var metricsReport = new Dictionary<string, object?>
                {
                    ["level"] = GameWhereabouts.Current is { } place ? place.DisplayName + " (" + place.LevelKey + ")" : "none",
                    ["load"] = Engine_LoadTimeline.Report(),
                    ["serverSyncs"] = Engine_ServerSyncs.Report(default, default),
                    ["materialCopies"] = Peldelix.Models.Engine_MaterialCopy.Report(),
                    ["whitePaths"] = new Dictionary<string, object?>
                    {
                        ["texDecodeFailures"] = Peldelix.Textures.Engine_TexLibrary.FailedDecodes,
                        ["materialsMissingAlbedo"] = Peldelix.Models.Engine_MdlMaterial.MaterialsMissingAlbedo,
                        ["bakeVerticesWithoutSource"] = Engine_LevelBakedLighting.VertexBakeUnsourced,
                    },
                    ["propRanges"] = new Dictionary<string, object?>
                    {
                        ["unstated"] = Engine_PropDrawRange.Unstated,
                        ["treeShadowReach"] = Engine_PropDrawRange.TreeShadowStated ? "stated" : "full",
                    },
                    ["surfaceArrays"] = new Dictionary<string, object?>
                    {
                        ["gpuReadbacks"] = Engine_MdlSurfaceArrays.Readbacks,
                        ["recordedMB"] = Math.Round(Engine_MdlSurfaceArrays.RecordedBytes / (1024.0 * 1024.0), 1),
                    },
                    ["phases"] = Engine_FramePhases.Report(),
                    ["processing"] = processingCensus,
                    ["feedFramesSkipped"] = GameEntities.FeedFramesSkipped,
                    ["fxFrozen"] = FableFx.FrozenThisFrame,
                    ["poses"] = new Dictionary<string, object?>
                    {
                        ["heldLocal"] = Engine_EntitySkeleton.LocalPosesHeld,
                        ["stuckLocalRigs"] = Engine_EntitySkeleton.LocalStuckRigs,
                        ["mixedHeld"] = Engine_EntitySkeleton.MixedPosesHeld,
                        ["flagLocalDataModel"] = Engine_EntitySkeleton.FlagLocalDataModel,
                        ["jumps"] = Engine_EntitySkeleton.PoseJumps,
                        ["changed"] = Engine_EntitySkeleton.PoseChanges,
                        ["applied"] = Engine_EntitySkeleton.PoseApplies,
                        ["implausible"] = Engine_EntitySkeleton.ImplausiblePoses,
                        ["torn"] = Engine_EntitySkeleton.TornPoses,
                        ["countMismatch"] = Engine_EntitySkeleton.CountMismatch,
                        ["neverPosed"] = Engine_EntitySkeleton.NeverPosed,
                        ["mostActive"] = GameEntities.Current?.MostActiveRigs(),
                        ["highlighted"] = Engine_EntityHighlight.HighlightedThisFrame,
                        ["highlightPassChanges"] = Engine_EntityHighlight.PassChanges,
                        ["highlightLayerUsable"] = Engine_EntityHighlightLayer.Current?.Usable,
                        ["highlightLayerPresent"] = Engine_EntityHighlightLayer.Present,
                        ["highlightLayerSize"] = Engine_EntityHighlightLayer.Current is { } highlightLayer
                            ? $"{highlightLayer.Size.X}x{highlightLayer.Size.Y}" : null,
                        ["highlightWidthTexels"] = Engine_EntityHighlightLayer.WidthTexels,
                        ["highlightWordsSeen"] = string.Join(",", Engine_EntityHighlight.SeenWords.Select(word => $"{word:X8}")),
                        ["attachmentsPlaced"] = Engine_EntityAttachments.Placed,
                        ["attachmentsUnresolved"] = Engine_EntityAttachments.Unresolved,
                        ["attachmentsOnStated"] = GameEntities.AttachedOnStated,
                        ["attachmentsResolves"] = Engine_EntityAttachments.Resolves,
                        ["clipDrivenFrames"] = Peldelix.Animations.Engine_ClipAnimator.ClipDrivenFrames,
                        ["runnerFlips"] = Peldelix.Animations.Engine_ClipAnimator.RunnerFlips,
                        ["shareSteps"] = Peldelix.Animations.Engine_ClipAnimator.ShareSteps,
                        ["largestShareStep"] = Peldelix.Animations.Engine_ClipAnimator.LargestShareStep,
                        ["animNoComponentBit"] = HostBridge.AnimWalkStats()?.Item1,
                        ["animComponentUnresolved"] = HostBridge.AnimWalkStats()?.Item2,
                        ["animControllerFound"] = HostBridge.AnimWalkStats()?.Item3,
                        ["animLinked"] = HostBridge.AnimWalkStats()?.Item5,
                        ["animControllerEmpty"] = HostBridge.AnimWalkStats()?.Item4,
                        ["heldNoPrimary"] = Peldelix.Animations.Engine_ClipAnimator.HeldNoPrimaryFrames,
                        ["fallbackUnknownClip"] = Peldelix.Animations.Engine_ClipAnimator.FallbackUnknownClip,
                        ["fallbackProcedural"] = Peldelix.Animations.Engine_ClipAnimator.FallbackProcedural,
                        ["fallbackRagdoll"] = Peldelix.Animations.Engine_ClipAnimator.FallbackRagdoll,
                        ["alphaAtZero"] = Engine_EntitySkeleton.AlphaAtZero,
                        ["alphaBetween"] = Engine_EntitySkeleton.AlphaBetween,
                        ["alphaAtOne"] = Engine_EntitySkeleton.AlphaAtOne,
                        ["blendedPoses"] = Engine_EntitySkeleton.BlendedPoses,
                        ["heldPoses"] = Engine_EntitySkeleton.HeldPoses,
                        ["fallbackNoLeaves"] = Peldelix.Animations.Engine_ClipAnimator.FallbackNoLeaves,
                    },
                    ["shadowReach"] = new Dictionary<string, object?>
                    {
                        ["suppressed"] = Engine_ShadowReach.Suppressed,
                        ["considered"] = Engine_ShadowReach.Considered,
                    },
                    ["skippedBoneWrites"] = Peldelix.Animations.Engine_ClipAnimator.SkippedBoneWrites,
                    ["boneWrites"] = Peldelix.Animations.Engine_ClipAnimator.BoneWrites,
                    ["skeletonsWritten"] = Peldelix.Animations.Engine_ClipAnimator.SkeletonsWritten,
                    ["flickerUpdates"] = Engine_LightFlicker.Updates,
                    ["vsync"] = DisplayServer.WindowGetVsyncMode().ToString(),
                    ["maxFps"] = Engine.MaxFps,
                    ["refreshHz"] = DisplayServer.ScreenGetRefreshRate(DisplayServer.WindowGetCurrentScreen()),
                    ["frameSetupCpuMs"] = RenderingServer.GetFrameSetupTimeCpu(),
                    ["renderThreadBusy"] = Engine_RenderStats.RenderThreadBusy() is var busy && double.IsFinite(busy) ? busy : (object?)null,
                    ["viewports"] = renderViewports,
                    ["renderCpuMs"] = renderCpuMs,
                    ["renderGpuMs"] = renderGpuMs,
                    ["visible"] = new Dictionary<string, object?>
                    {
                        ["drawCalls"] = visibleCalls, ["primitives"] = visiblePrims, ["objects"] = visibleObjects,
                    },
                    ["shadow"] = new Dictionary<string, object?>
                    {
                        ["drawCalls"] = shadowCalls, ["primitives"] = shadowPrims, ["objects"] = shadowObjects,
                    },
                    ["placedLights"] = placedLights.Count,
                    ["shadowLights"] = shadowLightCount,
                    ["pipelines"] = new Dictionary<string, object?>
                    {
                        ["canvas"] = Godot.Performance.GetMonitor(Godot.Performance.Monitor.PipelineCompilationsCanvas),
                        ["mesh"] = Godot.Performance.GetMonitor(Godot.Performance.Monitor.PipelineCompilationsMesh),
                        ["surface"] = Godot.Performance.GetMonitor(Godot.Performance.Monitor.PipelineCompilationsSurface),
                        ["draw"] = Godot.Performance.GetMonitor(Godot.Performance.Monitor.PipelineCompilationsDraw),
                        ["specialization"] = Godot.Performance.GetMonitor(Godot.Performance.Monitor.PipelineCompilationsSpecialization),
                    },
                    ["mdlLods"] = new Dictionary<string, object?>
                    {
                        ["surfacesWithLods"] = Peldelix.Models.Engine_MdlMesh.SurfacesWithLods,
                        ["terrainSurfacesWithLods"] = Peldelix.Level.Engine_LevelMesh.SurfacesWithLods,
                        ["surfacesWithoutLods"] = Peldelix.Models.Engine_MdlMesh.SurfacesWithoutLods,
                        ["surfacesWithGeneratedLods"] = Peldelix.Models.Engine_MdlAutoLod.Generated,
                        ["levelsAttached"] = Peldelix.Models.Engine_MdlMesh.LodLevelsAttached,
                        ["levelsDropped"] = Peldelix.Models.Engine_MdlMesh.LodLevelsDropped,
                    },
                    ["meshCompression"] = AndroidMeshCompression.Stats(),
                    ["displacement"] = AndroidDisplacementGate.Describe(
                        (GameEntities.Current?.GetViewport() ?? GetViewport())?.GetCamera3D()),
                    ["fps"] = Godot.Performance.GetMonitor(Godot.Performance.Monitor.TimeFps),
                    ["hitches"] = Hitches(),
                    ["bankCache"] = new Dictionary<string, object?>
                    {
                        ["residentMB"] = Math.Round(BnkFileSystem.NestedResidentBytes / (1024.0 * 1024.0), 1),
                        ["loads"] = BnkFileSystem.NestedLoads, ["evictions"] = BnkFileSystem.NestedEvictions,
                    },
                    ["instanceUpdates"] = Engine_InstanceUpdates.Report(),
                    ["shadowSkeletons"] = Engine_ShadowSkeletons.Report(),
                    ["gc"] = GcReport(),
                    ["tickClock"] = new Dictionary<string, object?>
                    {
                        ["playbackRate"] = Engine_TickClock.PlaybackRate, ["playheadVsNewest"] = Engine_TickClock.PlayheadVsNewest,
                        ["playhead"] = Engine_TickClock.Playhead, ["pairAlpha"] = Engine_TickClock.PairAlpha,
                        ["drawnFrames"] = Engine_DrawnFrame.Frames,
                        ["drawnAlpha"] = Engine_DrawnFrame.Alpha,
                        ["drawnPeriodTicks"] = Engine_DrawnFrame.Playhead.PeriodRatio,
                        ["pairAlphaAnchored"] = Engine_TickClock.PairAlphaAnchored,
                        ["hostPhase"] = Engine_TickClock.HostPhase,
                        ["useHostPhase"] = Engine_TickClock.UseHostPhase,
                        ["pairExtrapolated"] = Engine_TickClock.PairExtrapolatedFrames,
                        ["pairHeld"] = Engine_TickClock.PairHeldFrames,
                        ["pairFloored"] = Engine_TickClock.Pair.Floored,
                        ["pairWorstEarly"] = Engine_TickClock.Pair.WorstEarly,
                        ["swapIntervals"] = string.Join(",", Engine_DrawnFrame.SwapIntervals),
                        ["pairPeriodTicks"] = Engine_TickClock.PairPeriodTicks,
                        ["guestGameTick"] = Engine_TickClock.GuestGameTick,
                        ["statedStep"] = _statedClock is { } steppedClock ? Engine_TickClock.StatedStepPhase(steppedClock.Item1) : -1,
                        ["statedTicks"] = _statedClock is { } tickedClock ? Engine_TickClock.StatedTicks(tickedClock.Item1) : (double?)null,
                        ["clockFit"] = Engine_TickClock.Disciplined,
                        ["clockHost"] = Engine_TickClock.HostOwnsClock,
                        ["clockHostLive"] = Engine_TickClock.HostClockLive,
                        ["clockHostOffset"] = Engine_TickClock.HostTickOffset,
                        ["stampLostTicks"] = Engine_TickClock.StampLostTicks,
                        ["stampAheadTicks"] = Engine_TickClock.StampAheadTicks,
                        ["clockOffsetSnaps"] = Engine_TickClock.HostOffsetSnaps,
                        ["clockOffsetSnapWorst"] = Engine_TickClock.HostOffsetSnapWorst,
                        ["hostGrantLead"] = Engine_TickClock.HostGrantLead,
                        ["hostGrantWithheld"] = Engine_TickClock.HostGrantWithheld,
                        ["clockStated"] = Engine_TickClock.UseStatedClock,
                        ["timeBase"] = _timeBase?.Item1.ToString(),
                        ["timeBaseGranted"] = (_timeBase?.Item3 ?? 0) & 0xFFFFFFFFUL,
                        ["timeBaseLockedPerMille"] = (_timeBase?.Item3 ?? 0) >> 32,
                        ["timeBaseCapped"] = (_timeBase?.Item2 ?? 0) & 0xFFFFFFFFUL,
                        ["timeBaseDropped"] = (_timeBase?.Item2 ?? 0) >> 32,
                        ["timeBaseWatchdog"] = watchdog,
                        ["timeBasePending"] = pending,
                        ["timeBaseStepInFlight"] = stepInFlight,
                        ["clockStatedLive"] = Engine_TickClock.StatedLive,
                        ["simStepsSeen"] = SimStepsSeen,
                        ["simRebasedSteps"] = SimRebasedSteps,
                        ["simSkippedSteps"] = SimSkippedSteps,
                        ["simRebaseWorstSteps"] = SimRebaseWorstSteps,
                        ["statedSeconds"] = _statedClock?.Item1,
                        ["statedTick"] = _statedClock?.Item2,
                        ["statedHz"] = _statedHz,
                        ["periodUsec"] = Engine_TickClock.PeriodUsec,
                        ["fittedHz"] = 1e6 / Math.Max(Engine_TickClock.PeriodUsec, 1d),
                        ["playbackRateWorst"] = Engine_TickClock.PlaybackRateWorst,
                        ["drawLatencyTicks"] = Engine_TickClock.DrawLatencyTicks,
                        ["frameTicks"] = Engine_TickClock.FrameTicks,
                        ["slackTicks"] = Engine_TickClock.SlackMarginTicks,
                        ["sampled"] = Engine_TickClock.Sampled,
                        ["pin"] = Engine_TickClock.Pin,
                        ["starved"] = Engine_TickClock.Starved,
                        ["samples"] = Engine_TickClock.Samples,
                        ["restarts"] = Engine_TickClock.Restarts,
                    },
                    ["guestFrame"] = new Dictionary<string, object?>
                    {
                        ["frame"] = Engine_GuestFrame.Frame, ["unchangedHostFrames"] = Engine_GuestFrame.Unchanged,
                    },
                    ["entityWalk"] = new Dictionary<string, object?>
                    {
                        ["unchangedSkipped"] = GameEntities.UnchangedSkipped,
                        ["skipIndex"] = GameEntities.SkipIndexEnabled,
                        ["skipIndexHits"] = GameEntities.SkipIndexHits,
                        ["skipIndexHeld"] = GameEntities.SkipIndexHeld,
                        ["farRigPoseHz"] = GameEntities.FarRigPoseHz,
                        ["farRigsWritten"] = GameEntities.FarRigsWritten,
                        ["farRigsHeld"] = GameEntities.FarRigsHeld,
                        ["entities"] = GameEntities.LastWalkEntities, ["posed"] = GameEntities.LastWalkPosed,
                        ["posedWritten"] = GameEntities.LastWalkPosedWritten, ["pastPrologue"] = GameEntities.LastWalkPastPrologue,
                        ["rowsCharacter"] = GameEntities.TimedRowCounts[0], ["rowsRigProp"] = GameEntities.TimedRowCounts[1],
                        ["rowsChanged"] = GameEntities.TimedRowCounts[2], ["rowsStill"] = GameEntities.TimedRowCounts[3],
                        ["rowsStillDue"] = GameEntities.TimedStillRows[0], ["rowsStillNodeless"] = GameEntities.TimedStillRows[1],
                        ["rowsStillBuilding"] = GameEntities.TimedStillRows[2], ["rowsStillOther"] = GameEntities.TimedStillRows[3],
                        ["rigPropsHeld"] = GameEntities.LastWalkRigPropsHeld,
                        ["rigPropMiss"] = GameEntities.RigPropMissCounts(),
                        ["buildingsHeld"] = GameEntities.LastWalkBuildingsHeld, ["reparked"] = GameEntities.LastWalkReparked,
                        ["offscreenRigWalks"] = GameEntities.OffscreenRigWalks, ["offscreenDeferred"] = GameEntities.OffscreenDeferred,
                        ["movers"] = GameEntities.LastWalkMovers, ["rigs"] = GameEntities.LastWalkRigs,
                        ["nodes"] = GameEntities.LastWalkNodes, ["attached"] = GameEntities.LastWalkAttached,
                        ["creationsDeferred"] = GameEntities.CreationsDeferred,
                        ["lastWalkChanged"] = HostBridge.LastWalkChanged, ["lastWalkCount"] = HostBridge.LastWalkCount,
                        ["taken"] = HostEntityWalk.Taken, ["blended"] = GameEntities.BlendedEntities,
                        ["liveOnly"] = GameEntities.LiveOnlyEntities,
                        ["cameraBlended"] = GameWorld.BlendedCameras,
                        ["cameraCarried"] = GameWorld.CarriedCameras,
                        ["cameraLive"] = GameWorld.LiveOnlyCameras,
                        ["cameraNonFinite"] = GameWorld.NonFiniteCameras,
                        ["mouseLookOutstanding"] = GameWorld.MouseLookOutstanding,
                        ["mouseLookOutstandingPitch"] = GameWorld.MouseLookOutstandingPitch,
                        ["mouseLookMode"] = GameWorld.MouseLookMode,
                        ["mouseLookPivot"] = new[] { GameWorld.MouseLookPivot.X, GameWorld.MouseLookPivot.Y, GameWorld.MouseLookPivot.Z },
                        ["mouseLookAbsorbed"] = GameWorld.MouseLookAbsorbed,
                        ["mouseLookAbsorbedPitch"] = GameWorld.MouseLookAbsorbedPitch,
                        ["mouseLookAim"] = $"0x{GameWorld.MouseLookAim:X8}",
                        ["hostAimActive"] = GameWorld.HostAimActive,
                        ["hostAimObject"] = $"0x{GameWorld.HostAimObject:X8}",
                        ["mouseLookTorn"] = GameWorld.MouseLookTornReads,
                        ["mouseLookDevice"] = Peldelix.Ui.Engine_UiInputMode.KeyboardMouse,
                        ["mouseLookFlicks"] = GameWorld.MouseLookFlicks,
                        ["torn"] = HostEntityWalk.TornWalks,
                        ["tornSpanWorst"] = HostEntityWalk.WalkTickSpanWorst,
                        ["waited"] = HostEntityWalk.Waited,
                        ["walkMs"] = HostEntityWalk.LastWalkMs,
                    },
                    ["frameMs"] = Godot.Performance.GetMonitor(Godot.Performance.Monitor.TimeProcess) * 1000.0,
                    ["physicsMs"] = Godot.Performance.GetMonitor(Godot.Performance.Monitor.TimePhysicsProcess) * 1000.0,
                    ["drawCalls"] = Godot.Performance.GetMonitor(Godot.Performance.Monitor.RenderTotalDrawCallsInFrame),
                    ["primitives"] = Godot.Performance.GetMonitor(Godot.Performance.Monitor.RenderTotalPrimitivesInFrame),
                    ["videoMemMB"] = Godot.Performance.GetMonitor(Godot.Performance.Monitor.RenderVideoMemUsed) / (1024.0 * 1024.0),
                    ["textureMemMB"] = Godot.Performance.GetMonitor(Godot.Performance.Monitor.RenderTextureMemUsed) / (1024.0 * 1024.0),
                    ["bufferMemMB"] = Godot.Performance.GetMonitor(Godot.Performance.Monitor.RenderBufferMemUsed) / (1024.0 * 1024.0),
                    ["nodes"] = Godot.Performance.GetMonitor(Godot.Performance.Monitor.ObjectNodeCount),
                    ["staticMemMB"] = Godot.Performance.GetMonitor(Godot.Performance.Monitor.MemoryStatic) / (1024.0 * 1024.0),
                };
                return Ok(metricsReport);
            case "input-record":
                {
                    // Records the live pad to a JSONL file that `input-replay` can drive.
                    string doWhat = root.TryGetProperty("do", out JsonElement doEl) ? doEl.GetString() ?? string.Empty : string.Empty;
                    if (doWhat == "start")
                    {
                        // start throws away any recording in progress and begins an empty one.
                        _recording = new List<PadFrame>();
                        return Ok(new Dictionary<string, object?> { ["recording"] = true });
                    }
                    if (doWhat == "stop")
                    {
                        var frames = _recording;
                        // The recording is cleared before the checks, so stop always ends
                        // recording, even when it then fails for having no frames.
                        _recording = null;
                        if (frames == null || frames.Count == 0)
                        {
                            return new Dictionary<string, object?> { ["ok"] = false, ["error"] = "nothing recorded" };
                        }
                        string path = root.TryGetProperty("path", out JsonElement pthEl) && pthEl.GetString() is { Length: > 0 } pathText
                            ? pathText
                            : ProjectSettings.GlobalizePath($"user://logs/pad-{DateTime.Now:HHmmss}.jsonl");
                        var sb = new System.Text.StringBuilder();
                        foreach (PadFrame fr in frames)
                        {
                            // One JSON object per line, in recorded order, which is the layout
                            // input-replay reads back.
                            sb.AppendLine(JsonSerializer.Serialize(fr, Engine_JsonContext.Default.PadFrame));
                        }
                        File.WriteAllText(path, sb.ToString());
                        return Ok(new Dictionary<string, object?> { ["frames"] = frames.Count, ["path"] = path });
                    }
                    return new Dictionary<string, object?> { ["ok"] = false, ["error"] = "do must be start or stop" };
                }
            case "input-replay":
                {
                    // Loads a recorded JSONL file for replay through the pad.
                    string path = root.TryGetProperty("path", out JsonElement pthEl2) ? pthEl2.GetString() ?? string.Empty : string.Empty;
                    try
                    {
                        var frames = new List<PadFrame>();
                        foreach (string line in File.ReadLines(path))
                        {
                            // Empty lines are skipped. Any other line must parse as a PadFrame.
                            if (line.Length != 0)
                            {
                                frames.Add(JsonSerializer.Deserialize<PadFrame>(line, Engine_JsonContext.Default.PadFrame)!);
                            }
                        }
                        // _replay is replaced and the cursor reset only after every line has
                        // parsed. A missing file or a bad line throws, is caught below, and leaves
                        // the previous replay untouched.
                        _replay = frames.ToArray();
                        _replayAt = 0;
                        return Ok(new Dictionary<string, object?> { ["frames"] = frames.Count });
                    }
                    catch (Exception e)
                    {
                        return new Dictionary<string, object?> { ["ok"] = false, ["error"] = e.Message };
                    }
                }
            case "achievements":
                {
                    // The achievement store and the toast: read it, unlock, re-lock, reset, show a toast or
                    // set a presentation dial.
                    string verb = root.TryGetProperty("do", out JsonElement adEl) ? adEl.GetString() ?? "state" : "state";
                    uint achievementId = root.TryGetProperty("id", out JsonElement aiEl) && aiEl.ValueKind == JsonValueKind.Number
                        ? aiEl.GetUInt32() : 0;
                    var toast = Engine_AchievementToast.Current;
                    var achievementReport = new Dictionary<string, object?>();
                    switch (verb)
                    {
                        case "unlock":
                        case "toast":
                            // unlock and toast both need an id the title defines. An unknown id
                            // fails before anything changes.
                            AchievementDefinition? defined = Engine_Achievements.Definition(achievementId);
                            if (defined == null)
                            {
                                return new Dictionary<string, object?> { ["ok"] = false, ["error"] = $"{achievementId} is not an achievement this title defines — `do: list` names them" };
                            }
                            if (verb == "unlock")
                            {
                                achievementReport["newlyUnlocked"] = Engine_Achievements.DebugUnlock(achievementId);
                                achievementReport["note"] = (bool)achievementReport["newlyUnlocked"]!
                                    ? "unlocked — the toast is queued and the store is written"
                                    : "already unlocked — `do: lock` first to see it unlock again";
                                // Every path that succeeds ends at case state, so each reply
                                // carries the full store state after the change.
                                goto case "state";
                            }
                            toast?.ShowNow(achievementId, true);
                            achievementReport["toasting"] = toast != null;
                            goto case "state";
                        case "dial":
                            string dialName = root.TryGetProperty("name", out JsonElement dialEl) ? dialEl.GetString() ?? string.Empty : string.Empty;
                            // The dial changes only when value is a number and SetDial accepts the
                            // name. Otherwise the reply lists the known dials.
                            if (root.TryGetProperty("value", out JsonElement dv) && dv.ValueKind == JsonValueKind.Number
                                && Peldelix.Ui.Engine_AchievementToast.SetDial(dialName, dv.GetSingle()))
                            {
                                goto case "state";
                            }
                            return new Dictionary<string, object?>
                            {
                                ["ok"] = false, ["error"] = $"dial needs a known name and a number — got '{dialName}'",
                                ["dials"] = Peldelix.Ui.Engine_AchievementToast.Dials,
                            };
                        case "lock":
                            // lock with no id is refused, because reset is the path that passes 0
                            // to DebugLock.
                            if (achievementId == 0)
                            {
                                return new Dictionary<string, object?> { ["ok"] = false, ["error"] = "lock needs an id — `do: reset` re-locks everything" };
                            }
                            achievementReport["relocked"] = Engine_Achievements.DebugLock(achievementId);
                            goto case "state";
                        case "reset":
                            achievementReport["relocked"] = Engine_Achievements.DebugLock(0);
                            goto case "state";
                        default:
                            return new Dictionary<string, object?> { ["ok"] = false, ["error"] = $"unknown verb '{verb}' — state, list, unlock, lock, reset, toast or dial" };
                        case "state":
                        case "list":
                            // list passes true to Describe and state passes false. The toast
                            // fields fall back when there is no toast node.
                            foreach (var (key, value) in Engine_Achievements.Describe(verb == "list"))
                            {
                                achievementReport[key] = value;
                            }
                            achievementReport["dials"] = Peldelix.Ui.Engine_AchievementToast.Dials;
                            achievementReport["toast"] = toast?.State ?? "no toast node (no game window)";
                            achievementReport["toastsShown"] = toast?.Shown ?? 0;
                            achievementReport["lastToast"] = toast?.LastShown;
                            return Ok(achievementReport);
                    }
                }
            case "elements":
                {
                    string filter = root.TryGetProperty("match", out JsonElement elMatch) ? elMatch.GetString() ?? string.Empty : string.Empty;
                    // limit defaults to 40, and a match is required.
                    int wantElements = root.TryGetProperty("limit", out JsonElement elLimit) ? elLimit.GetInt32() : 40;
                    if (filter.Length == 0)
                    {
                        return new Dictionary<string, object?> { ["ok"] = false, ["error"] = "elements needs a match" };
                    }
                    return Ok(new Dictionary<string, object?> { ["elements"] = Engine_UiOwnedBook.DescribeLive(filter, wantElements) });
                }
            case "log":
                // lines defaults to 40 and match to the empty string.
                int wantLines = root.TryGetProperty("lines", out JsonElement llEl) ? llEl.GetInt32() : 40;
                string logFilter = root.TryGetProperty("match", out JsonElement llFilter) ? llFilter.GetString() ?? string.Empty : string.Empty;
                return Ok(Tail(wantLines, logFilter));
            case "hud":
                // The HUD's meters and pieces, with the binding and walk profiles since the last read.
                string hudMatch = root.TryGetProperty("match", out JsonElement hmEl) ? hmEl.GetString() ?? string.Empty : string.Empty;
                var spellRead = HostBridge.GetSpellAssign();
                // The profile counters are in Stopwatch ticks. This factor turns them into
                // milliseconds: with a frequency of 10,000,000 one tick is 0.0001 ms.
                double milliseconds = 1000.0 / System.Diagnostics.Stopwatch.Frequency;
                var bindProfile = new Dictionary<string, object?>
                {
                    ["calls"] = Engine_UiCloneBinding.AppliedCalls,
                    ["nodes"] = Engine_UiCloneBinding.AppliedNodes,
                    ["transformMs"] = Engine_UiCloneBinding.TicksTransform * milliseconds,
                    ["drawMs"] = Engine_UiCloneBinding.TicksDraw * milliseconds,
                    ["materialMs"] = Engine_UiCloneBinding.TicksMaterial * milliseconds,
                    ["textureMs"] = Engine_UiCloneBinding.TicksTexture * milliseconds,
                    ["masksMs"] = Engine_UiCloneBinding.TicksMasks * milliseconds,
                };
                // Each profile is reset right after it is copied, so every hud read covers the
                // time since the previous read.
                Engine_UiCloneBinding.ResetProfile();
                var walkProfile = new Dictionary<string, object?>
                {
                    ["walks"] = Engine_HudView.Walks,
                    ["pieces"] = Engine_HudView.WalkedPieces,
                    ["valuesMs"] = Engine_HudView.TicksValues * milliseconds,
                    ["gatesMs"] = Engine_HudView.TicksGates * milliseconds,
                    ["applyMs"] = Engine_HudView.TicksApply * milliseconds,
                    ["pipMs"] = Engine_HudView.TicksPip * milliseconds,
                    ["textsMs"] = Engine_HudView.TicksTexts * milliseconds,
                    ["placeMs"] = Engine_HudView.TicksPlace * milliseconds,
                    ["transformMs"] = Engine_HudView.TicksTransform * milliseconds,
                    ["driveMs"] = Engine_HudView.TicksDrive * milliseconds,
                };
                Engine_HudView.ResetWalkProfile();
                Engine_HudValues? hudValues = Engine_HudView.Current?.Values;
                var healthMeters = new Dictionary<string, object?>();
                // Both players' health meters.
                foreach (string handle in new[] { "PlayerHealth", "PlayerHealthMax", "CoopHealth", "CoopHealthMax" })
                {
                    // Each handle name is resolved through Handle.For. The value is null when
                    // there is no HUD view.
                    healthMeters[handle] = hudValues?.Meter(Peldelix.Ui.Engine_HudValues.Handle.For(handle));
                }
                return Ok(new Dictionary<string, object?>
                {
                    ["healthMeters"] = healthMeters,
                    ["bindProfile"] = bindProfile,
                    ["walkProfile"] = walkProfile,
                    ["pieces"] = Engine_HudView.Current?.Describe(hudMatch),
                    ["pipAnchorsFound"] = string.Join(",", Engine_HudView.PipAnchorsFound),
                    ["pipAnchorsMissing"] = string.Join(",", Engine_HudView.PipAnchorsMissing),
                    ["meter"] = Meter(),
                    ["spell"] = new Dictionary<string, object?>
                    {
                        ["known"] = spellRead.Known, ["assigned"] = spellRead.Assigned,
                        ["offered"] = spellRead.Offered, ["abilitiesMode"] = spellRead.AbilitiesMode,
                        ["wheelOpen"] = spellRead.WheelOpen,
                    },
                });
            case "watch":
                {
                    // Arms an address for the animation system's watch trace.
                    if (root.TryGetProperty("address", out JsonElement watchEl))
                    {
                        string text = watchEl.GetString() ?? string.Empty;
                        // An optional 0x prefix, in either case, is stripped before the hex parse.
                        // Text that does not parse sets the watch address to 0.
                        if (text.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
                        {
                            text = text.Substring(2);
                        }
                        Peldelix.Animations.Engine_ClipAnimator.WatchAddress = uint.TryParse(text, System.Globalization.NumberStyles.HexNumber, CultureInfo.InvariantCulture, out uint watchParsed) ? watchParsed : 0;
                    }
                    return Ok(new Dictionary<string, object?> { ["watching"] = $"{Peldelix.Animations.Engine_ClipAnimator.WatchAddress:X8}", ["trace"] = Peldelix.Animations.Engine_ClipAnimator.WatchTrace() });
                }
            case "alpha":
                // The entities' blend-alpha trace and the clip playheads' counters.
                return Ok(new Dictionary<string, object?> { ["trace"] = Engine_EntitySkeleton.AlphaTrace(), ["clipRestarts"] = Engine_ClipPlayhead.Restarts, ["clipSaturated"] = Engine_ClipPlayhead.Saturated });
            case "camera":
                {
                    // The active camera's pose and the tick timeline's state; `trace` arms a camera trace.
                    var movementWorld = (GetTree().Root.FindChild("GameWorld", recursive: true, owned: false) as GameWorld);
                    if (root.TryGetProperty("trace", out JsonElement cameraTrace) && cameraTrace.ValueKind == JsonValueKind.Number)
                    {
                        // trace takes a number and returns at once with whether a GameWorld was
                        // found. No pose is read on that call.
                        movementWorld?.BeginCameraTrace(cameraTrace.GetInt32());
                        return Ok(new Dictionary<string, object?> { ["tracing"] = movementWorld != null });
                    }
                    Camera3D? viewportCamera = GetViewport().GetCamera3D();
                    return Ok(new Dictionary<string, object?>
                    {
                        ["position"] = viewportCamera == null ? null : new[] { viewportCamera.GlobalPosition.X, viewportCamera.GlobalPosition.Y, viewportCamera.GlobalPosition.Z },
                        ["forward"] = viewportCamera == null ? null : new[] { -viewportCamera.GlobalBasis.Z.X, -viewportCamera.GlobalBasis.Z.Y, -viewportCamera.GlobalBasis.Z.Z },
                        ["up"] = viewportCamera == null ? null : new[] { viewportCamera.GlobalBasis.Y.X, viewportCamera.GlobalBasis.Y.Y, viewportCamera.GlobalBasis.Y.Z },
                        ["fov"] = viewportCamera?.Fov,
                        ["trace"] = movementWorld?.CameraTraceReport(),
                        ["timelineSnaps"] = Engine_TickTimeline.Snaps,
                        ["timelineSaturated"] = Engine_TickTimeline.Saturated,
                        ["pace"] = Engine_DrawAdvance.Pace,
                        ["motionArrivalFit"] = Engine_TickTimeline.ArrivalFit,
                        ["arrivalFits"] = Engine_ArrivalFit.Live,
                        ["arrivalStops"] = Engine_ArrivalFit.Stops,
                        ["guestPaused"] = Engine_StatedPause.Latched,
                        ["pausedFrames"] = Engine_StatedPause.HeldFrames,
                        ["pausedFramesTotal"] = Engine_StatedPause.HeldFramesTotal,
                        ["pauses"] = Engine_StatedPause.Pauses,
                        ["marginTicks"] = Engine_DrawnFrame.Playhead.MarginTicks,
                        ["latenessTicks"] = Engine_DrawnFrame.Playhead.LatenessTicks,
                        ["cameraCarried"] = GameWorld.CarriedCameras,
                    });
                }
            case "shot":
                // A screenshot, or with `addr` a close-up of one entity: `arm` sets it up, a later call saves it.
                string shotPath = root.TryGetProperty("path", out JsonElement shEl) ? shEl.GetString() ?? string.Empty : string.Empty;
                if (root.TryGetProperty("addr", out JsonElement shAddr) && shAddr.ValueKind == JsonValueKind.String)
                {
                    // With addr the request is a close-up. arm sets it up, and a later call
                    // without arm saves the image.
                    uint shTarget = Convert.ToUInt32(shAddr.GetString(), 16);
                    if (root.TryGetProperty("arm", out JsonElement arm) && arm.ValueKind == JsonValueKind.True)
                    {
                        string headBone = Engine_TitleGame.Active.Rig.BoneName(Engine_TitleRig.RigRole.Head) ?? string.Empty;
                        // bone defaults to the title rig's head bone, distance to 0.6 and size to
                        // 512.
                        string bone = root.TryGetProperty("bone", out JsonElement boneEl) ? boneEl.GetString() ?? headBone : headBone;
                        float distance = root.TryGetProperty("distance", out JsonElement distanceEl) ? (float)distanceEl.GetDouble() : 0.6f;
                        int size = root.TryGetProperty("size", out JsonElement sizeEl) ? sizeEl.GetInt32() : 512;
                        bool closeupArmed = GameEntities.Current?.ArmCloseup(shTarget, bone, distance, size) ?? false;
                        return Ok(new Dictionary<string, object?> { ["armed"] = closeupArmed });
                    }
                    Image? closeupImage = GameEntities.Current?.CloseupImage();
                    // Saving needs both an armed close-up image and a path. Without them the reply
                    // is ok with the error text not armed.
                    if (closeupImage == null || shotPath.Length == 0)
                    {
                        return Ok(new Dictionary<string, object?> { ["error"] = "not armed" });
                    }
                    string? shotDir = Path.GetDirectoryName(shotPath);
                    // The target folder is created when the path has one, so saving into a new
                    // folder does not fail.
                    if (!string.IsNullOrEmpty(shotDir))
                    {
                        Directory.CreateDirectory(shotDir);
                    }
                    return Ok(new Dictionary<string, object?> { ["path"] = shotPath, ["saved"] = closeupImage.SavePng(shotPath) == Error.Ok, ["width"] = closeupImage.GetWidth() });
                }
                return Ok(Shot(shotPath));
            case "flicker":
                // Requests a dump of the flicker-trap registers when the trap is armed.
                bool armed = Engine_PostFxEffect.TrapArmed;
                // The dump is requested only when the trap is armed. lastDump is always sent, so a
                // second call can pick up the path written since.
                if (armed)
                {
                    Engine_PostFxEffect.RequestTrapDump();
                }
                return Ok(new Dictionary<string, object?>
                {
                    ["armed"] = armed,
                    ["lastDump"] = Engine_PostFxEffect.TrapLastDump,
                    ["note"] = armed ? "ring written on the next rendered frame; call again for its path" : "not armed: set postfx_flicker_trap to a ratio above 1 and relaunch",
                });
            case "press":
                // Holds pad buttons, sticks and triggers on one pad for N frames.
                uint buttons = (uint)(root.TryGetProperty("buttons", out JsonElement buttonsEl) ? buttonsEl.GetInt64() : 0);
                int pressFrameCount = root.TryGetProperty("frames", out JsonElement framesEl) ? framesEl.GetInt32() : 8;
                int padIndex = root.TryGetProperty("pad", out JsonElement pd) ? pd.GetInt32() : 0;
                // Pads outside 0 to 3 are refused before any field changes.
                if (padIndex < 0 || padIndex > 3)
                {
                    return new Dictionary<string, object?> { ["ok"] = false, ["error"] = $"pad {padIndex} is not 0..3" };
                }
                _pressPad = padIndex;
                // The pad's bit is set in _debugPads and stays set after the hold ends. Pad 2 sets
                // bit value 4.
                _debugPads |= 1 << padIndex;
                _pressed = buttons;
                // A frame count below 1 becomes 1, so every press lasts at least one frame.
                _pressFrames = pressFrameCount < 1 ? 1 : pressFrameCount;
                _stickLX = StickAxis(root, "lx");
                _stickLY = StickAxis(root, "ly");
                _stickRX = StickAxis(root, "rx");
                _stickRY = StickAxis(root, "ry");
                // Each trigger is clamped to 0 through 1 and scaled to 0 through 255 with the
                // fraction cut off, so 0.5 gives 127.
                _trigL = (uint)(root.TryGetProperty("lt", out JsonElement lt) ? (int)(Mathf.Clamp((float)lt.GetDouble(), 0f, 1f) * 255f) : 0);
                _trigR = (uint)(root.TryGetProperty("rt", out JsonElement rt) ? (int)(Mathf.Clamp((float)rt.GetDouble(), 0f, 1f) * 255f) : 0);
                // Sticks and triggers are held for as long as the buttons only when at least one
                // of them is non-zero. Otherwise the stick hold is 0 frames.
                _stickFrames = (_stickLX != 0 || _stickLY != 0 || _stickRX != 0 || _stickRY != 0 || _trigL != 0 || _trigR != 0) ? _pressFrames : 0;
                return Ok(new Dictionary<string, object?> { ["buttons"] = buttons, ["pad"] = padIndex, ["frames"] = _pressFrames, ["sticks"] = _stickFrames > 0 });
            case "input":
                return Ok(new Dictionary<string, object?> { ["keys"] = GameInput.DescribeKeys() });
            case "mouse":
                // A synthetic mouse event: a relative motion first, then an optional click and wheel notches.
                Vector2 at = new Vector2(root.TryGetProperty("x", out JsonElement mx) ? (float)mx.GetDouble() : 0f, root.TryGetProperty("y", out JsonElement my) ? (float)my.GetDouble() : 0f);
                InputEventMouseMotion step = new InputEventMouseMotion();
                step.Position = at;
                step.GlobalPosition = at;
                // The relative motion is always 8 by 8, whatever the position.
                step.Relative = new Vector2(8f, 8f);
                Input.ParseInputEvent(step);
                string click = root.TryGetProperty("click", out JsonElement mc) ? mc.GetString() ?? string.Empty : string.Empty;
                // Only left and right click. Any other click text sends only the motion and the
                // wheel.
                MouseButton btn = click switch { "left" => MouseButton.Left, "right" => MouseButton.Right, _ => MouseButton.None };
                if (btn != MouseButton.None)
                {
                    // Press and release are parsed in the same call.
                    InputEventMouseButton press = new InputEventMouseButton();
                    press.Position = at;
                    press.GlobalPosition = at;
                    press.ButtonIndex = btn;
                    press.Pressed = true;
                    Input.ParseInputEvent(press);
                    InputEventMouseButton release = new InputEventMouseButton();
                    release.Position = at;
                    release.GlobalPosition = at;
                    release.ButtonIndex = btn;
                    release.Pressed = false;
                    Input.ParseInputEvent(release);
                }
                int wheel = root.TryGetProperty("wheel", out JsonElement wh2) ? wh2.GetInt32() : 0;
                // A negative wheel gives that many wheel-up notches and a positive one that many
                // wheel-down notches, so -3 sends three up presses and three releases.
                for (int i = 0; i < System.Math.Abs(wheel); i++)
                {
                    // Wheel up (negative) and down (positive), one press and release per notch.
                    MouseButton wb = wheel < 0 ? MouseButton.WheelUp : MouseButton.WheelDown;
                    InputEventMouseButton press = new InputEventMouseButton();
                    press.Position = at;
                    press.GlobalPosition = at;
                    press.ButtonIndex = wb;
                    press.Pressed = true;
                    Input.ParseInputEvent(press);
                    InputEventMouseButton release = new InputEventMouseButton();
                    release.Position = at;
                    release.GlobalPosition = at;
                    release.ButtonIndex = wb;
                    release.Pressed = false;
                    Input.ParseInputEvent(release);
                }
                return Ok(new Dictionary<string, object?> { ["x"] = at.X, ["y"] = at.Y, ["click"] = click, ["wheel"] = wheel });
            case "key":
                // A key press held for N frames.
                string keyName = root.TryGetProperty("name", out JsonElement kn) ? kn.GetString() ?? string.Empty : string.Empty;
                // Names are resolved by Godot's keycode lookup, and a name it does not know is
                // refused with the name echoed back.
                Key code = OS.FindKeycodeFromString(keyName);
                if (code == Key.None)
                {
                    return new Dictionary<string, object?> { ["ok"] = false, ["error"] = $"no key named '{keyName}'" };
                }
                // A key still held from a previous call is released first.
                if (_heldKey != Key.None)
                {
                    // The frame count is set to 1 before the release call and then replaced by the
                    // new hold's count below.
                    _keyFrames = 1;
                    ReleaseHeldKey();
                }
                int keyFrames = root.TryGetProperty("frames", out JsonElement kf) ? kf.GetInt32() : 8;
                InputEventKey keyPress = new InputEventKey();
                keyPress.Keycode = code;
                keyPress.PhysicalKeycode = code;
                keyPress.Pressed = true;
                Input.ParseInputEvent(keyPress);
                _heldKey = code;
                // A frame count below 1 becomes 1. The key is pressed now and stays held while
                // _keyFrames lasts.
                _keyFrames = keyFrames < 1 ? 1 : keyFrames;
                return Ok(new Dictionary<string, object?> { ["key"] = OS.GetKeycodeString(code), ["frames"] = _keyFrames });
            default:
                // The active title's own verbs.
                if (Engine_TitleGame.Active.DebugRequest(op, root) is { } titleAnswer)
                {
                    return Ok(titleAnswer);
                }
                {
                    var unknownOps = new Dictionary<string, object?>();
                    unknownOps["ok"] = false;
                    unknownOps["error"] = $"unknown op '{op}'";
                    unknownOps["titleOps"] = Engine_TitleGame.Active.DebugOps;
                    // The list names built-in ops for the client's information, beside the title's
                    // own ops. It is a fixed array and is not built from the cases above.
                    unknownOps["ops"] = new[] { "ping", "state", "rows", "frontend", "elements", "peek", "threads", "objects", "perf", "exports", "cvars", "cvar-set", "vfs", "sockets", "menu", "action", "call", "lua", "call-result", "poke", "heap", "heapcensus", "probe", "guestlog", "mark", "metrics", "input-record", "input-replay", "wait", "log", "shot", "flicker", "press", "key", "mouse", "input", "gdb", "achievements", "gpuprofile", "capture", "hang" };
                    return unknownOps;
                }
        }
    }
}
