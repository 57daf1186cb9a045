/*
 * Chooses the shader defines and fold scope for skinned (character) materials on Android. Wanted
 * parses the levers from a config dictionary, but the process reads them only once through the
 * lazy Chosen value, which stays at Defaults unless the platform is Android and the lite variant
 * is on. Defines combines those levers with process state read fresh on every call (normal-map
 * path, AndroidLeanVaryings, AndroidGroundShading), so each lever adds its define only when that
 * state lets it take effect. For and Decide limit all of this to models with at least one skinned
 * part.
 */
using System;
using System.Collections.Generic;
using Godot;
using Peldelix.Core;
using Peldelix.Models;

namespace Peldelix.AndroidRuntime
{
    // Android character shading. The levers ship only switchable, default off, and are read
    // once per launch, so a regression is a relaunch away.
    public static class AndroidCharacterShading
    {
        public const string LiteKey = "android_character_lite";
        public const string NormalMapsKey = "android_character_normal_maps";
        public const string FragmentWorldKey = "android_character_fragment_world";

        // Which term supplies a prop's ground-contact ambient occlusion.
        public const string GroundAoKey = "android_character_ground_ao";

        /// <summary>
        /// Added whenever Lite is on, whatever the other levers and the build.
        /// </summary>
        public const string Define = "FABLE_SPEC_CHARACTER";

        public const string GroundFromOriginDefine = "FABLE_SPEC_GROUND_FROM_ORIGIN";

        public const string BakeNoneDefine = "FABLE_SPEC_BAKE_NONE";

        /// <summary>
        /// The numeric values are fixed, and Near is the default, so it is the value that counts as
        /// untouched in Levers.Any.
        /// </summary>
        public enum GroundAo
        {
            Near = 0,
            Origin = 1,
            Off = 2
        }

        // The file's absence means the default, so a build is reproducible
        // from the file alone.
        public readonly record struct Levers(bool Lite, bool FastNormalMaps, bool FragmentWorld, GroundAo Ground)
        {
            /// <summary>
            /// True when any lever differs from Defaults; Read logs only in that case, and Decide
            /// treats false as "leave the model alone".
            /// </summary>
            public bool Any => Lite || FastNormalMaps || FragmentWorld || Ground != GroundAo.Near;
        }

        public static readonly Levers Defaults = new Levers(false, false, false, GroundAo.Near);

        // A typo keeps the default.
        public static GroundAo ParseGround(string value)
        {
            // Whitespace is trimmed before quotes, so `  "Origin" ` becomes origin and maps to
            // Origin; matching ignores case.
            switch (value.Trim().Trim('"').ToLowerInvariant())
            {
                case "origin": return GroundAo.Origin;
                case "off": return GroundAo.Off;
                default: return GroundAo.Near;   // includes "near"
            }
        }

        public static Levers Wanted(IReadOnlyDictionary<string, string> values)
        {
            // The normal-map key is a word, not a bool: only "fast" in any case turns
            // FastNormalMaps on, and "full", the default, or any other text leaves it off.
            return new Levers(Engine_PeldelixConfig.Bool(values, LiteKey, Defaults.Lite),
                Engine_PeldelixConfig.String(values, NormalMapsKey, "full").Trim().Trim('"')
                    .Equals("fast", StringComparison.OrdinalIgnoreCase), Engine_PeldelixConfig.Bool(values, FragmentWorldKey, Defaults.FragmentWorld), ParseGround(Engine_PeldelixConfig.String(values, GroundAoKey, "near")));
        }

        // The decision that needs no device: a lever only ever applies to a skinning model.
        public static bool Decide(Levers levers, uint skinnedParts)
        {
            // A null MdlInfo reaches this as zero skinned parts and so is never affected.
            return levers.Any && skinnedParts != 0;
        }

        /// <summary>
        /// Snapshot of what the running process already does; DefinesFor reads it to skip levers
        /// that would duplicate or have nothing to act on.
        /// </summary>
        public readonly record struct Process(bool NoTangentFrame, bool PropFragmentWorld, bool NearGroundAo, bool GroundAoLive);

        public static string[] DefinesFor(Levers levers, bool modernBuild, Process process)
        {
            // Capacity 5 is the most this can add: two from Lite, one each from normal maps and
            // fragment world, and one ground define.
            var defines = new List<string>(5);
            if (levers.Lite)
            {
                defines.Add(Define);
                if (modernBuild)
                {
                    defines.Add(BakeNoneDefine);
                }
            }

            // The derivative normal-map define is skipped when the process already runs without a
            // tangent frame.
            if (levers.FastNormalMaps && !process.NoTangentFrame)
            {
                defines.Add("FABLE_LITE_NM_DERIV");
            }

            if (levers.FragmentWorld && !process.PropFragmentWorld)
            {
                defines.Add("FABLE_LITE_PROP_FRAGMENT_WORLD");
            }

            // Origin only replaces an active near-ground term, and Off only matters while some
            // ground AO is still live. Example: Lite on, modern build, fast normal maps with a
            // tangent frame, Origin with near AO gives four defines in this order: Define,
            // BakeNoneDefine, the NM define, GroundFromOriginDefine.
            if (levers.Ground == GroundAo.Origin && process.NearGroundAo)
            {
                defines.Add(GroundFromOriginDefine);
            }
            else if (levers.Ground == GroundAo.Off && process.GroundAoLive)
            {
                defines.Add("FABLE_LITE_NO_PROP_GROUND_AO");
            }

            return defines.ToArray();
        }

        public static Engine_ShaderSpecialisation.FoldScope FoldScopeFor(Engine_ShaderSpecialisation.FoldScope process, Levers levers)
        {
            // Lite turns Off, where every fold is pruned, into Const, so a character's fixed
            // switches are built in; every other scope passes through unchanged.
            if (levers.Lite && process == Engine_ShaderSpecialisation.FoldScope.Off)
            {
                return Engine_ShaderSpecialisation.FoldScope.Const;
            }
            return process;
        }

        // The installed process's levers, read once.
        private static readonly Lazy<Levers> Chosen = new Lazy<Levers>(Read);

        /// <summary>
        /// Reading this the first time runs Read; later config edits have no effect until relaunch.
        /// </summary>
        public static Levers On => Chosen.Value;

        public static bool For(MdlInfo info) =>
            Decide(On, info?.SkinnedCount ?? 0);

        public static string[] Defines(string path)
        {
            // The modern-build flag only matters with Lite, where it adds BakeNoneDefine.
            bool modernBuild = Engine_ShaderVariant.FoldsAmbient(path);
            return DefinesFor(On, modernBuild, ProcessNow());
        }

        private static Process ProcessNow()
        {
            // The process state is rebuilt on each call rather than cached like the levers.
            ISet<string> processDefines = new HashSet<string>(AndroidGroundShading.ProcessDefines(), StringComparer.Ordinal);
            AndroidLeanVaryings.Levers lean = AndroidLeanVaryings.On;
            return new Process
            {
                NoTangentFrame = Engine_ShaderVariant.NormalMapsOn != Engine_ShaderVariant.NormalMapPath.Direct &&
                    Engine_ShaderVariant.NormalMapsOn != Engine_ShaderVariant.NormalMapPath.Off,
                PropFragmentWorld = lean.PropFragmentWorld || lean.FragmentWorld,
                NearGroundAo = processDefines.Contains("FABLE_LITE_NEAR_GROUND_AO"),
                GroundAoLive = (processDefines.Contains("FABLE_LITE_NEAR_GROUND_AO") ||
                    processDefines.Contains("FABLE_LITE_VERTEX_GROUND_AO")) &&
                    !processDefines.Contains("FABLE_LITE_NO_PROP_GROUND_AO")
            };
        }

        private static Levers Read()
        {
            // Android + lite, or inert.
            if (!Engine_Platform.IsAndroid || !Engine_ShaderVariant.Lite)
            {
                return Defaults;
            }

            Levers levers;
            try
            {
                // The out value of Read is discarded; only the key/value pairs are used.
                levers = Wanted(Engine_PeldelixConfig.Read(out string _));
            }
            catch (Exception)
            {
                // The config can make the shipped build slower; it can never make it fail.
                return Defaults;
            }

            // Nothing is printed when the result equals the defaults.
            if (levers.Any)
            {
                GD.Print($"[material] character builds: {LiteKey}={levers.Lite}, " +
                    $"{NormalMapsKey}={(levers.FastNormalMaps ? "fast" : "full")}, " +
                    $"{FragmentWorldKey}={levers.FragmentWorld}, " +
                    $"{GroundAoKey}={levers.Ground.ToString().ToLowerInvariant()} " +
                    $"(relaunch to change)");
            }

            return levers;
        }
    }
}
