using System;
using System.Collections.Generic;
using Godot;

namespace Peldelix.Ui;

/// <summary>
/// The GUI-driving module of Peldelix's managed code. Every GUI native the runtime hands over is
/// named and counted. The ones with a registered handler are routed to it. The ones marked as
/// observed are reported with their reason. The rest are reported with the guest's own
/// arguments, so a census can say which natives are still unrouted.
/// </summary>
public sealed class Engine_UiGuiNatives
{
    public delegate void Handler(Engine_UiModel.GuiNativeCall call);

    /// <summary>Native name → the handler that feeds its arguments to the owned side.</summary>
    private readonly Dictionary<string, Handler> _handlers = new(StringComparer.Ordinal);

    /// <summary>Calls received that have no handler, by name, and the count of each.</summary>
    private readonly Dictionary<string, int> _unhandled = new(StringComparer.Ordinal);
    private readonly Dictionary<string, int> _handled = new(StringComparer.Ordinal);

    /// <summary>Natives that are reported but not acted on, with the reason —
    /// <see cref="Observe"/>.</summary>
    private readonly Dictionary<string, string> _observed = new(StringComparer.Ordinal);
    private ulong _seen;
    private bool _reportedLive;
    private double _sinceCensus;

    /// <summary>
    /// Registering a name again replaces its handler. A name that is both registered and observed
    /// is routed, because Drive checks handlers first.
    /// </summary>
    public void Register(string name, Handler handler) => _handlers[name] = handler;

    /// <summary>
    /// A native that is reported as observed rather than routed. Its first call prints the
    /// reason, and the census lists it apart from the natives that are simply not routed.
    /// </summary>
    public void Observe(string name, string reason) => _observed[name] = reason;

    /// <summary>True when the module gives this native an owner.</summary>
    public bool Handles(string name) => _handlers.ContainsKey(name);

    /// <summary>Drain the runtime's GUI-native mailbox and dispatch. Called once a frame.</summary>
    public void Drive()
    {
        // An empty drain still checks for liveness, because the seam can be named before any call
        // arrives. Only drives that delivered calls count toward the census.
        List<Engine_UiModel.GuiNativeCall> calls = Engine_UiSource.Current.TakeGuiNativeCalls();
        if (calls.Count == 0)
        {
            ReportLiveOnce();
            return;
        }
        foreach (Engine_UiModel.GuiNativeCall call in calls)
        {
            _seen++;
            if (_handlers.TryGetValue(call.Name, out Handler? handler))
            {
                // The first-call line is printed before the handler runs, so it appears even if
                // the handler throws.
                NoteHandled(call);
                handler(call);
            }
            else
            {
                NoteUnhandled(call);
            }
        }
        ReportLiveOnce();
        ReportCensusPeriodically();
    }

    /// <summary>
    /// The census, printed once every 600 drives that delivered calls rather than on the wall
    /// clock.
    /// </summary>
    private void ReportCensusPeriodically()
    {
        _sinceCensus++;
        // Counts only drives that delivered calls. At 60 frames a second with calls every frame,
        // that is one census about every 10 seconds.
        if (_sinceCensus < 600)
        {
            return;
        }
        _sinceCensus = 0;
        GD.Print("[ui-cut] census — " + Census());
    }

    /// <summary>
    /// Says once, on the console, that the GUI seam is live. The message is printed as soon as
    /// the runtime reports at least one named native.
    /// </summary>
    private void ReportLiveOnce()
    {
        // Once printed, this never prints again. Until then it is retried every drive.
        if (_reportedLive || !Engine_UiSource.Current.IsLive)
        {
            return;
        }
        (ulong calls, uint pending, uint observers) = Engine_UiSource.Current.GuiNativeCounters();
        // Nothing has named the seam yet, so there is nothing to say.
        if (observers == 0)
        {
            return;
        }
        _reportedLive = true;
        GD.Print(
            $"[ui-cut] the GUI seam is live — {observers} native(s) named by the registration " +
            $"hook, {calls} call(s) intercepted so far ({pending} pending). {_handlers.Count} " +
            "of them routed to an owned surface.");
    }

    private void NoteHandled(Engine_UiModel.GuiNativeCall call)
    {
        // A name not yet seen leaves n at 0, so only its first call prints.
        _handled.TryGetValue(call.Name, out int n);
        _handled[call.Name] = n + 1;
        if (n == 0)
        {
            GD.Print($"[ui-cut] GUI.{call.Name} is OWNED — first call " + Describe(call));
        }
    }

    private void NoteUnhandled(Engine_UiModel.GuiNativeCall call)
    {
        _unhandled.TryGetValue(call.Name, out int n);
        _unhandled[call.Name] = n + 1;
        // Only a name's first call is printed. Later calls only raise its count.
        if (n != 0)
        {
            return;
        }
        // Observed natives print their reason instead of their arguments.
        if (_observed.TryGetValue(call.Name, out string? reason))
        {
            GD.Print($"[ui-cut] GUI.{call.Name} observed, not routed — {reason}");
            return;
        }
        GD.Print(
            $"[ui-cut] GUI.{call.Name} NOT ROUTED — {Describe(call)} " +
            $"({_unhandled.Count} distinct unrouted so far)");
    }

    /// <summary>A call's arguments as one printable line.</summary>
    public static string Describe(Engine_UiModel.GuiNativeCall call)
    {
        IReadOnlyList<Engine_UiModel.GuiNativeArgument>? args = call.Arguments;
        if (args == null || args.Count == 0)
        {
            return "()";
        }
        var parts = new List<string>(args.Count);
        foreach (Engine_UiModel.GuiNativeArgument a in args)
        {
            // Numbers print their text as given. Strings are wrapped in single quotes with no
            // escaping, and any other kind prints as a fixed placeholder.
            parts.Add(a.Kind switch
            {
                Engine_UiModel.GuiNativeArgumentKind.Number => a.Text,
                Engine_UiModel.GuiNativeArgumentKind.Boolean => a.Boolean ? "true" : "false",
                Engine_UiModel.GuiNativeArgumentKind.String => "'" + a.Text + "'",
                Engine_UiModel.GuiNativeArgumentKind.None => "nil",
                _ => "<table/fn>",
            });
        }
        return "(" + string.Join(", ", parts) + ")";
    }

    /// <summary>Routed, observed and not-routed counts, sorted, as one line.</summary>
    public string Census()
    {
        var routed = new List<string>();
        foreach (KeyValuePair<string, int> kv in _handled) routed.Add($"{kv.Key}={kv.Value}");
        var unrouted = new List<string>();
        foreach (KeyValuePair<string, int> kv in _unhandled) unrouted.Add($"{kv.Key}={kv.Value}");
        routed.Sort(StringComparer.Ordinal);
        unrouted.Sort(StringComparer.Ordinal);
        var observed = new List<string>();
        // Walks backwards so RemoveAt never shifts an entry not yet visited.
        for (int i = unrouted.Count - 1; i >= 0; i--)
        {
            // Each entry was built as "name=count", so the name is everything before the first
            // '='.
            string name = unrouted[i][..unrouted[i].IndexOf('=')];
            if (_observed.ContainsKey(name))
            {
                observed.Add(unrouted[i]);
                unrouted.RemoveAt(i);
            }
        }
        // Entries were collected in reverse, so they are sorted again.
        observed.Sort(StringComparer.Ordinal);
        // For example: "12 GUI call(s): ROUTED [A=3] OBSERVED [B=1] NOT ROUTED [C=8]". The leading
        // total counts every call, routed or not.
        return $"{_seen} GUI call(s): " +
               $"ROUTED [{string.Join(" ", routed)}] " +
               $"OBSERVED [{string.Join(" ", observed)}] " +
               $"NOT ROUTED [{string.Join(" ", unrouted)}]";
    }
}
