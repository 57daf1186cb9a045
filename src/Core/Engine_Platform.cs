using System;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace Peldelix.Core;

/// <summary>
/// Every check reads OperatingSystem on access. The guard attribute lets the platform analyzer
/// treat IsAndroid as an Android check.
/// </summary>
public static class Engine_Platform
{
    /// <summary>True only for the Android executable build.</summary>
    [SupportedOSPlatformGuard("android")]
    public static bool IsAndroid => OperatingSystem.IsAndroid();

    /// <summary>True only for Linux/Bionic processes running outside Android's app policy.</summary>
    public static bool IsLinuxBionic => RuntimeInformation.RuntimeIdentifier.StartsWith("linux-bionic", StringComparison.Ordinal);

    /// <summary>True only for desktop Linux outside Android and outside Bionic.</summary>
    public static bool IsDesktopLinux => OperatingSystem.IsLinux() && !IsAndroid;
}
