/*
 * Lists the box screens and drives their HUD documents. Documents turns each frame into a
 * groups-only document whose art groups hang under the frame's parent. StatementsFor speaks only
 * for the document of the frame whose root Fable3ScreenBoxes reports as on screen. It gives a
 * Scene statement and a slide statement, stamped with a value that changes only when the document
 * or slide changes. Gate suppresses every other frame document. When a frame's document closes,
 * Gate forgets it, so the next StatementsFor for it takes a fresh stamp even if the slide is
 * unchanged.
 */
using System.Collections.Generic;
using Godot;
using Peldelix.Ui;
using static Peldelix.Ui.Engine_HudLayout;
using static Peldelix.Ui.Engine_UiBindings;

namespace Peldelix.Titles.Fable3
{
    // Frames for the box screens: each names its document, its root, the
    // object whose slide it states, the parent its art hangs under, and the
    // art groups it draws.
    public static class Fable3ScreenFrames
    {
        /// <summary>
        /// Root, SlideOwner and Parent can differ. For proposalquerybox, the root is
        /// "InfoBox.MarriageProposal", the slide owner is "InfoBox" and the parent is
        /// "MarriageProposal".
        /// </summary>
        public readonly record struct Frame(string Document, string Root,
            string SlideOwner, string Parent, string[] Art);

        /// <summary>
        /// FrameOf returns the first entry whose Root matches, so the order of this table decides
        /// any duplicate root.
        /// </summary>
        public static readonly Frame[] Frames =
        [
            new("herostatus", "HeroStatus", "HeroStatus", "HeroStatus",
                ["HeroStatus"]),
            new("statsscreen", "StatsBox", "StatsBox", "StatsBox", ["Large2"]),
            new("promises", "Promises", "Promises", "Promises",
                ["Background2", "Promises"]),
            new("questsummary", "QuestSummary", "QuestSummary", "QuestSummary",
                ["Large1"]),
            new("kingsschedule", "KingsSchedule", "KingsSchedule",
                "KingsSchedule", ["KingsAgenda"]),
            new("joinoptions", "OrbEmote", "OrbEmote", "OrbEmote",
                ["Medium1"]),
            new("visability", "Visibilities", "Visibilities", "Visibilities",
                ["Medium1"]),
            new("friendschannel", "FriendsChannel", "FriendsChannel",
                "FriendsChannel", ["Medium1"]),
            new("chatchannel", "ChatChannel", "ChatChannel",
                "ChatChannel", ["Small1"]),
            new("treasureaccounts", "TreasureAccounts", "TreasureAccounts",
                "TreasureAccounts", ["Large4", "Medium1"]),
            new("bedmenubox", "BedMenu", "BedMenu", "BedMenu", ["Medium2"]),
            new("foodquerybox", "InfoBox", "InfoBox", "InfoBox",
                ["Medium1"]),
            new("compweddingpicker", "WeddingPicker", "WeddingPicker",
                "WeddingPicker", ["Medium1"]),
            new("cooppartnersscreen", "CoopPartnersInfoBox",
                "CoopPartnersInfoBox", "CoopPartnersInfoBox", ["Large1"]),
            new("proposalquerybox", "InfoBox.MarriageProposal", "InfoBox",
                "MarriageProposal", ["Large1", "Medium1"]),
            new("divorcemessagebox", "DivorceMessageBox",
                "DivorceMessageBox", "DivorceMessageBox",
                ["Large1", "Medium1"]),
        ];

        /// <summary>
        /// This is a linear scan. A null or unknown root matches no entry and gives null.
        /// </summary>
        public static Frame? FrameOf(string root)
        {
            foreach (var frame in Frames)
                if (frame.Root == root) return frame;
            return null;
        }

        public static IEnumerable<Fable3HudDocument> Documents()
        {
            foreach (var frame in Frames)
            {
                var artwork = new GroupSubtree[frame.Art.Length];
                for (int i = 0; i < frame.Art.Length; i++)
                    artwork[i] = new GroupSubtree(frame.Art[i],
                        $"Frame_{frame.Document}",
                        Anchor.Centre, 0, false, frame.Parent, true);
                yield return new Fable3HudDocument(frame.Document, artwork,
                    layouts: false, groupsOnly: true);
            }
        }

        // The document and slide last stated, and the stamp that forces
        // their redraw.
        static string _statedDocument;
        /// <summary>
        /// _statedDocument, _statedSlide and _stamp are shared with Gate, which clears
        /// _statedDocument when that document closes.
        /// </summary>
        static int _statedSlide;
        static ulong _stamp;

        // The slide a screen's root shows for the screen's state.
        public static int RootSlide(string root, Fable3ScreenState screen) =>
            root switch
            {
                "StatsBox" => screen.StatsPage ?? screen.Field(0, 2) switch
                {
                    >= 2 and <= 5 => screen.Field(0, 2),
                    _ => 2,
                },
                "TreasureAccounts" => screen.Field(0, 3) switch
                {
                    >= 2 and <= 5 => screen.Field(0, 3),
                    _ => 3,
                },
                "DivorceMessageBox" =>
                    Fable3BoxScreenModel.DivorcePageOf(screen.Field(1, 0)) switch
                    {
                        Fable3BoxScreenModel.DivorceKind.Told => 3,
                        Fable3BoxScreenModel.DivorceKind.Confirmed => 4,
                        _ => 2,
                    },
                "BedMenu" => screen.Field(0, 0) == 1 ? 2 : 1,
                "OrbEmote" or "Visibilities" =>
                    System.Math.Clamp(screen.Field(1, 1), 1, 3),
                "FriendsChannel" => System.Math.Clamp(screen.Field(0, 1), 1, 4),
                "InfoBox" or "InfoBox.MarriageProposal" => 2,
                _ => 1,
            };

        public static IEnumerable<Fable3HudStatements.Statement> StatementsFor(
            string document)
        {
            // Yields nothing unless a screen root is set and its frame belongs to the asked-for
            // document.
            if (FrameOf(Fable3ScreenBoxes.ScreenRoot) is not { } frame
                || frame.Document != document) yield break;
            // The slide comes from the state of ScreenBox. For example, a StatsBox with no
            // StatsPage and Field(0, 2) of 7 falls outside 2..5 and shows slide 2, and a BedMenu
            // with Field(0, 0) of 1 shows slide 2.
            int slide = RootSlide(frame.Root, Fable3ScreenStatements.Of(
                Fable3ScreenBoxes.ScreenBox));
            if (_statedDocument != document || _statedSlide != slide)
            {
                _statedDocument = document;
                _statedSlide = slide;
                // The stamp is set one past Fable3Elements.Generation at the moment of change. It
                // then stays the same while the document and slide do, so repeated calls give
                // identical statements.
                _stamp = Fable3Elements.Generation + 1;
            }

            // Both statements carry the same stamp: the Scene is set to 1, then the frame's slide
            // owner gets the computed slide.
            yield return new Fable3HudStatements.Statement("Scene", 1, null, null, null,
                _stamp);
            yield return new Fable3HudStatements.Statement(
                frame.SlideOwner, slide, null, null, null, _stamp);
        }

        public static void Gate(Fable3HudDocument document)
        {
            var view = document.View;
            if (view is null) return;
            bool known = false;
            // Documents that belong to no frame are left exactly as they are.
            foreach (var frame in Frames)
                known |= frame.Document == document.Document;
            if (!known) return;

            // Only the document of the frame on screen draws; the others
            // stay suppressed.
            bool open = FrameOf(Fable3ScreenBoxes.ScreenRoot) is { } shown
                && shown.Document == document.Document;
            // Writes Suppressed only when it must change, leaving it as it is otherwise.
            if (view.Suppressed == open) view.Suppressed = !open;
            // Forgetting the stated document here makes StatementsFor take a new stamp when this
            // screen reopens on the same slide.
            if (!open && _statedDocument == document.Document)
                _statedDocument = null;
        }
    }
}
