using System;

namespace Peldelix.Launcher.Core
{
    /// <summary>
    /// Record gives value equality; Order defaults to 1000, optional members to null.
    /// </summary>
    public sealed record SettingPresentation(
        SettingsTab Tab,
        string Section,
        SettingTier Tier,
        string Label,
        string? Summary = null,
        NumericRange? Range = null,
        int Order = 1000,
        bool HandledByHeroOrComposite = false,
        bool HandledByLightingModal = false,
        string? ContextualParentKey = null);
}
