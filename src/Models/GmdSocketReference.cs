namespace Peldelix.Models;

/// <summary>Socket discovered from a skeleton GMD.</summary>
public readonly record struct GmdSocketReference(string Name, string Category, string Description);
