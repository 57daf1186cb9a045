using Godot;
using Peldelix.Host;

namespace Peldelix.Game
{
    /// <summary>
    /// What gets published for the title player's controller on any given frame, and the input rules a game may
    /// override: the controller it publishes (`PublishPad`), which key rebindings it offers (`KeyActions`), and
    /// where the Mod Player begins (`ModPlayer`). The raw class passes the guest's pad through.
    /// </summary>
    public class GameTitleInput
    {
        /// <summary>What gets published for the title player on one frame.</summary>
        /// <param name="Packet">What the title player's figure acts on this frame.</param>
        /// <param name="MaskBits">The full mask a game's own rule sends instead of the packet's; 0 = the packet's mask stands.</param>
        /// <param name="PhysicalButtons">Packet button bits the title player's physical device produced this frame.</param>
        /// <param name="OtherButtons">Packet button bits that reached the packet from outside this consumer.</param>
        public readonly record struct Published(GameControllerPacket Packet, uint MaskBits, uint PhysicalButtons, uint OtherButtons);

        /// <summary>
        /// The raw rule passes the guest's pad through and negates only the right stick X under
        /// camera inversion. A MaskBits of 0 keeps the packet's own mask, and the physical and
        /// outside button bits come from the guest. Subclasses override this to shape what is
        /// published.
        /// </summary>
        public virtual Published PublishPad(int pad, bool connected, GameInput.PadState seen, GameInput.PadState guest)
            => new(new GameControllerPacket(pad, connected, guest.Buttons,
                guest.LeftTrigger, guest.RightTrigger, guest.LeftX, guest.LeftY,
                // the right stick's X follows the camera inversion setting
                GameInput.InvertCameraX ? -guest.RightX : guest.RightX, guest.RightY),
                0, guest.PhysicalButtons, guest.OtherButtons);

        /// <summary>Whether the game publishes its own title screen button list; not in the raw class.</summary>
        public virtual bool TitleScreenUp => false;

        /// <summary>Whether the game publishes a choices menu; not in the raw class.</summary>
        public virtual bool ChoicesUp => false;

        /// <summary>Whether the game publishes a map inspection; not in the raw class.</summary>
        public virtual bool MapUp => false;

        /// <summary>The game's own rebindable actions for the key panel; the raw class offers the default list.</summary>
        public virtual GameInput.KeyAction[] KeyActions => GameInput.DefaultKeyActions;

        /// <summary>A key label for a button, or null to keep the default one.</summary>
        public virtual string KeyLabel(string button, System.Func<string, string> shown, bool playing) => null;

        /// <summary>Which player the Mod Player drives for a pad.</summary>
        public virtual int ModPlayer(int pad) => pad == 0 ? 1 : 0;

        /// <summary>Whether the world takes input: while in game.</summary>
        public virtual bool WorldHasInput => HostBridge.IsInGame;

        /// <summary>Describes this configuration; <c>null</c> in the raw class.</summary>
        public virtual object Describe() => null;

        /// <summary>How the gameplay tick routes the title player's buttons.</summary>
        internal virtual GameInputButtonRoute ButtonRoute() => new(false, 0, 0, uint.MaxValue, 0, 0, 0, 0);

        /// <summary>The raw class itself.</summary>
        public static GameTitleInput Raw { get; } = new();

        /// <summary>Whether an overlay takes the title player's pointer; not in the raw class.</summary>
        public virtual bool PointerOverlay => false;

        /// <summary>Nothing to hold in the raw class.</summary>
        public virtual void HoldUntilReleased() { }
    }
}
