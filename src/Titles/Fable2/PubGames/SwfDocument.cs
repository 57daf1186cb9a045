/*
 * Assembles one in-memory view of a parsed movie. Build fills export names and bitmaps first, then
 * makes a single pass over swf.Tags that sends shape, font, edit-text and sprite definitions to
 * their parsers and collects top-level placements, removals and ShowFrames into RootFrames.
 * Definitions are keyed by character id, so a later tag with the same id replaces an earlier one.
 * A parse failure never stops the build: it is added to Problems and that tag is skipped.
 */
using Godot;

namespace Peldelix.Titles.Fable2.PubGames;

public sealed class SwfDocument
{
    public static SwfDocument Build(SwfFile swf)
    {
        var doc = new SwfDocument();

        // Indexer assignment keeps the last id for a repeated export name, and the Ordinal
        // comparer makes names case-sensitive.
        foreach (SwfSymbol sym in swf.Exports)
            doc.Exports[sym.Name] = sym.Id;

        var extracted = SwfBitmaps.Extract(swf, out var problems);
        foreach (var (id, image) in extracted)
            doc.Bitmaps[id] = image;
        // Bitmap problems come first, ahead of any from the tag pass.
        doc.Problems.AddRange(problems);

        // Collects the current root frame until the next ShowFrame.
        var root = new SwfFrame();

        foreach (SwfTag tag in swf.Tags)
        {
            if (SwfShapeParser.IsShapeTag(tag.Code))
            {
                SwfShape? shape = SwfShapeParser.TryParse(tag, out string why);
                if (shape == null)
                {
                    doc.Problems.Add($"shape tag {tag.Code}: {why}");
                    continue;
                }
                doc.Shapes[shape.Id] = shape;
                // Geometry is built once per shape here, passing 0.25f through to
                // SwfShapeGeometry.Build.
                doc.Geometry[shape.Id] = SwfShapeGeometry.Build(shape, 0.25f);
                continue;
            }

            switch (tag.Code)
            {
                case 48:   // DefineFont2
                case 75:   // DefineFont3
                {
                    SwfFont? font = SwfFont.TryParse(tag, out string why);
                    if (font == null) { doc.Problems.Add($"font: {why}"); continue; }
                    doc.Fonts[font.Id] = font;
                    continue;
                }
                case 37:   // DefineEditText
                {
                    SwfEditText? field = SwfEditText.TryParse(tag, out string why);
                    if (field == null) { doc.Problems.Add($"editText: {why}"); continue; }
                    doc.EditTexts[field.Id] = field;
                    continue;
                }
                case 39:   // DefineSprite
                {
                    SwfSprite? sprite = SwfDisplayParser.TryParseSprite(tag, out string why);
                    if (sprite == null) { doc.Problems.Add($"sprite: {why}"); continue; }
                    doc.Sprites[sprite.Id] = sprite;
                    continue;
                }
                case SwfDisplayParser.TagPlaceObject2:
                case SwfDisplayParser.TagPlaceObject3:
                {
                    SwfPlaceObject? place = SwfDisplayParser.TryParsePlace(tag, out string why);
                    if (place == null) { doc.Problems.Add($"place: {why}"); continue; }
                    root.Places.Add(place);
                    break;
                }
                case SwfDisplayParser.TagRemoveObject2:
                    // A body shorter than two bytes is skipped here without adding a problem.
                    if (tag.Data.Length >= 2)
                    {
                        root.Removes.Add(BitConverter.ToUInt16(tag.Data, 0));
                    }
                    break;
                case SwfDisplayParser.TagShowFrame:
                    // A frame is added even when nothing changed, so a frame's index in RootFrames
                    // equals the number of ShowFrames before it.
                    doc.RootFrames.Add(root);
                    root = new SwfFrame();
                    break;
            }
        }

        // A trailing root frame is kept only if it has places or removes.
        if (root.Places.Count > 0 || root.Removes.Count > 0) doc.RootFrames.Add(root);

        return doc;
    }

    public Dictionary<int, SwfShape> Shapes { get; } = new();
    public Dictionary<int, SwfGeometry> Geometry { get; } = new();

    // DefineSprite timelines, id to frames.
    public Dictionary<int, SwfSprite> Sprites { get; } = new();

    // Embedded bitmaps by character id.
    public Dictionary<int, Image> Bitmaps { get; } = new();

    // Export name to character id.
    public Dictionary<string, int> Exports { get; } = new(StringComparer.Ordinal);

    public Dictionary<int, SwfFont> Fonts { get; } = new();
    public Dictionary<int, SwfEditText> EditTexts { get; } = new();

    // Top-level display list, one entry per ShowFrame.
    public List<SwfFrame> RootFrames { get; } = new();

    public List<string> Problems { get; } = new();

    /// <summary>
    /// Gives false and an id of 0 when the name was never exported.
    /// </summary>
    public bool TryGetExport(string name, out int id) => Exports.TryGetValue(name, out id);
}
