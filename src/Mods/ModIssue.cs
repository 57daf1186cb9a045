namespace Peldelix.Mods;

/// <summary>
/// One problem found in a mod: the file, the place within it, whether it is an error, and what is wrong.
/// </summary>
public sealed record ModIssue(string Path, string Pointer, bool Error, string Message)
{
    public override string ToString()
    {
        // Without a pointer the middle part is left out, as "path: message".
        return Pointer.Length != 0 ? $"{Path}: {Pointer}: {Message}" : Path + ": " + Message;
    }
}
