/*
 * Holds two fixed tables of shader constant register indices, one per title, and picks between
 * them by the current title. Each table pairs a PsMap for the pixel stage with a VsMap for the
 * vertex stage, plus the light count and light block size. For chooses a table by comparing
 * references, and Active applies it to Engine_Title.Active. The nested Ps and Vs classes forward
 * each property to Active on every read, so their results follow the current title at the moment
 * they are read. A slot that a table leaves unset reads as Absent.
 */
using Peldelix.Core;

namespace Peldelix.Models
{
    public static class Engine_ClassicRegisters
    {
        /// <summary>
        /// Default for every slot a table doesn't set. It is negative, and every index set in
        /// either table is 0 or more, so it can't be taken for a real register. Under Fable3, for
        /// example, Ps.TileOffsetSize and Ps.SpotShadowMapResolution both return this value.
        /// </summary>
        public const int Absent = -1024;

        /// <summary>
        /// Table with seven lights per draw. The pixel light block runs from LightPositions 80 up
        /// to LightBlockEnd 116, which is 36 registers and matches LightBlockRegisters. The pixel
        /// AOContrast, OneOverRenderTargetSize and LightmapFlickeringFactor slots, and the vertex
        /// CameraPixelOffset, ShadowRangeConstants, LightmapFlickeringFactor and AOContrast slots,
        /// are left at Absent here.
        /// </summary>
        public static readonly Map Fable2 = new()
        {
            Ps = new PsMap
            {
                TileOffsetSize = 0,

                ShadowRangeConstants = 12,
                ShadowMapResolution0 = 13,
                FadeBeginDistanceAndRange = 15,
                SimulationTime = 17,
                PerspectiveConstants = 18,
                EyePosition = 19,
                GlobalAmbientAndBrightness = 20,
                LightmapFactorAndGamma = 21,
                AmbientNormalMapDarkeningColour = 22,
                NormalMapLightAngleConstants = 23,
                AtmosphericFactors = 28,
                GlobalTextureGammaRamp = 30,
                SpotLightShadowTransform = 32,
                DirectionalLightShadowTransform0 = 36,
                DirectionalLightShadowTransform1 = 40,
                SpotShadowMapResolution = 48,
                AlphaStippleScreenUVFactor = 50,
                AtmosphereBetaRayleigh = 64,
                AtmosphereBetaMie = 65,
                AtmosphereSunDirection = 66,
                AtmosphereRanges = 67,
                AtmosphereCloseFogColour = 68,
                MistColour = 72,
                MistDensityTextureScaleAndOffset = 73,
                MistHeightTextureScaleAndOffset = 74,
                MistAnimationConstants = 75,
                MistHeightScaleAndOffsetDensityFallOff = 76,
                LightPositions = 80,
                LightColors = 87,
                LightType = 94,
                LightInvRadii = 96,
                LightSpotDirections = 98,
                LightSpotParameters = 105,
                LightPrimaryDirection = 109,
                LightScreenSpaceShadowMask = 112,
                LightSpotShadowMask = 114,
                LightBlockEnd = 116,

                HostInverseViewProjection = 224,
                HostCloudViewer = 228,
                HostCloudDirection = 229,
                HostCloudLight = 230,
                HostSunGlareColour = 231,

                ViewRegisters = new[]
                {
                    0, 18, 19,
                    36, 37, 38, 39, 40, 41, 42, 43,
                    50,
                    224, 225, 226, 227, 228, 229, 230, 231
                }
            },

            Vs = new VsMap
            {
                AtmosphericAdditiveFactor = 8,
                EyePosition = 9,
                SimulationTime = 10,
                TreeConstants = 15,
                HostWindDirection = 200,
                WindDirections = 21,
                CameraPosition = 46,
                CameraUpVector = 114,
                CameraRightVector = 115,
                LightmapFactorAndGamma = 18,
                AmbientLightReferenceDirection = 19,
                GlobalAmbientAndBrightness = 54,

                LightPositions = 76,
                LightColors = 83,
                LightType = 90,
                LightInvRadii = 92,
                LightSpotDirections = 94,
                LightSpotParameters = 101,
                LightPrimaryDirection = 105,
                LightBlockEnd = 108,
                AtmosphereBetaRayleigh = 108,
                AtmosphereBetaMie = 109,
                AtmosphereSunDirection = 110,
                AtmosphereRanges = 111,
                AtmosphereCloseFogColour = 112,

                HostDecalViewProjection = 224,
                HostCameraZ = 228,
                HostBillboardEye = 229,
                HostBillboardForward = 230,
                HostStarsEye = 231,

                ViewRegisters = new[]
                {
                    9, 46, 114, 115,
                    224, 225, 226, 227, 228, 229, 230, 231
                }
            },

            LightsPerDraw = 7,
            LightBlockRegisters = 36
        };

        /// <summary>
        /// Table with eight lights per draw. The pixel light block runs from 80 up to 120, which is
        /// 40 registers and matches LightBlockRegisters. From AtmosphericFactors onward the pixel
        /// slots sit one register higher than in Fable2 (29 against 28, 37 against 36), and
        /// TileOffsetSize, ShadowMapResolution0, SpotShadowMapResolution and
        /// AlphaStippleScreenUVFactor stay Absent.
        /// </summary>
        public static readonly Map Fable3 = new()
        {
            Ps = new PsMap
            {
                ShadowRangeConstants = 12,

                FadeBeginDistanceAndRange = 15,
                SimulationTime = 17,
                PerspectiveConstants = 18,
                EyePosition = 19,
                GlobalAmbientAndBrightness = 20,
                LightmapFactorAndGamma = 21,
                AmbientNormalMapDarkeningColour = 22,
                NormalMapLightAngleConstants = 23,
                AtmosphericFactors = 29,
                GlobalTextureGammaRamp = 31,
                SpotLightShadowTransform = 33,
                DirectionalLightShadowTransform0 = 37,
                DirectionalLightShadowTransform1 = 41,
                AtmosphereBetaRayleigh = 64,
                AtmosphereBetaMie = 65,
                AtmosphereSunDirection = 66,
                AtmosphereRanges = 67,
                AtmosphereCloseFogColour = 68,
                MistColour = 72,
                MistDensityTextureScaleAndOffset = 73,
                MistHeightTextureScaleAndOffset = 74,
                MistAnimationConstants = 75,
                MistHeightScaleAndOffsetDensityFallOff = 76,
                LightPositions = 80,
                LightColors = 88,
                LightType = 96,
                LightInvRadii = 98,
                LightSpotDirections = 100,
                LightSpotParameters = 108,
                LightPrimaryDirection = 112,
                LightScreenSpaceShadowMask = 116,
                LightSpotShadowMask = 118,
                LightBlockEnd = 120,

                AOContrast = 32,
                OneOverRenderTargetSize = 47,
                LightmapFlickeringFactor = 51,

                HostInverseViewProjection = 224,
                HostCloudViewer = 228,
                HostCloudDirection = 229,
                HostCloudLight = 230,
                HostSunGlareColour = 231,

                ViewRegisters = new[]
                {
                    18, 19,
                    37, 38, 39, 40, 41, 42, 43, 44,
                    47,
                    224, 225, 226, 227, 228, 229, 230, 231
                }
            },

            Vs = new VsMap
            {
                AtmosphericAdditiveFactor = 8,
                EyePosition = 9,
                SimulationTime = 10,
                TreeConstants = 15,
                HostWindDirection = 200,
                WindDirections = 21,
                CameraPosition = 43,
                CameraUpVector = 100,
                CameraRightVector = 101,
                LightmapFactorAndGamma = 18,
                AmbientLightReferenceDirection = 19,
                GlobalAmbientAndBrightness = 27,

                LightPositions = 44,
                LightColors = 52,
                LightType = 60,
                LightInvRadii = 62,
                LightSpotDirections = 64,
                LightSpotParameters = 72,
                LightPrimaryDirection = 76,
                LightBlockEnd = 80,
                AtmosphereBetaRayleigh = 38,
                AtmosphereBetaMie = 39,
                AtmosphereSunDirection = 40,
                AtmosphereRanges = 41,
                AtmosphereCloseFogColour = 42,

                CameraPixelOffset = 28,
                ShadowRangeConstants = 112,
                LightmapFlickeringFactor = 113,
                AOContrast = 114,

                HostDecalViewProjection = 224,
                HostCameraZ = 228,
                HostBillboardEye = 229,
                HostBillboardForward = 230,
                HostStarsEye = 231,

                ViewRegisters = new[]
                {
                    9, 43, 100, 101,
                    224, 225, 226, 227, 228, 229, 230, 231
                }
            },

            LightsPerDraw = 8,
            LightBlockRegisters = 40
        };

        /// <summary>
        /// Returns the Fable3 table only when title is the very object held in Engine_Title.Fable3.
        /// Every other value gets Fable2.
        /// </summary>
        public static Map For(Engine_Title title)
        {
            // ReferenceEquals tests identity, not equality, so a separate Engine_Title object that
            // compares equal to Fable3 still gets the Fable2 table.
            return ReferenceEquals(title, Engine_Title.Fable3) ? Fable3 : Fable2;
        }

        /// <summary>
        /// Evaluated anew on each read with no caching, so a change to Engine_Title.Active takes
        /// effect on the next read. To keep several values from one table, read Active once and use
        /// its Ps and Vs.
        /// </summary>
        public static Map Active => For(Engine_Title.Active);

        /// <summary>
        /// Like every forwarder here, these go through Active, so they give 7 or 8 depending on the
        /// title at the time of the call.
        /// </summary>
        public static int LightsPerDraw => Active.LightsPerDraw;
        public static int LightBlockRegisters => Active.LightBlockRegisters;

        /// <summary>
        /// Pixel stage register indices. Each property is init-only and starts at Absent, so a
        /// table sets only the slots its title has.
        /// </summary>
        public sealed class PsMap
        {
            /// <summary>
            /// Set only in Fable2, to register 0, which is also the first entry of that table's
            /// pixel ViewRegisters.
            /// </summary>
            public int TileOffsetSize { get; init; } = Absent;
            public int ShadowRangeConstants { get; init; } = Absent;
            public int ShadowMapResolution0 { get; init; } = Absent;
            public int FadeBeginDistanceAndRange { get; init; } = Absent;
            public int SimulationTime { get; init; } = Absent;
            public int PerspectiveConstants { get; init; } = Absent;
            public int EyePosition { get; init; } = Absent;
            public int GlobalAmbientAndBrightness { get; init; } = Absent;
            public int LightmapFactorAndGamma { get; init; } = Absent;
            public int AmbientNormalMapDarkeningColour { get; init; } = Absent;
            public int NormalMapLightAngleConstants { get; init; } = Absent;
            public int AtmosphericFactors { get; init; } = Absent;
            public int GlobalTextureGammaRamp { get; init; } = Absent;
            public int SpotLightShadowTransform { get; init; } = Absent;
            /// <summary>
            /// In both tables the two directional transforms are four registers apart (36 and 40,
            /// or 37 and 41). The eight ViewRegisters entries 36 to 43, or 37 to 44, cover exactly
            /// these two blocks.
            /// </summary>
            public int DirectionalLightShadowTransform0 { get; init; } = Absent;
            public int DirectionalLightShadowTransform1 { get; init; } = Absent;
            public int SpotShadowMapResolution { get; init; } = Absent;
            public int AlphaStippleScreenUVFactor { get; init; } = Absent;
            public int AtmosphereBetaRayleigh { get; init; } = Absent;
            public int AtmosphereBetaMie { get; init; } = Absent;
            public int AtmosphereSunDirection { get; init; } = Absent;
            public int AtmosphereRanges { get; init; } = Absent;
            public int AtmosphereCloseFogColour { get; init; } = Absent;
            public int MistColour { get; init; } = Absent;
            public int MistDensityTextureScaleAndOffset { get; init; } = Absent;
            public int MistHeightTextureScaleAndOffset { get; init; } = Absent;
            public int MistAnimationConstants { get; init; } = Absent;
            public int MistHeightScaleAndOffsetDensityFallOff { get; init; } = Absent;
            /// <summary>
            /// Start of the pixel light block. Each of positions, colours and spot directions takes
            /// LightsPerDraw registers: in Fable2, colours start at 87, which is 80 + 7. In Fable3
            /// they start at 88, which is 80 + 8.
            /// </summary>
            public int LightPositions { get; init; } = Absent;
            public int LightColors { get; init; } = Absent;
            /// <summary>
            /// Type and inverse radii each take two registers in both tables (94 to 96 and 96 to 98
            /// in Fable2), whether the table has seven or eight lights.
            /// </summary>
            public int LightType { get; init; } = Absent;
            public int LightInvRadii { get; init; } = Absent;
            public int LightSpotDirections { get; init; } = Absent;
            public int LightSpotParameters { get; init; } = Absent;
            public int LightPrimaryDirection { get; init; } = Absent;
            public int LightScreenSpaceShadowMask { get; init; } = Absent;
            public int LightSpotShadowMask { get; init; } = Absent;
            /// <summary>
            /// Exclusive end of the pixel light block, so LightBlockEnd minus LightPositions equals
            /// the table's LightBlockRegisters: 116 - 80 = 36, and 120 - 80 = 40.
            /// </summary>
            public int LightBlockEnd { get; init; } = Absent;
            /// <summary>
            /// These three slots are set only in Fable3 (32, 47 and 51). Under Fable2 they read
            /// Absent.
            /// </summary>
            public int AOContrast { get; init; } = Absent;
            public int OneOverRenderTargetSize { get; init; } = Absent;
            public int LightmapFlickeringFactor { get; init; } = Absent;
            /// <summary>
            /// Takes four registers, 224 to 227, and the four single-register host slots follow at
            /// 228 to 231. All eight appear at the end of ViewRegisters in both tables.
            /// </summary>
            public int HostInverseViewProjection { get; init; } = Absent;
            public int HostCloudViewer { get; init; } = Absent;
            public int HostCloudDirection { get; init; } = Absent;
            public int HostCloudLight { get; init; } = Absent;
            public int HostSunGlareColour { get; init; } = Absent;
            /// <summary>
            /// Starts as a shared empty array. Both tables supply their own. The property is
            /// init-only, but the array's elements can still be written, and any such write is seen
            /// by every reader of that table.
            /// </summary>
            public int[] ViewRegisters { get; init; } = global::System.Array.Empty<int>();
        }

        /// <summary>
        /// Vertex stage register indices, built the same way as PsMap: init-only slots that start
        /// at Absent.
        /// </summary>
        public sealed class VsMap
        {
            public int AtmosphericAdditiveFactor { get; init; } = Absent;
            public int EyePosition { get; init; } = Absent;
            public int SimulationTime { get; init; } = Absent;
            public int TreeConstants { get; init; } = Absent;
            /// <summary>
            /// Set to 200 in both tables, well apart from the other slots, and not listed in either
            /// vertex ViewRegisters array.
            /// </summary>
            public int HostWindDirection { get; init; } = Absent;
            public int WindDirections { get; init; } = Absent;
            public int CameraPosition { get; init; } = Absent;
            public int CameraUpVector { get; init; } = Absent;
            public int CameraRightVector { get; init; } = Absent;
            public int LightmapFactorAndGamma { get; init; } = Absent;
            public int AmbientLightReferenceDirection { get; init; } = Absent;
            public int GlobalAmbientAndBrightness { get; init; } = Absent;
            /// <summary>
            /// Start of the vertex light block. As in the pixel stage, positions, colours and spot
            /// directions each take LightsPerDraw registers (76, 83, 94 in Fable2; 44, 52, 64 in
            /// Fable3).
            /// </summary>
            public int LightPositions { get; init; } = Absent;
            public int LightColors { get; init; } = Absent;
            public int LightType { get; init; } = Absent;
            public int LightInvRadii { get; init; } = Absent;
            public int LightSpotDirections { get; init; } = Absent;
            public int LightSpotParameters { get; init; } = Absent;
            public int LightPrimaryDirection { get; init; } = Absent;
            /// <summary>
            /// Exclusive end of the vertex light block: in Fable2 it equals AtmosphereBetaRayleigh,
            /// 108, which starts right after. The vertex block is 32 registers in Fable2 (108 - 76)
            /// and 36 in Fable3 (80 - 44), so it doesn't equal Map.LightBlockRegisters, which
            /// matches the pixel block.
            /// </summary>
            public int LightBlockEnd { get; init; } = Absent;
            public int AtmosphereBetaRayleigh { get; init; } = Absent;
            public int AtmosphereBetaMie { get; init; } = Absent;
            public int AtmosphereSunDirection { get; init; } = Absent;
            public int AtmosphereRanges { get; init; } = Absent;
            public int AtmosphereCloseFogColour { get; init; } = Absent;
            /// <summary>
            /// These four slots are set only in Fable3 (28, 112, 113, 114). Under Fable2 they read
            /// Absent.
            /// </summary>
            public int CameraPixelOffset { get; init; } = Absent;
            public int ShadowRangeConstants { get; init; } = Absent;
            public int LightmapFlickeringFactor { get; init; } = Absent;
            public int AOContrast { get; init; } = Absent;
            /// <summary>
            /// Takes four registers, 224 to 227. The four host slots after it fill 228 to 231, the
            /// last eight entries of ViewRegisters.
            /// </summary>
            public int HostDecalViewProjection { get; init; } = Absent;
            public int HostCameraZ { get; init; } = Absent;
            public int HostBillboardEye { get; init; } = Absent;
            public int HostBillboardForward { get; init; } = Absent;
            public int HostStarsEye { get; init; } = Absent;
            /// <summary>
            /// In both tables this lists EyePosition, CameraPosition, CameraUpVector and
            /// CameraRightVector, then 224 to 231.
            /// </summary>
            public int[] ViewRegisters { get; init; } = global::System.Array.Empty<int>();
        }

        /// <summary>
        /// One title's complete layout. All four members are required, so an object initialiser
        /// that leaves any of them out won't compile.
        /// </summary>
        public sealed class Map
        {
            public required PsMap Ps { get; init; }
            public required VsMap Vs { get; init; }
            /// <summary>
            /// Number of lights whose data fits one light block: 7 in Fable2 and 8 in Fable3. The
            /// one-register-per-light arrays in each block are this long.
            /// </summary>
            public required int LightsPerDraw { get; init; }
            /// <summary>
            /// Size of the pixel light block in registers: LightBlockEnd minus LightPositions in
            /// PsMap, 36 or 40.
            /// </summary>
            public required int LightBlockRegisters { get; init; }
        }

        /// <summary>
        /// Pixel stage forwarders. Each property reads Active, and so Engine_Title.Active, at the
        /// moment it is called.
        /// </summary>
        public static class Ps
        {
            /// <summary>
            /// Gives 0 under Fable2 and Absent under Fable3, the only table that leaves it unset.
            /// </summary>
            public static int TileOffsetSize => Active.Ps.TileOffsetSize;
            public static int ShadowRangeConstants => Active.Ps.ShadowRangeConstants;
            public static int ShadowMapResolution0 => Active.Ps.ShadowMapResolution0;
            public static int FadeBeginDistanceAndRange => Active.Ps.FadeBeginDistanceAndRange;
            public static int SimulationTime => Active.Ps.SimulationTime;
            public static int PerspectiveConstants => Active.Ps.PerspectiveConstants;
            public static int EyePosition => Active.Ps.EyePosition;
            public static int GlobalAmbientAndBrightness => Active.Ps.GlobalAmbientAndBrightness;
            public static int LightmapFactorAndGamma => Active.Ps.LightmapFactorAndGamma;
            public static int AmbientNormalMapDarkeningColour => Active.Ps.AmbientNormalMapDarkeningColour;
            public static int NormalMapLightAngleConstants => Active.Ps.NormalMapLightAngleConstants;
            public static int AtmosphericFactors => Active.Ps.AtmosphericFactors;
            public static int GlobalTextureGammaRamp => Active.Ps.GlobalTextureGammaRamp;
            public static int SpotLightShadowTransform => Active.Ps.SpotLightShadowTransform;
            public static int DirectionalLightShadowTransform0 => Active.Ps.DirectionalLightShadowTransform0;
            public static int DirectionalLightShadowTransform1 => Active.Ps.DirectionalLightShadowTransform1;
            public static int SpotShadowMapResolution => Active.Ps.SpotShadowMapResolution;
            public static int AlphaStippleScreenUVFactor => Active.Ps.AlphaStippleScreenUVFactor;
            public static int AtmosphereBetaRayleigh => Active.Ps.AtmosphereBetaRayleigh;
            public static int AtmosphereBetaMie => Active.Ps.AtmosphereBetaMie;
            public static int AtmosphereSunDirection => Active.Ps.AtmosphereSunDirection;
            public static int AtmosphereRanges => Active.Ps.AtmosphereRanges;
            public static int AtmosphereCloseFogColour => Active.Ps.AtmosphereCloseFogColour;
            public static int MistColour => Active.Ps.MistColour;
            public static int MistDensityTextureScaleAndOffset => Active.Ps.MistDensityTextureScaleAndOffset;
            public static int MistHeightTextureScaleAndOffset => Active.Ps.MistHeightTextureScaleAndOffset;
            public static int MistAnimationConstants => Active.Ps.MistAnimationConstants;
            public static int MistHeightScaleAndOffsetDensityFallOff => Active.Ps.MistHeightScaleAndOffsetDensityFallOff;
            public static int LightPositions => Active.Ps.LightPositions;
            public static int LightColors => Active.Ps.LightColors;
            public static int LightType => Active.Ps.LightType;
            public static int LightInvRadii => Active.Ps.LightInvRadii;
            public static int LightSpotDirections => Active.Ps.LightSpotDirections;
            public static int LightSpotParameters => Active.Ps.LightSpotParameters;
            public static int LightPrimaryDirection => Active.Ps.LightPrimaryDirection;
            public static int LightScreenSpaceShadowMask => Active.Ps.LightScreenSpaceShadowMask;
            public static int LightSpotShadowMask => Active.Ps.LightSpotShadowMask;
            public static int LightBlockEnd => Active.Ps.LightBlockEnd;
            public static int AOContrast => Active.Ps.AOContrast;
            public static int OneOverRenderTargetSize => Active.Ps.OneOverRenderTargetSize;
            public static int LightmapFlickeringFactor => Active.Ps.LightmapFlickeringFactor;
            public static int HostInverseViewProjection => Active.Ps.HostInverseViewProjection;
            public static int HostCloudViewer => Active.Ps.HostCloudViewer;
            public static int HostCloudDirection => Active.Ps.HostCloudDirection;
            public static int HostCloudLight => Active.Ps.HostCloudLight;
            public static int HostSunGlareColour => Active.Ps.HostSunGlareColour;
            /// <summary>
            /// Returns the active table's own array, not a copy.
            /// </summary>
            public static int[] ViewRegisters => Active.Ps.ViewRegisters;
        }

        /// <summary>
        /// Vertex stage forwarders. Like Ps, each property resolves Active at the moment it is
        /// called.
        /// </summary>
        public static class Vs
        {
            public static int AtmosphericAdditiveFactor => Active.Vs.AtmosphericAdditiveFactor;
            public static int EyePosition => Active.Vs.EyePosition;
            public static int SimulationTime => Active.Vs.SimulationTime;
            public static int TreeConstants => Active.Vs.TreeConstants;
            public static int HostWindDirection => Active.Vs.HostWindDirection;
            public static int WindDirections => Active.Vs.WindDirections;
            public static int CameraPosition => Active.Vs.CameraPosition;
            public static int CameraUpVector => Active.Vs.CameraUpVector;
            public static int CameraRightVector => Active.Vs.CameraRightVector;
            public static int LightmapFactorAndGamma => Active.Vs.LightmapFactorAndGamma;
            public static int AmbientLightReferenceDirection => Active.Vs.AmbientLightReferenceDirection;
            public static int GlobalAmbientAndBrightness => Active.Vs.GlobalAmbientAndBrightness;
            public static int LightPositions => Active.Vs.LightPositions;
            public static int LightColors => Active.Vs.LightColors;
            public static int LightType => Active.Vs.LightType;
            public static int LightInvRadii => Active.Vs.LightInvRadii;
            public static int LightSpotDirections => Active.Vs.LightSpotDirections;
            public static int LightSpotParameters => Active.Vs.LightSpotParameters;
            public static int LightPrimaryDirection => Active.Vs.LightPrimaryDirection;
            public static int LightBlockEnd => Active.Vs.LightBlockEnd;
            public static int AtmosphereBetaRayleigh => Active.Vs.AtmosphereBetaRayleigh;
            public static int AtmosphereBetaMie => Active.Vs.AtmosphereBetaMie;
            public static int AtmosphereSunDirection => Active.Vs.AtmosphereSunDirection;
            public static int AtmosphereRanges => Active.Vs.AtmosphereRanges;
            public static int AtmosphereCloseFogColour => Active.Vs.AtmosphereCloseFogColour;
            /// <summary>
            /// Absent under Fable2. The slots through AOContrast below behave the same way.
            /// </summary>
            public static int CameraPixelOffset => Active.Vs.CameraPixelOffset;
            public static int ShadowRangeConstants => Active.Vs.ShadowRangeConstants;
            public static int LightmapFlickeringFactor => Active.Vs.LightmapFlickeringFactor;
            public static int AOContrast => Active.Vs.AOContrast;
            public static int HostDecalViewProjection => Active.Vs.HostDecalViewProjection;
            public static int HostCameraZ => Active.Vs.HostCameraZ;
            public static int HostBillboardEye => Active.Vs.HostBillboardEye;
            public static int HostBillboardForward => Active.Vs.HostBillboardForward;
            public static int HostStarsEye => Active.Vs.HostStarsEye;
            /// <summary>
            /// Returns the active table's own array, not a copy, so writing to it changes that
            /// table for every later read.
            /// </summary>
            public static int[] ViewRegisters => Active.Vs.ViewRegisters;
        }
    }
}
