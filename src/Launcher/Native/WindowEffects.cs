using System;
using System.Runtime.InteropServices;
using Godot;

namespace Peldelix.Launcher.Native;

// Applies DWM presentation tweaks to the main window on Windows: immersive
// dark mode (attribute 20, falling back to 19 on older builds), a DWM frame
// extended into the client area, and a blur-behind backdrop set through
// SetWindowCompositionAttribute with the accent policy
// (3 == ACCENT_ENABLE_BLURBEHIND).

public static class WindowEffects
{
    /// <summary>
    /// Shares the number 19 with the legacy dark-mode attribute, but this is a
    /// SetWindowCompositionAttribute index, not a DWM attribute.
    /// </summary>
    const int WcaAccentPolicy = 19;
    const int AccentEnableBlurBehind = 3;
    const int DwmwaUseImmersiveDarkMode = 20;
    const int DwmwaUseImmersiveDarkModeLegacy = 19;

    [StructLayout(LayoutKind.Sequential)]
    private struct AccentPolicy
    {
        public int AccentState;
        public int Flags;
        public int Color;
        public int AnimationId;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct WindowCompositionAttributeData
    {
        public int Attribute;
        public nint Data;
        public nint SizeOfData;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct Margins
    {
        public int LeftWidth, RightWidth, TopHeight, BottomHeight;
    }

    [DllImport("dwmapi.dll", PreserveSig = true)]
    private static extern int DwmExtendFrameIntoClientArea(nint hwnd, ref Margins margins);

    [DllImport("dwmapi.dll", PreserveSig = true)]
    private static extern int DwmSetWindowAttribute(nint hwnd, int attribute, ref int value, int sizeOfValue);

    [DllImport("user32.dll", PreserveSig = true)]
    private static extern int SetWindowCompositionAttribute(nint hwnd, ref WindowCompositionAttributeData data);

    /// <summary>
    /// Does nothing outside Windows. Failures are ignored; only a missing DWM stops the remaining
    /// effects.
    /// </summary>
    public static void Apply()
    {
        if (!OperatingSystem.IsWindows())
            return;

        nint hwnd;
        try
        {
            // No effects are applied when the engine gives no native handle or throws.
            hwnd = (nint)DisplayServer.WindowGetNativeHandle(DisplayServer.HandleType.WindowHandle);
        }
        catch
        {
            return;
        }
        if (hwnd == nint.Zero)
            return;

        //  1. Mark the window DWM-immersive-dark-mode, falling back to the
        //     legacy attribute number when the current one is rejected.
        //  2. Extend the DWM frame over the client area.
        //  3. SWCA_ACCENT_POLICY blur-behind paints the backdrop.
        var useDarkMode = 1;
        try
        {
            if (DwmSetWindowAttribute(hwnd, DwmwaUseImmersiveDarkMode, ref useDarkMode, sizeof(int)) != 0)
                _ = DwmSetWindowAttribute(hwnd, DwmwaUseImmersiveDarkModeLegacy, ref useDarkMode, sizeof(int));
        }
        catch (System.EntryPointNotFoundException) { /* dark-mode bit is nice-to-have */ }

        // A negative margin extends the frame over the whole client area; the other sides stay
        // zero.
        var margins = new Margins { LeftWidth = -1 };
        try
        {
            DwmExtendFrameIntoClientArea(hwnd, ref margins);
        }
        catch (System.DllNotFoundException)
        {
            return; // DWM unavailable — don't apply the remaining effects.
        }
        catch (System.EntryPointNotFoundException)
        {
            return;
        }

        var accent = new AccentPolicy { AccentState = AccentEnableBlurBehind };
        // Freed in finally, whether the call succeeds or its entry point is missing.
        var accentPtr = Marshal.AllocHGlobal(Marshal.SizeOf<AccentPolicy>());
        try
        {
            Marshal.StructureToPtr(accent, accentPtr, false);
            var data = new WindowCompositionAttributeData
            {
                Attribute = WcaAccentPolicy,
                Data = accentPtr,
                SizeOfData = Marshal.SizeOf<AccentPolicy>(),
            };
            _ = SetWindowCompositionAttribute(hwnd, ref data);
        }
        catch (System.EntryPointNotFoundException) { /* User32 entry point missing: skip blur. */ }
        finally
        {
            Marshal.FreeHGlobal(accentPtr);
        }
    }
}
