using System;
using System.Collections.Generic;
using System.Text;
using Godot;

namespace Peldelix.Gdb;

/// <summary>
/// A parsed GameDataBase file: a list of records, each a schema hash plus a name and a list of typed fields.
/// </summary>
[Tool, GlobalClass]
public partial class GdbDatabase : Resource
{
    public const int PreviewLimit = 200;
    /// <summary>The FNV-1 hash of no bytes: a hash field holding it names nothing.</summary>
    public const uint FnvOffsetBasis = 2166136261u;

    [Export] public string SourcePath { get; set; } = string.Empty;
    [Export] public int RecordCount { get; set; }
    [Export] public int NamedRecordCount { get; set; }
    [Export] public int DictionaryEntryCount { get; set; }

    [Export] public string[] Preview { get; set; } = Array.Empty<string>();

    private GdbView? _view;

    /// <summary>
    /// The live indexed view over the parsed database bytes.
    /// </summary>
    public GdbView? View => _view;

    /// <summary>
    /// Returns null with error set when parsing fails. The counts and the preview are computed once
    /// here, not kept in step with the view.
    /// </summary>
    public static GdbDatabase? TryCreate(byte[] bytes, string sourcePath, out string? error)
    {
        if (!GdbView.TryParse(bytes, out GdbView? view, out error))
        {
            return null;
        }

        var database = new GdbDatabase
        {
            _view = view,
            SourcePath = sourcePath,
            RecordCount = view!.RecordCount,
            DictionaryEntryCount = view.Names.Count
        };

        // Counts only records whose dictionary name is non-empty.
        int named = 0;
        for (int i = 0; i < view.RecordCount; i++)
        {
            if (view.RecordName(i).Length != 0)
            {
                named++;
            }
        }
        database.NamedRecordCount = named;

        // The preview is capped at PreviewLimit: 50 records give 50 lines, and 1000 records give
        // 200.
        int previewCount = Math.Min(PreviewLimit, view.RecordCount);
        var preview = new string[previewCount];
        for (int i = 0; i < previewCount; i++)
        {
            preview[i] = database.Summarise(i);
        }
        database.Preview = preview;

        return database;
    }

    /// <summary>The schema hash of the record at <paramref name="index"/>, or 0 when out of range.</summary>
    public uint RecordHashAt(int index)
    {
        if (_view is null || index < 0 || index >= _view.RecordCount)
        {
            return 0;
        }

        return _view.RecordHash(index);
    }

    /// <summary>The dictionary name of the record at <paramref name="index"/>; empty when unnamed.</summary>
    public string RecordNameAt(int index)
    {
        if (_view is null || index < 0 || index >= _view.RecordCount)
        {
            return string.Empty;
        }

        return _view.RecordName(index);
    }

    /// <summary>The record index carrying <paramref name="hash"/>, or -1 when no record does.</summary>
    public int IndexOfHash(uint hash)
    {
        // Gives -1 both when no view is loaded and when no record carries the hash.
        return _view is not null && _view.TryLookup(hash, out int local) ? local : -1;
    }

    public IReadOnlyList<GdbField> FieldsAt(int index)
    {
        if (_view is null || index < 0 || index >= _view.RecordCount)
        {
            return Array.Empty<GdbField>();
        }

        return _view.Fields(index);
    }

    /// <summary>A one-line summary of a record: its hash, name and field count.</summary>
    public string Summarise(int index)
    {
        if (_view is null || index < 0 || index >= _view.RecordCount)
        {
            return string.Empty;
        }

        string name = _view.RecordName(index);
        int fieldCount = _view.FieldCount(index);
        string display = name.Length != 0 ? name : "(unnamed)";
        // X8 pads to eight hex digits. Hash 0x2A named Foo with one field gives "0x0000002A  Foo
        // (1 field)".
        return $"0x{_view.RecordHash(index):X8}  {display}  ({fieldCount} field{(fieldCount == 1 ? "" : "s")})";
    }

    public string Describe(int index)
    {
        if (_view is null || index < 0 || index >= _view.RecordCount)
        {
            return string.Empty;
        }

        var builder = new StringBuilder();
        builder.AppendLine(Summarise(index));
        foreach (GdbField field in _view.Fields(index))
        {
            // Fields without a dictionary name are shown by their hash.
            string name = field.Name.Length != 0 ? field.Name : $"0x{field.Hash:X8}";
            builder.Append($"    {name} : {field.Type} = {field.Describe()}");
            // Only String fields are resolved through the text bank. When the lookup fails, the
            // line keeps just the raw description.
            if (field.Type == GdbFieldType.String && Engine_BnkTextBankLoader.TryLookup(field.Raw, out string? text))
            {
                builder.Append($"  → \"{Flatten(text, 100)}\"");
            }
            builder.AppendLine();
        }

        return builder.ToString();
    }

    private static string Flatten(string value, int limit)
    {
        // Line breaks become spaces so the text stays on one line. Text longer than the limit is
        // cut to that many characters plus an ellipsis.
        value = value.Replace('\n', ' ').Replace('\r', ' ').Trim();
        return value.Length > limit ? value.Substring(0, limit) + "…" : value;
    }
}
