using System;
using System.Globalization;
using System.Runtime.InteropServices;
using Godot;
using Peldelix.Core;
using Peldelix.Host;
using Peldelix.Ui;

namespace Peldelix.Titles.Fable3
{
    // Guest crosshairs: which ones are active arrives under `@Reticule`;
    // their data is read from the host bridge. Nothing is drawn while
    // inactive.
    public static class Fable3Reticles
    {
        /// <summary>
        /// Indexed [player, slot]. Register maps both indices to 0 or 1, so each stays in range.
        /// </summary>
        static readonly uint[,] Objects = new uint[2, 2];
        static readonly bool[,] Active = new bool[2, 2];
        /// <summary>
        /// Shared buffer the bridge fills on every Read: 0..1 slot 0's screen point, 3..6 colour
        /// RGBA, 7..9 slot 1's Vector3, 10 the guest height.
        /// </summary>
        static readonly float[] Values = new float[11];
        static readonly uint[] Words = new uint[2];

        public static readonly Engine_HudReticule.Style Look = new Engine_HudReticule.Style(
            Petals: 1,
            RadiusSpan: 0f,
            RadiusBase: 0f,
            SizeSpan: 8f,
            SizeBase: 8f,
            Phase: new float[] { 0f, 0f },
            Clamp: null,
            // modes 0..2: the "-a" art; the rest: the plain art
            ArtFor: static mode => mode <= 2 ? "art\\gui\\persistant\\targeta.tex" : "art\\gui\\persistant\\target.tex");

        [DllImport("peldelix_hostbridge", EntryPoint = "PeldelixHostGetFable3Reticle")]
        static extern uint PeldelixHostGetFable3Reticle(
            uint player, uint slot, uint thing,
            [Out] float[] values, uint valueCapacity,
            [Out] uint[] words, uint wordCapacity);

        public static void Register(Engine_UiGuiNatives router)
        {
            router.Register("@Reticule", call =>
            {
                // Any text other than "0" counts as 1, so a stray value cannot index past the
                // arrays.
                int a = call.Argument(0).Text != "0" ? 1 : 0;
                int d = call.Argument(1).Text != "0" ? 1 : 0;
                // The parse result is ignored: text that is not hex stores a zero object.
                uint.TryParse(call.Argument(2).Text, NumberStyles.HexNumber,
                    CultureInfo.InvariantCulture, out uint t);
                Objects[a, d] = t;
                // Only the exact text "1" activates. Anything else, including "true", deactivates.
                Active[a, d] = call.Argument(3).Text == "1";
            });
        }

        // A live crosshair the guest admits this frame: the state
        // forwarded under `@Reticule`, with the object's current data read
        // from the host bridge.
        public static Engine_HudReticule.Aim? Read(int player, int slot, out float guestHeight)
        {
            // 720 is returned whenever nothing is drawn or the bridge reports no positive height.
            guestHeight = 720f;
            if (!Active[player, slot] || !HostBridge.IsGuestUp) return null;
            // Only slot 1 hands the bridge an object; slot 0 always passes zero.
            uint thing = slot == 1 ? Objects[player, slot] : 0;
            uint result;
            try
            {
                result = PeldelixHostGetFable3Reticle((uint)player, (uint)slot, thing,
                    Values, (uint)Values.Length, Words, (uint)Words.Length);
            }
            catch (EntryPointNotFoundException)
            {
                // A hostbridge older than the reticle exports: nothing to draw.
                return null;
            }
            // Zero means no reticle this frame. Values and Words are overwritten by every call.
            if (result == 0) return null;
            guestHeight = Values[10] > 0f ? Values[10] : 720f;
            var colour = new Color(Values[3], Values[4], Values[5], Values[6]);
            int mode = (int)Words[1];
            return slot == 1
                ? new Engine_HudReticule.Aim(new Vector3(Values[7], Values[8], Values[9]), Values[2],
                    colour, Words[0], mode, null, Objects[player, slot],
                    Engine_TickClock.GuestGameTick, Engine_GuestFrame.Changed)
                : new Engine_HudReticule.Aim(Vector3.Zero, Values[2], colour, Words[0], mode,
                    new Vector2(Values[0], Values[1]), 0, 0, true);
        }
    }
}
