namespace Peldelix.Titles.Fable2;

using System.Globalization;
using Peldelix.Core;
using Peldelix.Ui;

/// <summary>
/// Draws live labels and textures for the slots of the inventory, weapons, and spell wheels, from the
/// state calls the game makes for each slot.
/// </summary>
public sealed class Engine_UiWheelItems
{
    private readonly Action<string> _log;
    private readonly Dictionary<(string Path, int Slot), Item> _items = new();
    private Engine_BgfDocument? _document;
    private List<int>[] _children = Array.Empty<List<int>>();
    private readonly Dictionary<(string Path, int Slot), (int Title, int Texture)> _ordinals = new();
    private readonly HashSet<(string Path, int Slot)> _unresolved = new();
    private string[]? _texts;

    public Engine_UiWheelItems(Action<string> log) => _log = log;

    /// <summary>Bumps when an item changes, so a layout built from a copy of this state knows to redo.</summary>
    public int Generation { get; private set; }

    /// <summary>The slots that currently hold an item.</summary>
    public IReadOnlyCollection<Item> Items => _items.Values;

    /// <summary>
    /// Argument 0 is the path, 1 the slot in decimal, 2 the title, 3 the texture in hex and 4 the
    /// tag. A call with an empty path, a non-numeric slot or a non-hex texture is dropped without
    /// bumping Generation. A later call for the same path and slot replaces the earlier item.
    /// </summary>
    public void State(Engine_UiModel.GuiNativeCall call)
    {
        string path = call.Argument(0).Text ?? string.Empty;
        if (path.Length == 0
            || !int.TryParse(call.Argument(1).Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int slot)
            || !uint.TryParse(call.Argument(3).Text, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out uint texture))
            return;
        _items[(path, slot)] = new Item(path, slot, call.Argument(2).Text ?? string.Empty, texture,
            call.Argument(4).Text ?? string.Empty);
        Generation++;
    }

    /// <summary>
    /// Overlays the live item titles on a copy of the template's text, so the shared array is left alone.
    /// </summary>
    public string[] Texts(Engine_BgfDocument document, string[] told)
    {
        // With no items the template's own array comes back uncopied.
        if (_items.Count == 0) return told;
        // One scratch copy is reused, so a caller that keeps the returned labels must copy them.
        if (_texts == null || _texts.Length != told.Length) _texts = new string[told.Length];
        Array.Copy(told, _texts, told.Length);
        foreach (Item item in _items.Values)
        {
            int title = OrdinalsOf(document, item).Title;
            // A title that did not resolve is -1 and is skipped, as is an ordinal past the end of
            // the array.
            if (title >= 0 && title < _texts.Length) _texts[title] = item.Title;
        }
        return _texts;
    }

    /// <summary>
    /// Points the matching texture cell of each slot at the item's texture.
    /// </summary>
    public void Textures(Engine_BgfDocument document, uint[] textures)
    {
        foreach (Item item in _items.Values)
        {
            int cell = OrdinalsOf(document, item).Texture;
            if (cell >= 0 && cell < textures.Length) textures[cell] = item.Texture;
        }
    }

    /// <summary>
    /// Resolves the elements a slot writes, by walking <c>&lt;Path&gt;&lt;Slot&gt;</c> from Layer.
    ///
    /// Element names are SDBM hashes, so levels copied from a template hold the same name and only
    /// the path tells them apart: each name is searched only among the children of the element before it.
    /// </summary>
    public (int Title, int Texture) OrdinalsOf(Engine_BgfDocument document, Item item)
    {
        // The child lists and cached ordinals belong to one document instance, compared by
        // reference. A different instance rebuilds them all.
        if (!ReferenceEquals(document, _document))
        {
            _document = document;
            _ordinals.Clear();
            _unresolved.Clear();
            _children = new List<int>[document.Elements.Length];
            for (int i = 0; i < _children.Length; i++) _children[i] = new List<int>();
            for (int i = 0; i < document.Elements.Length; i++)
            {
                int parent = document.Elements[i].ParentOrdinal;
                // Parents outside the element range, such as -1, list no children.
                if (parent >= 0 && parent < _children.Length) _children[parent].Add(i);
            }
        }
        var key = (item.Path, item.Slot);
        if (_ordinals.TryGetValue(key, out var cached)) return cached;

        // The slot number is joined to the path before splitting. Path "Wheel.Slot" with slot 3
        // walks Layer, then Wheel, then Slot3, each among the previous element's children.
        int current = document.Elements.Length == 0 ? -1 : Resolve(document, 0, "Layer");
        foreach (string name in (item.Path + item.Slot.ToString(CultureInfo.InvariantCulture)).Split('.'))
            current = current < 0 ? -1 : Resolve(document, current, name);

        (int Title, int Texture) ordinals = current < 0
            ? (Title: -1, Texture: -1)
            : (Resolve(document, current, "Title"), Resolve(document, current, "expressions"));
        // Misses are cached as -1 too, so a missing element is never searched again for this
        // document. It is logged once per path and slot.
        _ordinals[key] = ordinals;
        if ((ordinals.Title < 0 || ordinals.Texture < 0) && _unresolved.Add(key))
            _log($"[wheel-items] {item.Path}{item.Slot} resolves to Title #{ordinals.Title}, expressions "
                + $"#{ordinals.Texture} in the HUD file; a missing one is not drawn");
        return ordinals;
    }

    /// <summary>
    /// The first child whose name hash matches wins. The result is -1 when none does.
    /// </summary>
    private int Resolve(Engine_BgfDocument document, int parent, string name)
    {
        uint hash = Engine_GameHash.Sdbm(name);
        foreach (int child in _children[parent])
            if (document.Elements[child].NameHash == hash) return child;
        return -1;
    }

    /// <summary>One slot of a wheel, as the game's state call reports it.</summary>
    public readonly record struct Item(string Path, int Slot, string Title, uint Texture, string Tag);
}
