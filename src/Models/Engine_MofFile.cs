using System.Globalization;
using System.Numerics;
using System.Text;
using Vector3 = System.Numerics.Vector3;

namespace Peldelix.Models;

/// <summary>
/// An offsets file: a header line, an optional declared bone count and one block per shadow bone
/// carrying its name and the translation and scale to move it by (<c>ShadowBone</c>,
/// <c>PosX/Y/Z</c>, <c>SclX/Y/Z</c>).
/// </summary>
public sealed class Engine_MofFile
{
    public const string Header = "#Morph Offset File";

    public readonly record struct Bone(string Name, Vector3 Offset, Vector3 Scale);

    /// <summary>The declared <c>ShadowBonesCount</c>, or -1 where the file leaves it out.</summary>
    public int DeclaredCount { get; init; } = -1;

    public IReadOnlyList<Bone> Bones { get; init; } = Array.Empty<Bone>();

    /// <summary>Whether the file carries the header line.</summary>
    public bool HasHeader { get; init; }

    /// <summary>
    /// Decodes as ASCII, so any byte above 127 becomes '?' before parsing, including inside bone
    /// names.
    /// </summary>
    public static Engine_MofFile Parse(ReadOnlySpan<byte> bytes) => Parse(Encoding.ASCII.GetString(bytes));

    public static Engine_MofFile Parse(string text)
    {
        var bones = new List<Bone>();

        var declared = -1;
        var recognised = false;

        string? name = null;
        var offset = Vector3.Zero;
        var scale = Vector3.One;

        // Emits the pending block only once a ShadowBone line has named it, then restores the
        // defaults. Lanes given before the first ShadowBone are therefore discarded.
        void Flush()
        {
            if (name is { } finished)
            {
                bones.Add(new Bone(finished, offset, scale));
            }

            name = null;
            offset = Vector3.Zero;
            scale = Vector3.One;
        }

        foreach (var raw in text.Split('\n'))
        {
            var line = raw.TrimEnd('\r').Trim();
            if (line.Length == 0)
            {
                continue;
            }

            if (line.StartsWith('#'))
            {
                // The header says what the file is; a comment after it is commentary.
                recognised |= string.Equals(line, Header, StringComparison.Ordinal);
                continue;
            }

            var colon = line.IndexOf(':');
            // Skips lines with no colon or with an empty key.
            if (colon < 1)
            {
                continue;
            }

            var key = line[..colon];
            var value = line[(colon + 1)..].Trim();

            switch (key)
            {
                // A count that does not parse leaves the previous value, and a later valid count
                // replaces an earlier one. It is never checked against the number of bones read.
                case "ShadowBonesCount" when int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var count):
                    declared = count;
                    break;

                case "ShadowBone":
                    // A new block: the previous one is complete.
                    Flush();
                    // An empty value still opens a block, giving a bone named "".
                    name = value;
                    break;

                // A lane that fails to parse takes its default (0 for offset, 1 for scale), not
                // the value it had before. A repeated key keeps the last value.
                case "PosX": offset.X = Lane(value, 0f); break;
                case "PosY": offset.Y = Lane(value, 0f); break;
                case "PosZ": offset.Z = Lane(value, 0f); break;
                case "SclX": scale.X = Lane(value, 1f); break;
                case "SclY": scale.Y = Lane(value, 1f); break;
                case "SclZ": scale.Z = Lane(value, 1f); break;
            }
        }

        // Closes the last block, since no following ShadowBone line ends it.
        Flush();

        return new Engine_MofFile
        {
            DeclaredCount = declared,
            Bones = bones,
            HasHeader = recognised,
        };
    }

    private static float Lane(string value, float fallback)
        => float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var result) ? result : fallback;

    /// <summary>The bone the file names, or nothing.</summary>
    public Bone? Find(string name)
    {
        foreach (var bone in Bones)
        {
            // Case-insensitive; with duplicate names the first in file order wins.
            if (string.Equals(bone.Name, name, StringComparison.OrdinalIgnoreCase))
            {
                return bone;
            }
        }

        return null;
    }

    /// <summary>
    /// Whether a bone carries nothing that moves it: a zero offset and a unit scale.
    /// </summary>
    public static bool IsIdentity(in Bone bone) => bone.Offset == Vector3.Zero && bone.Scale == Vector3.One;
}
