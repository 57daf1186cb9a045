/*
 * Holds a fixed, read-only static list of four hero part paths, a body, a thin morph and two eyes,
 * written without file extensions.
 */
using System.Collections.Generic;
using Godot;
using Peldelix.Bnk;
using Peldelix.Core;
using Peldelix.Models;

namespace Peldelix.Launcher.Tools
{
    public static class CharacterLightLab
    {
        public static readonly IReadOnlyList<string> Parts = new[]
        {
            "art/characters/hero/ch_heromale_morph_body",
            "art/characters/hero/ch_heromale_morph_thin",
            "art/characters/hero/ch_eye_adult_brown_l",
            "art/characters/hero/ch_eye_adult_brown_r"
        };
    }
}
