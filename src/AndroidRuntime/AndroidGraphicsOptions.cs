/*
 * Holds the Android graphics menu as a fixed table of options and the helpers that move between
 * their steps and build store writes. Each option has an ordered list of step strings and a label
 * function. Parse reads every value as a number, with true as 1 and false or unreadable text as 0.
 * Index then finds the nearest step, so Step, CanStep, Writes and Label all work on stored values
 * that fall between steps. Applies checks an option's Needs key through a lookup that the caller
 * supplies.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Peldelix.Core;
using Peldelix.Lighting;
using Peldelix.Models;

namespace Peldelix.AndroidRuntime;

// The Android tuning options. Each option is one setting key with its steps
// in order. The option's label function turns a step's value into display
// text. A linked companion key takes its own value at the same step.
public static class AndroidGraphicsOptions
{
    /// <summary>
    /// Steps are in menu order, not in numeric order. Several lists end in "0" for All, and
    /// mesh_lod_pixels runs downward, so stepping up from "2" in prop_cull_distance_scale reaches
    /// "0" (All), and "0" is the last step even though it is the smallest number.
    /// </summary>
    public static readonly AndroidGraphicsOption[] All = new[]
    {
        new AndroidGraphicsOption(
            "render_scale_percent",
            "Resolution",
            AndroidGraphicsImpact.High,
            "How sharp the world is drawn, as a share of the screen's own "
            + "resolution. Menus and text stay sharp either way. The biggest "
            + "single cost: lower is softer and faster.",
            new[] { "30", "40", "45", "50", "60", "67", "75", "85", "100" },
            v => Number(v) + "%"),
        new AndroidGraphicsOption(
            "mesh_lod_pixels",
            "Distant detail",
            AndroidGraphicsImpact.Medium,
            "How soon models, trees and the ground switch to their simpler "
            + "versions as they get further away. Low switches early (plainer "
            + "distance, faster); Ultra keeps full detail furthest.",
            new[] { "4", "3", "2", "1", "0.5" },
            v => v switch
            {
                4 => "Low",
                3 => "Medium",
                2 => "High",
                1 => "Ultra",
                0.5 => "Max",
                _ => Number(v),
            })
        {
            // Each companion array lines up with the steps above by index. Choosing "2" (index 2)
            // also writes tree_lod_bias 0.75 and terrain_lod_bias 1. Every Values array must have
            // at least as many entries as Steps, or Writes indexes past its end.
            Linked = new (string Key, string[] Values)[]
            {
                ("tree_lod_bias", new[] { "0.5", "0.5", "0.75", "1", "1" }),
                ("terrain_lod_bias", new[] { "0.5", "0.75", "1", "1", "1" }),
            },
        },
        new AndroidGraphicsOption(
            "prop_cull_distance_scale",
            "Object distance",
            AndroidGraphicsImpact.Medium,
            "How far away small objects (crates, barrels, produce, furniture, "
            + "fences) are still drawn, as a share of the PC version's "
            + "distances. All draws every object at any distance.",
            new[] { "0.4", "0.5", "0.6", "0.8", "1", "1.5", "2", "0" },
            v => v == 0 ? "All" : Number(v * 100) + "%"),
        new AndroidGraphicsOption(
            "tree_far_reach",
            "Tree distance",
            AndroidGraphicsImpact.Medium,
            "How far away trees are still drawn. Distant trees are many "
            + "small leaves, which an older phone pays for whatever the "
            + "resolution; a shorter distance thins the far tree line. With "
            + "far trees drawn as pictures it costs little.",
            new[] { "200", "250", "300", "350", "500", "0" },
            v => v == 0 ? "All" : Number(v) + " m"),
        new AndroidGraphicsOption(
            "tree_handover_scale",
            "Full-detail tree distance",
            AndroidGraphicsImpact.Medium,
            "How far away trees keep their full models before the game's "
            + "simpler far models take over, as a share of the usual "
            + "distance. Lower is faster in forests; nearby trees look a "
            + "little plainer.",
            new[] { "0.5", "0.75", "1" },
            v => Number(v * 100) + "%"),
        new AndroidGraphicsOption(
            "foliage_density",
            "Plant density",
            AndroidGraphicsImpact.Medium,
            "How much of the grass, ferns and nettles is drawn, thinned "
            + "evenly. Trees stay whole. Takes effect at the next loading "
            + "screen.",
            new[] { "0.25", "0.5", "0.75", "1" },
            v => Number(v * 100) + "%"),
        new AndroidGraphicsOption(
            "sun_shadow_distance",
            "Shadow distance",
            AndroidGraphicsImpact.High,
            "How far from you the sun and moon cast moving shadows; further "
            + "also lets smaller objects cast them. Off removes them, a "
            + "large saving.",
            new[] { "0", "50", "80", "100", "120", "160", "200" },
            v => v == 0 ? "Off" : Number(v) + " m")
        {
            // Off and the shorter distances share a reach scale of 0.5, and the scale reaches 1
            // from 120 m up.
            Linked = new (string Key, string[] Values)[]
            {
                ("sun_shadow_reach_scale", new[]
                {
                    "0.5", "0.5", "0.5", "0.75", "1", "1", "1",
                }),
            },
        },
        new AndroidGraphicsOption(
            "sun_shadow_map",
            "Shadow quality",
            AndroidGraphicsImpact.Low,
            "How finely the sun's shadows are drawn. Higher shows smaller "
            + "leaf and branch shadows and tighter edges, for a little more "
            + "memory. Needs Shadow distance on.",
            new[] { "1024", "2048", "4096" },
            v => v switch
            {
                1024d => "Low",
                2048d => "Medium",
                4096d => "High",
                _ => Number(v),
            })
        {
            // Applies reads sun_shadow_distance through the caller's lookup; while that reads as 0
            // (Off), this option has nothing to set.
            Needs = "sun_shadow_distance",
        },
        new AndroidGraphicsOption(
            "sun_shadow_filter",
            "Shadow softness",
            AndroidGraphicsImpact.Medium,
            "How smooth the edges of the sun's shadows are. Off shows hard, "
            + "stepped edges; Low is soft but grainy; Medium and High are "
            + "smoother and cost more. Needs Shadow distance on.",
            new[] { "0", "1", "2", "3" },
            v => v switch
            {
                0d => "Off",
                1d => "Low",
                2d => "Medium",
                3d => "High",
                _ => Number(v),
            })
        {
            Needs = "sun_shadow_distance",
        },
        new AndroidGraphicsOption(
            "placed_light_limit",
            "Lamps",
            AndroidGraphicsImpact.Low,
            "How many of the nearest lamps, torches and fires light their "
            + "surroundings at once, and from how far; the rest fade out "
            + "until you come near. All lights every one.",
            new[] { "4", "8", "16", "24", "32", "48", "0" },
            v => v == 0 ? "All" : Number(v))
        {
            // The "0" step (All) pairs with the widest range, 85.0.
            Linked = new (string Key, string[] Values)[]
            {
                ("placed_light_range",
                    new[] { "45.0", "45.0", "45.0", "45.0", "65.0", "65.0", "85.0" }),
            },
        },
        new AndroidGraphicsOption(
            "placed_light_shadows",
            "Lamp shadows",
            AndroidGraphicsImpact.High,
            "Lets lamps and torches near you cast moving shadows. Each one "
            + "draws its own shadow, so it costs a lot.",
            new[] { "false", "true" },
            v => v == 0 ? "Off" : "On"),
        new AndroidGraphicsOption(
            "bloom_scale",
            "Bloom",
            AndroidGraphicsImpact.Low,
            "The soft glow around bright light. The sun, the moon and lamp "
            + "halos glow either way.",
            new[] { "0", "0.25", "0.5", "1" },
            v => v switch
            {
                0d => "Off",
                0.25d => "Low",
                0.5d => "Medium",
                1d => "High",
                _ => Number(v),
            }),
    };

    /// <summary>Every store entry that choosing this value makes: the key
    /// itself and, when the value is one of the steps, each linked
    /// companion's value at that step.</summary>
    public static IReadOnlyList<(string Key, string Value)> Writes(
        AndroidGraphicsOption option, string value)
    {
        // The key's own write comes first and holds the value exactly as given, even when it lies
        // between steps.
        var writes = new List<(string Key, string Value)> { (option.Key, value) };
        // companions only when the value lands on a step: a value between
        // steps names none of theirs
        int i = Index(option, value);
        // Values are compared as numbers, not as text: "2.0" matches step "2" and writes the
        // companions, while "2.2" maps to step "2" but writes only the key.
        if (Parse(option.Steps[i]) == Parse(value))
        {
            // Each companion takes the value at the same index as the matched step.
            foreach (var linked in option.Linked)
                writes.Add((linked.Key, linked.Values[i]));
        }
        return writes;
    }

    /// <summary>Whether the option has anything to set right now: an
    /// option that needs another one applies only while that one is not
    /// off.</summary>
    public static bool Applies(
        AndroidGraphicsOption option, Func<string, string> valueOf)
    {
        string needed = option.Needs;
        // A Needs value of "false", "0" or unreadable text all parse to 0, so each of them turns
        // the option off.
        return needed == null || Parse(valueOf(needed)) != 0;
    }

    /// <summary>One step from the current value in either direction,
    /// clamped inside the step list.</summary>
    public static string Step(
        AndroidGraphicsOption option, string current, int direction)
    {
        // Only the sign of direction counts, so 5 moves one step just as 1 does.
        int at = Index(option, current);
        // With render_scale_percent at "53", the nearest step is "50" (index 3), so +1 gives "60"
        // and -1 gives "45". At "100", +1 clamps and stays at "100". A direction of 0 snaps the
        // value to its nearest step.
        int next = Math.Clamp(
            at + Math.Sign(direction), 0, option.Steps.Length - 1);
        return option.Steps[next];
    }

    /// <summary>Whether Step goes anywhere: there is a step in that
    /// direction, or the current value is not on a step.</summary>
    public static bool CanStep(
        AndroidGraphicsOption option, string current, int direction)
    {
        int at = Index(option, current);
        // Off-step values can always move, because Step snaps them onto a step even at the ends of
        // the list.
        bool onStep = Parse(option.Steps[at]) == Parse(current);
        int next = at + Math.Sign(direction);
        // At "100" going up this returns false, but at "98" it returns true, since Step would
        // return "100", which differs from the current value. A direction of 0 always returns
        // true.
        return (next >= 0 && next < option.Steps.Length)
            || !onStep;
    }

    /// <summary>The display wording of an option's performance
    /// impact.</summary>
    public static string ImpactLabel(AndroidGraphicsImpact impact)
    {
        // The enum member's name is used as it stands, for example "Perf impact: High".
        return $"Perf impact: {impact}";
    }

    /// <summary>A value's display label, as the option formats
    /// it.</summary>
    public static string Label(AndroidGraphicsOption option, string value)
    {
        // Labels go through Parse, so "true" shows as "On" for a bool option, and unreadable text
        // is labelled as 0, such as "Off" or "All".
        return option.Show(Parse(value));
    }

    // The step whose value is nearest to the given one, by number or by
    // bool.
    private static int Index(AndroidGraphicsOption option, string value)
    {
        double wanted = Parse(value);
        // The step with the smallest absolute difference from the wanted number wins; among
        // equally near steps the earlier one is taken.
        return Enumerable.Range(0, option.Steps.Length)
            .MinBy(i => Math.Abs(Parse(option.Steps[i]) - wanted));
    }

    // One value reading for numeric and bool values: true is 1, false and
    // anything unreadable is 0.
    private static double Parse(string value)
    {
        // Strips whitespace and surrounding double quotes, so a quoted stored value reads the same
        // as a bare one.
        value = value.Trim().Trim('"');
        // Bools are tried first and case-insensitively, so "True" reads as 1.
        if (bool.TryParse(value, out bool b))
            return b ? 1 : 0;
        // Invariant culture keeps "0.5" readable on devices whose locale uses a comma as the
        // decimal separator.
        if (!double.TryParse(
            value,
            NumberStyles.Float,
            CultureInfo.InvariantCulture,
            out double number))
        {
            // Text such as "abc" reads as 0, which several options show as Off or All.
            return 0;
        }
        return number;
    }

    private static string Number(double value)
    {
        // Rounding to two places hides floating-point noise before "0.##" drops trailing zeros.
        // For example, 0.6 * 100 comes out as 60.00000000000001 and prints as "60", while 0.5
        // prints as "0.5".
        return Math.Round(value, 2)
            .ToString("0.##", CultureInfo.InvariantCulture);
    }
}
