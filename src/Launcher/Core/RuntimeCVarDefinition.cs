using System;
using Peldelix.Core;

namespace Peldelix.Launcher.Core;

/// <summary>
/// One runtime setting (cvar) as the settings tables describe it: its name, the heading it is
/// listed under, its type, its default (a string whatever the type), its description, the choices
/// it allows ("value|Label" entries, comma-separated; null for free values) and the title folder
/// that owns it (null for a setting every title shares).
/// </summary>
public sealed record RuntimeCVarDefinition
{
    public RuntimeCVarDefinition(string Name, string Category, RuntimeCVarType Type, string DefaultValue, string Description,
        string? Options = null, string? ForGame = null)
    {
        this.Name = Name;
        this.Category = Category;
        this.Type = Type;
        this.DefaultValue = DefaultValue;
        this.Description = Description;
        AllowedValues = Options;
        OwnerTitle = ForGame;
    }

    public string Name { get; init; }
    public string Category { get; init; }
    public RuntimeCVarType Type { get; init; }
    public string DefaultValue { get; init; }
    public string Description { get; init; }
    public string? AllowedValues { get; init; }

    /// <summary>The folder of the title this setting belongs to (Engine_Title.Folder), or null when shared.</summary>
    public string? OwnerTitle { get; init; }

    /// <summary>A shared setting applies to every title; an owned one only to its own title.</summary>
    public bool AppliesTo(Engine_Title title)
        => OwnerTitle is null || string.Equals(OwnerTitle, title.Folder, StringComparison.Ordinal);
}

/// <summary>One choice of a setting's dropdown: the stored value and the label shown for it.</summary>
public sealed record RuntimeCVarOption(string Value, string Label);
