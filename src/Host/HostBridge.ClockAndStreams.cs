using System.Text.Json;
using Godot;

namespace Peldelix.Host;

public static partial class HostBridge
{
    /// World-time and weather config the GUEST handed us.
    public readonly record struct GuestClock(float Fraction, int DayCount, bool Frozen, int MoonPhase = -1);
    public readonly record struct GuestWeather(float SnowSize, float SnowFallSpeed, float RainSize, float RainDensity);

    public readonly record struct GuestThemeLayer(uint RecordHash, float Weight, float Target);

    /// `PreloadState` and `PreloadFlag` are two words at 0x83498E20 and 0x83498E24 —
    /// adjacent 4-byte words of scene residency/worker bookkeeping, with no declared
    /// boolean contract between them.
    ///
    /// `PreloadState`, not `Busy`: every caller of 0x830AA450 with ebx=0 stores that
    /// immediate into EITHER word, and 0x830ABD30's two early paths store 0 then 4,
    /// where 3 means no resources were preloaded at all.  A broken worker lane writes
    /// a word the kit-side wrappers never poll, so a launch gate reading only this
    /// word looks healthy.
    ///
    /// `TextureResidency` is the third.  0x830C1BA0 polls it around every development
    /// step, and the step 0x830C1850 is entered twice — once because the step polled
    /// BUSY, and once as a yield — so a busy step cannot be assumed to be one that
    /// produced the busy it is sitting on.
    ///
    /// All three are printed because they fail independently and no pair of them is
    /// forced to agree.  Summing them would destroy exactly that.
    public readonly record struct RenderFence(
        uint Manager, double Submitted, double Deadline, bool Busy, uint ViewCursor,
        uint ViewSubmitted, uint PreloadState, uint TextureResidency, uint PreloadFlag
    )
    {
        /// <summary>
        /// Equality counts as blocking. With Submitted 5.0 and Deadline 5.0, a fence that is not
        /// Busy still blocks. Busy blocks whatever the two times are.
        /// </summary>
        public bool BlocksLevelLoad => Submitted <= Deadline || Busy;

        /// <summary>
        /// The switch arms are tried in order, so a PreloadState of 1 to 4 is reported even when
        /// TextureResidency or PreloadFlag is also nonzero. In the same way, a nonzero
        /// TextureResidency hides a nonzero PreloadFlag. Only the first holder found is named,
        /// never several at once.
        /// </summary>
        public string Holder
        {
            get
            {
                // Both view words must equal ClothNotStated for the stale report. If only one of
                // them does, the PreloadState switch below still decides.
                if (ViewCursor == ClothNotStated && ViewSubmitted == ClothNotStated)
                    return "STALE — no view submitted, so nothing is recomputing the flag";
                // 830C1A70/830C1850 step it 1->2->3->4; any other value is the
                // scene-walk or the residency producer, which owes no format.
                return PreloadState switch
                {
                    1 or 2 or 3 or 4 => $"resource preload (state {PreloadState})",
                    _ when TextureResidency != 0 => "streamed-texture residency",
                    _ when PreloadFlag != 0 =>
                        "scene walk (self-limiting) or a producer we cannot see",
                    _ => "nothing — the mirror at +600 disagrees with 0x83496E20",
                };
            }
        }
    }

    /// `GdbManager` is AGE: the guest compares 0x00867D1C against the 0x8AA444
    /// signature before it trusts any other declared address, and the header
    /// carries no build tag.  `InGame`, `GameMode` and `FrontEndMode` are globals
    /// the game itself writes as it enters and leaves a game.  A zero or null
    /// trio with a valid `GdbManager` means the menu build is live and every
    /// in-game global simply has not been written yet — including any RASTER
    /// read made from that global's address.
    /// All three are read from the same live instance: the module base, the
    /// executable's base, and the data segment differ by a constant that is not
    /// cross-validated anywhere, so a raster address must never be borrowed from
    /// a manager read.
    public readonly record struct InitMarkers(uint GdbManager, bool InGame, uint GameMode, uint FrontEndMode);

    /// The header fields the MD5 scene completion indexes by — the
    /// SIZE-SELECTED packet header object's own +892..+1490.  Read on
    /// the heap, through the header POINTER the guest keeps in its
    /// buffer owner's +44 matrix: the address where 0x830E2E5C's
    /// completion loop looks is not the object's; the guest's scratch
    /// backstop WRITES its object to 0x83498290 and the loop then
    /// CLAIMS that range while reading a stream-text range.
    /// Every field is a 32-bit word the completion and the failure
    /// path store or test directly; the path at 0x830E2484 overwrites
    /// +1344/+1348/+1352 from the same buffer's own image first, so
    /// those three echo what that handler decoded from the bytes.
    ///
    /// `WriteConsumed` reads ZERO even while a read cycle is in
    /// flight, because 0x830ABD30 stages into the 900-byte block
    /// BEFORE adding that length.  Use ReaderConsumed against a
    /// known byte count instead: stop once ReaderConsumed ≥ the
    /// needed total, then WriteConsumed is settled enough to read.
    /// The completion loop waits on ReaderConsumed, not on
    /// WriteConsumed — see 0x830BE69C.
    public readonly partial record struct SceneStream(
        uint Object, uint Capacity, uint WriteCursor, uint WriteConsumed, uint ReaderConsumed, uint LastRead
    )
    {
        /// True when the reader has caught up to the cursor and the
        /// reader's own no-progress guard (which requires reader >=
        /// cursor before declaring EAGAIN) would not fire for a read
        /// of `bytes` bytes.
        public bool WouldBlock(uint bytes)
            => ReaderConsumed >= WriteCursor && WriteCursor + bytes > ReaderConsumed;
    }

    public readonly partial record struct ActiveFx : IEquatable<ActiveFx>
    {
        /// <summary>
        /// Positional patterns and deconstructing assignments bind by this parameter order. Many
        /// neighbours share a type, such as the runs of uint and bool, so swapping two of them
        /// still compiles and silently swaps values in every caller.
        /// </summary>
        public void Deconstruct(
            out uint Instance, out uint Handle, out uint NameHash, out bool Alive, out bool Emitting,
            out bool Stale, out uint LiveParticles, out Vector3 Position, out Vector3[] Rows, out bool Root,
            out float Intensity, out float Scale, out float Fade, out uint Owner, out uint Attached,
            out bool HasGuestTwin, out bool NamesEffect, out Color? StatedColour, out uint StatedFlushes,
            out bool SaturationMask, out bool SplineStated, out bool SplineOverride
        )
        {
            // The out parameters share the members' names, so `this.` is required on every line
            // here. Without it, each line would read its own unassigned out parameter and fail to
            // compile.
            Instance = this.Instance;
            Handle = this.Handle;
            NameHash = this.NameHash;
            Alive = this.Alive;
            Emitting = this.Emitting;
            Stale = this.Stale;
            LiveParticles = this.LiveParticles;
            Position = this.Position;
            Rows = this.Rows;
            Root = this.Root;
            Intensity = this.Intensity;
            Scale = this.Scale;
            Fade = this.Fade;
            Owner = this.Owner;
            Attached = this.Attached;
            HasGuestTwin = this.HasGuestTwin;
            NamesEffect = this.NamesEffect;
            StatedColour = this.StatedColour;
            StatedFlushes = this.StatedFlushes;
            SaturationMask = this.SaturationMask;
            SplineStated = this.SplineStated;
            SplineOverride = this.SplineOverride;
        }
    }
}
