using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace Peldelix.Launcher.Native;

/// <summary>
/// Reads the primary display's HDR range for the HDR calibration: on Windows from DXGI (the
/// first output of the first adapter, which is the primary desktop), on Linux from the HDR static
/// metadata in the EDID that DRM exposes for the first connected connector.
/// </summary>
public static class HdrDisplayDetector
{
    // IID_IDXGIFactory1 and IID_IDXGIOutput6.
    private static readonly Guid FactoryId = new("770aae78-f26f-4dba-a829-253c83d1b387");
    private static readonly Guid Output6Id = new("068346e8-aaec-4b84-add7-137f513f77a1");

    // DXGI_COLOR_SPACE_RGB_FULL_G2084_NONE_P2020: the desktop is composed in HDR10.
    private const int Hdr10ColorSpace = 12;

    [DllImport("dxgi.dll")]
    private static extern int CreateDXGIFactory1(ref Guid riid, out IntPtr factory);

    public static HdrDisplayInfo QueryPrimaryDisplay()
    {
        try
        {
            if (OperatingSystem.IsWindows())
                return QueryDxgi();
            if (OperatingSystem.IsLinux())
                return QueryDrm("/sys/class/drm");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or DllNotFoundException
                                       or EntryPointNotFoundException)
        {
            return Failed("The display could not be read: " + ex.Message);
        }
        return Failed("Display detection is not available on this system.");
    }

    private static HdrDisplayInfo Failed(string why) => new(false, false, 0f, 0f, why);

    private static unsafe HdrDisplayInfo QueryDxgi()
    {
        Guid factoryId = FactoryId;
        if (CreateDXGIFactory1(ref factoryId, out IntPtr factory) < 0)
            return Failed("DXGI is not available.");
        IntPtr adapter = IntPtr.Zero, output = IntPtr.Zero, output6 = IntPtr.Zero;
        try
        {
            // IDXGIFactory1::EnumAdapters1, IDXGIAdapter::EnumOutputs, IUnknown::QueryInterface.
            if (((delegate* unmanaged[Stdcall]<IntPtr, uint, IntPtr*, int>)Slot(factory, 12))(factory, 0, &adapter) < 0
                || ((delegate* unmanaged[Stdcall]<IntPtr, uint, IntPtr*, int>)Slot(adapter, 7))(adapter, 0, &output) < 0)
                return Failed("No display is attached to the primary adapter.");
            Guid output6Id = Output6Id;
            if (((delegate* unmanaged[Stdcall]<IntPtr, Guid*, IntPtr*, int>)Slot(output, 0))(output, &output6Id, &output6) < 0)
                return Failed("This version of Windows does not report display HDR.");

            // IDXGIOutput6::GetDesc1 into DXGI_OUTPUT_DESC1.
            byte* desc = stackalloc byte[256];
            if (((delegate* unmanaged[Stdcall]<IntPtr, byte*, int>)Slot(output6, 27))(output6, desc) < 0)
                return Failed("The display did not describe itself.");
            string name = new string((char*)desc).TrimEnd('\0');
            int colorSpace = *(int*)(desc + 100);
            float minNits = *(float*)(desc + 136);
            float peakNits = *(float*)(desc + 140);
            bool active = colorSpace == Hdr10ColorSpace;
            return new HdrDisplayInfo(peakNits > 0f, active, peakNits, minNits,
                $"{name}: peak {peakNits:0} nits, black {minNits:0.###} nits, HDR {(active ? "on" : "off")} in Windows.");
        }
        finally
        {
            foreach (IntPtr unknown in new[] { output6, output, adapter, factory })
            {
                // IUnknown::Release.
                if (unknown != IntPtr.Zero)
                    ((delegate* unmanaged[Stdcall]<IntPtr, uint>)Slot(unknown, 2))(unknown);
            }
        }
    }

    /// <summary>The COM object's method at the slot of its vtable.</summary>
    private static unsafe void* Slot(IntPtr comObject, int slot) => (void*)(*(IntPtr**)comObject)[slot];

    private static HdrDisplayInfo QueryDrm(string drm)
    {
        if (!Directory.Exists(drm))
            return Failed("No DRM displays are exposed on this system.");
        foreach (string connector in Directory.EnumerateDirectories(drm).OrderBy(d => d, StringComparer.Ordinal))
        {
            string status = Path.Combine(connector, "status");
            string edid = Path.Combine(connector, "edid");
            if (!File.Exists(status) || File.ReadAllText(status).Trim() != "connected" || !File.Exists(edid))
                continue;
            string name = Path.GetFileName(connector);
            return ReadEdid(File.ReadAllBytes(edid), out float peakNits, out float minNits)
                ? new HdrDisplayInfo(true, false, peakNits, minNits,
                    $"{name}: peak {peakNits:0} nits, black {minNits:0.###} nits.")
                : Failed(name + " does not report an HDR range.");
        }
        return Failed("No connected display was found.");
    }

    /// <summary>
    /// The desired content luminance of the HDR static metadata block (CTA-861.3) in the EDID's
    /// CTA extensions: peak = 50·2^(code/32) nits, black = peak·(code/255)²/100.
    /// </summary>
    private static bool ReadEdid(byte[] edid, out float peakNits, out float minNits)
    {
        peakNits = 0f;
        minNits = 0f;
        for (int block = 128; block + 128 <= edid.Length; block += 128)
        {
            if (edid[block] != 0x02)
                continue;
            int end = block + Math.Min((int)edid[block + 2], 127);
            for (int at = block + 4; at < end;)
            {
                int tag = edid[at] >> 5, length = edid[at] & 0x1f;
                // Extended tag 6: HDR static metadata, with the luminance codes from its fourth byte.
                if (tag == 7 && length >= 4 && at + length < edid.Length && edid[at + 1] == 6 && edid[at + 4] != 0)
                {
                    peakNits = 50f * MathF.Pow(2f, edid[at + 4] / 32f);
                    if (length >= 6)
                        minNits = peakNits * MathF.Pow(edid[at + 6] / 255f, 2f) / 100f;
                    return true;
                }
                at += length + 1;
            }
        }
        return false;
    }
}
