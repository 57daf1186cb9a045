namespace Peldelix.Launcher.Editing;

/// <summary>
/// The editor versions the SDK project is pinned to, as its pins file states them: the lowest
/// Godot release it opens with, the Godot build flavour (the C# "mono" build), the .NET SDK major
/// version that build needs, and the release asset that lists the archives' checksums. The
/// defaults are the versions this build itself is made with.
/// </summary>
public sealed class EditorPins
{
    public string GodotFloor { get; set; } = "4.6";
    public string Flavour { get; set; } = "mono";
    public string DotnetMajor { get; set; } = "8";
    public string ChecksumAsset { get; set; } = "SHA512-SUMS.txt";
}
