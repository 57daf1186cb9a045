/*
 * Describes one graphics setting: its key, name, impact, explanation, steps, display formatter,
 * linked settings and optional Needs value.
 */
namespace Peldelix.AndroidRuntime;
public sealed record AndroidGraphicsOption(string Key, string Name, AndroidGraphicsImpact Impact, string About, string[] Steps, Func<double, string> Show)
{
    public IReadOnlyList<(string Key, string[] Values)> Linked { get; init; } = Array.Empty<(string, string[])>();
    public string? Needs { get; init; }
}
