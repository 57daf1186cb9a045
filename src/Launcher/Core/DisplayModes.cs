using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Godot;
using Environment = System.Environment;

namespace Peldelix.Launcher.Core;

// What the monitor can actually do.
//
// Godot 4 only reports the CURRENT mode (DisplayServer.ScreenGetSize), so the
// modes are asked of the OS; a fixed curated list could offer resolutions the
// display does not support.
//
// Windows asks EnumDisplaySettingsW. Elsewhere xrandr is asked, unless the
// session is Wayland, which has no xrandr; there the answer is empty and the
// caller keeps its curated list.
//
// Sizes are deduplicated across refresh rates: a resolutions drop-down is
// selected BY INDEX, so two equal-looking rows would silently save the wrong
// one.
public static class DisplayModes
{
    // Mirror of Win32's DEVMODEW (display variant). The struct must be as
    // LARGE as Windows thinks it is — the API fills dmSize bytes, and a
    // "trimmed" struct would be written past its end.
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DevMode
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string DeviceName;

        public short SpecVersion;
        public short DriverVersion;
        /// <summary>
        /// Size must be set before the first call (see FromWindows), and the API reads it to learn
        /// how large this struct is.
        /// </summary>
        public short Size;
        public short DriverExtra;

        public int Fields;
        public int PositionX;
        public int PositionY;
        public int DisplayOrientation;
        public int DisplayFixedOutput;
        public short Color;
        public short Duplex;
        public short YResolution;
        public short TrueTypeOption;
        public short Collate;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string FormName;

        public short LogPixels;
        public int BitsPerPel;
        public int PelsWidth;
        public int PelsHeight;
        public int DisplayFlags;
        public int DisplayFrequency;
        public int ICMMethod;
        public int ICMIntent;
        public int MediaType;
        public int DitherType;
        public int Reserved1;
        public int Reserved2;
        public int PanningWidth;
        public int PanningHeight;
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern bool EnumDisplaySettingsW(string deviceName, int modeNum, ref DevMode mode);

    // Largest first. Empty on Wayland, or on any failure — the caller then
    // keeps the curated list rather than offering nothing at all.
    public static IReadOnlyList<Vector2I> ForScreen(Vector2I currentSize)
    {
        try
        {
            List<Vector2I> modes;
            if (OperatingSystem.IsWindows())
            {
                modes = FromWindows();
            }
            else if (IsWayland())
            {
                modes = new List<Vector2I>();
            }
            else
            {
                modes = FromXrandr(currentSize);
            }

            // Width descending, then height descending. For example, 2560x1440, 2560x1080,
            // 1920x1200, 1920x1080.
            modes.Sort((a, b) => b.X == a.X ? b.Y.CompareTo(a.Y) : b.X.CompareTo(a.X));
            return modes;
        }
        catch (Exception e)
        {
            GD.Print("[display] could not enumerate modes (" + e.GetType().Name
                + "); falling back to the curated list");
            return Array.Empty<Vector2I>();
        }
    }

    // XDG_SESSION_TYPE=wayland is the authoritative "this session is Wayland"
    // signal; WAYLAND_DISPLAY covers environments that don't export it.
    private static bool IsWayland()
    {
        // The comparison ignores case, so "Wayland" also counts.
        return string.Equals(Environment.GetEnvironmentVariable("XDG_SESSION_TYPE"), "wayland", StringComparison.OrdinalIgnoreCase)
            || !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("WAYLAND_DISPLAY"));
    }

    private static List<Vector2I> FromWindows()
    {
        var seen = new HashSet<Vector2I>();
        var modes = new List<Vector2I>();
        // One DevMode is reused for every mode; the API overwrites it on each call.
        var devMode = new DevMode { Size = (short)Marshal.SizeOf<DevMode>() };
        // A null device name asks about the current display device. Mode numbers count up from 0
        // until the API returns false.
        for (var i = 0; EnumDisplaySettingsW(null, i, ref devMode); i++)
        {
            var size = new Vector2I(devMode.PelsWidth, devMode.PelsHeight);
            // Zero sizes are skipped. seen.Add drops refresh-rate duplicates: 1920x1080 at 60 Hz
            // and 144 Hz yields one row.
            if (size.X > 0 && size.Y > 0 && seen.Add(size))
            {
                modes.Add(size);
            }
        }

        return modes;
    }

    // `xrandr --query` prints one block per connected output: a header line
    // ("DP-1 connected primary 3440x1440+0+0 ...") followed by that output's
    // modes, indented, each led by its own resolution. Take only the block
    // whose header geometry matches the current screen size — that's the
    // monitor the game is on.
    private static List<Vector2I> FromXrandr(Vector2I currentSize)
    {
        var info = new ProcessStartInfo("xrandr")
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
        };
        info.ArgumentList.Add("--query");

        using var process = Process.Start(info);
        if (process == null)
        {
            return new List<Vector2I>();
        }

        // Read stdout fully before waiting. Waiting first could stall if xrandr fills the pipe
        // buffer.
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit(4000);

        var modes = new List<Vector2I>();
        var seen = new HashSet<Vector2I>();
        var inCurrentOutput = false;
        foreach (var line in output.Split('\n'))
        {
            if (line.Length == 0)
            {
                continue;
            }

            // Headers start in column 0 and mode lines are indented. Every header resets
            // inCurrentOutput, so another output's modes are never collected.
            var indented = char.IsWhiteSpace(line[0]);
            if (!indented)
            {
                // A new output starts here; decide whether this is the one the
                // game is on by its current geometry.
                inCurrentOutput = line.Contains(" connected", StringComparison.Ordinal)
                    && GeometryOf(line) == currentSize;
                continue;
            }

            if (!inCurrentOutput)
            {
                continue;
            }

            var tokens = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (tokens.Length == 0)
            {
                continue;
            }

            // The first token is the resolution; the refresh rates and their
            // current/preferred markers follow it.
            var size = Parse(tokens[0]);
            // An interlaced mode such as "1920x1080i" fails the int parse and is skipped.
            if (size is { } parsed && seen.Add(parsed))
            {
                modes.Add(parsed);
            }
        }

        return modes;
    }

    // "3440x1440+0+0" -> the leading geometry token of an output header.
    private static Vector2I GeometryOf(string line)
    {
        foreach (var token in line.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            // The token needs something before '+'. For example, "3440x1440+0+0" gives
            // "3440x1440", while "primary" has no '+'. When no token matches, the header yields
            // Zero and won't match a real screen size.
            var at = token.IndexOf('+');
            if (at > 0 && Parse(token[..at]) is { } geometry)
            {
                return geometry;
            }
        }

        return Vector2I.Zero;
    }

    private static Vector2I? Parse(string text)
    {
        // Splits at the first 'x'. A leading 'x', no 'x', or a zero or negative side returns null.
        var x = text.IndexOf('x');
        if (x <= 0
            || !int.TryParse(text[..x], out var width)
            || !int.TryParse(text[(x + 1)..], out var height)
            || width <= 0 || height <= 0)
        {
            return null;
        }

        return new Vector2I(width, height);
    }
}
