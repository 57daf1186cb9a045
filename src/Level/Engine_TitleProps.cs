/*
 * Provides overridable hooks for streaming entity resolution. Every default declines: no
 * substitute, no companions and false for every test. A subclass overrides only the hooks it
 * needs, and None serves as the shared instance when nothing is overridden.
 */
using System;
using System.Collections.Generic;
using Peldelix.Gdb;

namespace Peldelix.Level;

/// <summary>Title-only seam over streaming entity resolution. Defaults match Level.</summary>
public class Engine_TitleProps
{
    public virtual bool PlacesSubstitutedBase(IReadOnlyList<GdbPlacement> placements) => false;

    public virtual string? SubstituteModel(
        GdbPlacement placement, string entityName, string modelPath,
        bool levelPlacesBase, out string? companion)
    {
        // The out value is set before returning null, as the language requires, so callers get no
        // companion by default.
        companion = null;
        return null;
    }

    public virtual IReadOnlyList<string> CompanionParts(string modelPath, out string tag)
    {
        tag = string.Empty;
        return Array.Empty<string>();
    }

    public virtual bool IsUniqueShellModel(string normalisedPath) => false;

    public virtual string? NoHashShellModel(string entityKey) => null;

    public virtual bool RejectSubstitute(string entityName, string modelPath) => false;

    public virtual bool IsShellParent(string normalisedPath) => false;

    public virtual bool IsMultiInstanceModel(string normalisedPath) => false;

    public virtual bool AugmentsPlacedShell(LevelEntry level, string entityKey) => false;

    public static readonly Engine_TitleProps None = new();
}
