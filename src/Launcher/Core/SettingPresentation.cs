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
        string? Description = null,
        NumericRange? Range = null,
        int Order = 1000,
        bool HandledByHeroOrComposite = false,
        bool HandledByLightingModal = false,
        string? ContextualParentKey = null)
    {
        /// <summary>The setting's one-line description, as the settings panel and search read it.</summary>
        public string? Summary { get => Description; init => Description = value; }
    }
}
