using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace Peldelix.Core;

/// <summary>
/// Device state for the perfhud: what every cpu cluster is running at right
/// now, what the gpu is, and how hot.
///
/// The cpufreq policy dirs under <c>/sys/devices/system/cpu/cpufreq</c>
/// are read lowest id first.
///
/// Every read is tolerant: a node the kernel does not expose on this device
/// is simply absent from the snapshot, an unparseable value is treated as
/// absent rather than zero, and the root passed to <see cref="Read"/> lets
/// a test point at a directory it built itself.
/// </summary>
public static class Engine_DeviceClocks
{
    /// <summary>How many cluster readouts a line will show before it folds.</summary>
    private const int MaxListedClusters = 4;

    /// <summary>
    /// The thermal zones each reading comes from, resolved by the zone's
    /// *name* once.
    /// </summary>
    private static string[] _cpuZones;
    private static string[] _gpuZones;
    private static string[] _batteryZones;
    private static string _zonesRoot;

    /// <summary>
    /// Reads the whole snapshot. Returns an object with empty collections
    /// rather than null when the host exposes none of it, so the caller
    /// does not branch on availability.
    /// </summary>
    public static Snapshot Read(string root = "/")
    {
        var clusters = new List<Cluster>();
        string cpufreq = Path.Combine(root, "sys/devices/system/cpu/cpufreq");
        if (Directory.Exists(cpufreq))
        {
            // Policies sort by the number after the six-character "policy" prefix, so policy4
            // comes before policy10; a suffix that does not parse sorts as 0.
            foreach (string policy in Directory.GetDirectories(cpufreq, "policy*")
                .OrderBy(p => Number(Path.GetFileName(p)[6..])))
            {
                long cur = Long(Path.Combine(policy, "scaling_cur_freq"));
                long max = Long(Path.Combine(policy, "cpuinfo_max_freq"));
                // A policy missing either reading is left out of the snapshot instead of being
                // shown at zero.
                if (cur <= 0 || max <= 0)
                {
                    continue;
                }
                clusters.Add(new Cluster(
                    CurKhz: cur,
                    CapKhz: Long(Path.Combine(policy, "scaling_max_freq")),
                    MaxKhz: max));
            }
        }

        string kgsl = Path.Combine(root, "sys/class/kgsl/kgsl-3d0");
        // devfreq reports Hz, so 585000000 becomes 585 MHz. Integer division means anything under
        // 1 MHz also lands on 0 and takes the fallback.
        long gpu = Long(Path.Combine(kgsl, "devfreq/cur_freq")) / 1_000_000;
        if (gpu == 0)
        {
            // Fall back to the older node when devfreq has nothing.
            gpu = Long(Path.Combine(kgsl, "clock_mhz"));
        }
        long gpuMax = Long(Path.Combine(kgsl, "max_clock_mhz"));
        // The highest step in the frequency table.
        long gpuTop = Text(Path.Combine(kgsl, "freq_table_mhz"))
            .Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Select(Number)
            .DefaultIfEmpty(0)
            .Max();
        // The node may end in a percent sign. Anything unparseable becomes -1, which Format treats
        // as absent.
        string busy = Text(Path.Combine(kgsl, "gpu_busy_percentage"))
            .Trim().TrimEnd('%').Trim();

        FindZones(root);
        return new Snapshot(
            Clusters: clusters,
            GpuMhz: gpu,
            GpuCapMhz: gpuMax,
            GpuMaxMhz: gpuTop,
            GpuBusyPercent: int.TryParse(busy, out int b) ? b : -1,
            CpuCelsius: Hottest(_cpuZones),
            GpuCelsius: Hottest(_gpuZones),
            BatteryCelsius: Hottest(_batteryZones));
    }

    /// <summary>
    /// The lines the hud puts down, each already formatted. The heat line
    /// is skipped when it has nothing to say rather than printed empty.
    /// </summary>
    public static IEnumerable<string> Format(Snapshot s)
    {
        // With neither cpu nor gpu clocks there are no lines at all, so the heat line is dropped
        // too.
        if (s.Clusters.Count == 0 && s.GpuMhz == 0)
        {
            yield break;
        }
        var clock = new StringBuilder();
        if (s.Clusters.Count > MaxListedClusters)
        {
            // Too many readouts for one line: group the clusters that share
            // a cap and a ceiling.
            clock.Append("cpu ").Append(string.Join(" · ", s.Clusters
                .GroupBy(c => (Cap: c.CapKhz > 0 ? c.CapKhz : c.MaxKhz, c.MaxKhz))
                .Select(g =>
                {
                    // The ends are compared after formatting, so clusters within the same tenth of
                    // a GHz print a single value.
                    string lo = Ghz(g.Min(c => c.CurKhz));
                    string hi = Ghz(g.Max(c => c.CurKhz));
                    return (lo == hi ? hi : lo + "–" + hi)
                        + "/" + Ghz(g.Key.Cap) + " GHz ×" + g.Count().ToString(CultureInfo.InvariantCulture);
                })));
        }
        else if (s.Clusters.Count > 0)
        {
            clock.Append("cpu ").Append(string.Join(" · ", s.Clusters
                .Select(c => Ghz(c.CurKhz) + "/" + Ghz(c.CapKhz > 0 ? c.CapKhz : c.MaxKhz))))
                .Append(" GHz");
        }
        if (s.GpuMhz > 0)
        {
            // The separator only goes in when a cpu part comes before it.
            if (clock.Length > 0)
            {
                clock.Append("   ");
            }
            clock.Append(CultureInfo.InvariantCulture, $"gpu {s.GpuMhz}");
            if (s.GpuCapMhz > 0)
            {
                clock.Append(CultureInfo.InvariantCulture, $"/{s.GpuCapMhz}");
            }
            clock.Append(" MHz");
            if (s.GpuMaxMhz > 0)
            {
                clock.Append(CultureInfo.InvariantCulture, $" (max {s.GpuMaxMhz})");
            }
        }
        yield return clock.ToString();

        var heat = new StringBuilder();
        if (!double.IsNaN(s.CpuCelsius))
        {
            // Each part ends in two spaces; the trailing ones are trimmed when the line is
            // returned.
            heat.Append(CultureInfo.InvariantCulture, $"cpu {s.CpuCelsius:0}°C  ");
        }
        if (!double.IsNaN(s.GpuCelsius))
        {
            heat.Append(CultureInfo.InvariantCulture, $"gpu {s.GpuCelsius:0}°C  ");
        }
        if (!double.IsNaN(s.BatteryCelsius))
        {
            heat.Append(CultureInfo.InvariantCulture, $"battery {s.BatteryCelsius:0}°C  ");
        }
        if (s.GpuBusyPercent >= 0)
        {
            heat.Append(CultureInfo.InvariantCulture, $"gpu busy {s.GpuBusyPercent}%");
        }
        if (heat.Length > 0)
        {
            yield return heat.ToString().TrimEnd();
        }
    }

    /// <summary>Resolves the heat zones by name, once, this host's numbering may differ.</summary>
    private static void FindZones(string root)
    {
        // The scan is cached per root. Passing a different root rescans, but zones that appear
        // later under the same root are never picked up.
        if (_zonesRoot == root && _cpuZones is not null)
        {
            return;
        }
        var cpu = new List<string>();
        var gpu = new List<string>();
        var battery = new List<string>();
        string thermal = Path.Combine(root, "sys/class/thermal");
        if (Directory.Exists(thermal))
        {
            // The directory order does not matter here, because only the hottest zone of each kind
            // is used.
            foreach (string zone in Directory.GetDirectories(thermal, "thermal_zone*"))
            {
                string type = Text(Path.Combine(zone, "type")).Trim();
                string temp = Path.Combine(zone, "temp");
                if (type.StartsWith("cpu-", StringComparison.Ordinal))
                {
                    cpu.Add(temp);
                }
                else if (type.StartsWith("gpuss-", StringComparison.Ordinal))
                {
                    gpu.Add(temp);
                }
                else if (type == "battery")
                {
                    battery.Add(temp);
                }
            }
        }
        _cpuZones = cpu.ToArray();
        _gpuZones = gpu.ToArray();
        _batteryZones = battery.ToArray();
        _zonesRoot = root;
    }

    /// <summary>The hottest of the zones, NaN when none of them read.</summary>
    private static double Hottest(string[] zones)
    {
        double hot = double.NaN;
        foreach (string zone in zones)
        {
            // MinValue makes an unreadable zone fail the range check. A fallback of 0 would pass
            // it and read as 0 °C.
            long milli = Long(zone, fallback: long.MinValue);
            // Readings outside a plausible range are ignored.
            if (milli > -40_000 && milli < 150_000 && (double.IsNaN(hot) || milli / 1000.0 > hot))
            {
                hot = milli / 1000.0;
            }
        }
        return hot;
    }

    /// <summary>
    /// 1804800 kHz becomes 1.8048 and prints as "1.8".
    /// </summary>
    private static string Ghz(long khz) => (khz / 1_000_000.0).ToString("0.0", CultureInfo.InvariantCulture);

    private static long Number(string text)
        => long.TryParse(text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out long n) ? n : 0;

    private static long Long(string path, long fallback = 0)
    {
        string text = Text(path).Trim();
        return text.Length > 0
            && long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out long n)
            ? n : fallback;
    }

    private static string Text(string path)
    {
        try
        {
            // A missing node or any read error gives empty text, so the value is treated as
            // absent.
            return File.Exists(path) ? File.ReadAllText(path) : string.Empty;
        }
        catch (Exception)
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// One cpu cluster: what it is running at, what the governor has it
    /// capped to, and the most it can be. <c>CapKhz</c> is 0 when the node
    /// holds something that is not a number.
    /// </summary>
    public readonly record struct Cluster(long CurKhz, long CapKhz, long MaxKhz);

    /// <summary>One read of the device clocks and heat.</summary>
    public sealed record Snapshot(
        IReadOnlyList<Cluster> Clusters,
        long GpuMhz,
        long GpuCapMhz,
        long GpuMaxMhz,
        int GpuBusyPercent,
        double CpuCelsius,
        double GpuCelsius,
        double BatteryCelsius)
    {
        /// <summary>True when the governor is holding any clock below its ceiling.</summary>
        public bool Throttled => Clusters.Any(c => c.CapKhz > 0 && c.CapKhz < c.MaxKhz)
            || (GpuCapMhz > 0 && GpuMaxMhz > 0 && GpuCapMhz < GpuMaxMhz);
    }
}
