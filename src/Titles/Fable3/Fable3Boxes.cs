/*
 * Draws the message boxes over the running game and answers them from player one's pad. _Process
 * runs once per frame: it reloads fonts when the culture changes, decides whether the host's own
 * box or the guest's boxes own the screen, drives any open mod menu, and answers whichever box is
 * in front. It queues a redraw only when a key describing what is shown changes. _Draw then lays
 * out panels, intermission strips, the mod menu and the mod wheels from the same state. The static
 * mod-wheel members are fed per player through FollowModWheel and keep per-player sector and
 * button state that the drawing code reads.
 */
using System;
using System.Collections.Generic;
using Godot;
using Peldelix.Core;
using Peldelix.Game;
using Peldelix.Mods;
using Peldelix.Text;
using Peldelix.Ui;
using static Godot.Colors;
using static Peldelix.Core.Engine_TitleGame;
using static Peldelix.Host.HostBridge;
using static Peldelix.Ui.Engine_UiHostBoxes;

namespace Peldelix.Titles.Fable3;

/// <summary>
/// The message boxes over the running game: the game's own boxes and
/// intermission cards, the host's questions and notices, the mod menu and
/// the mod wheel. Each is drawn here and answered from the pad.
/// </summary>
public partial class Fable3Boxes : Control
{
   /// <summary>
   /// Every size below is in pixels at this viewport height; _Draw scales them by the viewport
   /// height divided by 720, so a 1080-high view gives scale 1.5.
   /// </summary>
   private const float ReferenceHeight = 720f;
   private const float BoxWidth = 620f;
   private const float Padding = 16f;
   private const float ButtonGap = 24f;
   private const float BoxBottom = 150f;
   /// <summary>
   /// Seconds during which a second answer to the same box address is ignored after one was posted.
   /// </summary>
   private const double AnswerLatch = 0.5;
   private const float IntermissionStripY = -308f;
   private const float IntermissionStripWidth = 512f;
   private const float IntermissionStripHeight = 32f;
   private const float IntermissionTextWidth = 1152f;
   /// <summary>
   /// Squared-magnitude threshold for the left stick to pick a wheel sector; a smaller deflection
   /// keeps the last sector.
   /// </summary>
   private const int WheelPointAt = 16384;
   private const float WheelRadius = 190f;
   private const float WheelIcon = 48f;

   /// <summary>
   /// Bit masks over a pad's button word; rising edges are found by masking the current word with
   /// the complement of the previous one.
   /// </summary>
   private const uint PadUp = 0x0001;
   private const uint PadDown = 0x0002;
   private const uint PadLeft = 0x0004;
   private const uint PadRight = 0x0008;
   private const uint PadBack = 0x0020;
   private const uint PadLeftShoulder = 0x0100;
   private const uint PadRightShoulder = 0x0200;
   private const uint PadA = 0x1000;
   private const uint PadB = 0x2000;
   private const uint PadX = 0x4000;
   private const uint PadY = 0x8000;

   private readonly Fable3GuiNatives _natives;
   private UiFont? _font;
   /// <summary>
   /// Address of the box last answered through Post, checked together with _answeredAge against
   /// AnswerLatch.
   /// </summary>
   private uint _answered;
   private double _answeredAge;
   /// <summary>
   /// Buttons held on the previous frame, shared by AnswerPeldelix and Answer so switching between
   /// them starts from the same baseline.
   /// </summary>
   private uint _wasDown;
   /// <summary>
   /// Starts empty so the first _Process loads fonts for the current culture.
   /// </summary>
   private string _culture = string.Empty;
   /// <summary>
   /// Starts at ulong.MaxValue so the first frame's generation compares unequal and the boxes are
   /// drawn.
   /// </summary>
   private ulong _drawn = ulong.MaxValue;
   private string _peldelixDrawn = string.Empty;
   /// <summary>
   /// Last logged PeldelixShown summary; a new log line is printed only when it changes.
   /// </summary>
   private string _peldelixState = string.Empty;
   /// <summary>
   /// Template name the mod menu was opened with; reported back through StandaloneClosed and used
   /// for focus, activation and the title fallback.
   /// </summary>
   private string _modMenuRoot = string.Empty;

   public Fable3Boxes(Fable3GuiNatives natives)
   {
      _natives = natives;
   }

   public override void _Ready()
   {
      // Covers the whole viewport and lets mouse input pass through, since answers come only from
      // the pad.
      SetAnchorsPreset(LayoutPreset.FullRect);
      MouseFilter = MouseFilterEnum.Ignore;
      // Registers this instance as the host's screen opener.
      Engine_UiHostScreens.Books = OpenHostScreen;
   }

   public override void _ExitTree()
   {
      // Delegate equality compares target and method, so only this instance's own registration is
      // cleared and a newer one stays in place.
      if (Engine_UiHostScreens.Books == new Engine_UiHostScreens.Opener(OpenHostScreen))
         Engine_UiHostScreens.Books = null;
   }

   public override void _Process(double delta)
   {
      // A culture change swaps the fonts for both prompts and panels, then redraws because every
      // text width changes.
      if (_culture != Engine_GameCulture.Current)
      {
         _culture = Engine_GameCulture.Current;
         var fonts = Fable3Fonts.For(_culture);
         Fable3Prompts.UseFonts(fonts);
         _font = fonts.Get(UiFontBucket.Normal);
         QueueRedraw();
      }

      var boxes = _natives.Boxes;
      // The guest owns the screen while it has any box or a menu box.
      bool guestBox = boxes.Boxes.Count != 0 || boxes.Menu is not null;
      // The host's box is up only when the guest has none, the guest is up and the host has
      // something to show.
      PeldelixUp = !guestBox && IsGuestUp && PeldelixShown() is not null;
      string state = $"{PeldelixShown() ?? "none"} guestBox={guestBox} guestUp={IsGuestUp} font={_font is not null}";
      if (state != _peldelixState)
      {
         _peldelixState = state;
         GD.Print("[fable3-boxes] peldelix: " + state);
      }

      // The mod menu takes pad input only when neither the guest's boxes nor the host's box do,
      // though DriveModMenu still runs to track buttons and closing.
      bool menuInput = !guestBox && !PeldelixUp;
      bool menuOwns = DriveModMenu(delta, menuInput);
      WatchModWheel();
      // The host's box is answered first; otherwise the guest's boxes are answered only while no
      // mod menu is open, so one press never reaches both.
      if (PeldelixUp) AnswerPeldelix(delta);
      else if (!menuOwns) Answer(boxes, delta);

      string shown = PeldelixUp ? PeldelixShown() ?? string.Empty : string.Empty;
      // Redraws when the guest's box generation moves or when the host's box summary changes, such
      // as a new highlight in a host menu.
      if (boxes.Generation != _drawn || shown != _peldelixDrawn)
      {
         _drawn = boxes.Generation;
         _peldelixDrawn = shown;
         QueueRedraw();
      }
   }

   public static bool PeldelixUp { get; private set; }

   /// <summary>What the host's own box shows now, or null when it shows none.</summary>
   private static string? PeldelixShown()
   {
      // The key includes the highlight, option count and a text hash, so moving the highlight
      // produces a new key and a redraw.
      if (Engine_UiModMenuBox.Active is { Menu: { } menu } menuBox)
         return $"menu:{menuBox.Id}:{menu.Highlight}:{menu.Text.GetHashCode()}:{menu.Options.Count}";
      if (Question is { } question) return "question:" + question.GetHashCode();
      if (Notice is { } notice) return "notice:" + notice.GetHashCode();
      return null;
   }

   private void AnswerPeldelix(double delta)
   {
      var buttons = GameInput.Pad0.Buttons;
      // Only buttons that were up last frame count, so a held A does not answer again on each
      // frame.
      uint rising = buttons & ~_wasDown;
      _wasDown = buttons;
      bool accept = (rising & PadA) != 0;
      bool cancel = (rising & PadB) != 0;

      if (Engine_UiModMenuBox.Active is { } menuBox)
      {
         // Down wins over Up when both rise together; the step is one option per press.
         int step = (rising & PadDown) != 0 ? 1 : (rising & PadUp) != 0 ? -1 : 0;
         menuBox.Drive(delta, step, accept, cancel, -1, false);
         // Holding input until release keeps the accepting press from reaching the game once the
         // box goes away.
         if (accept | cancel) Active.Input.HoldUntilReleased();
         return;
      }

      if (Question is not null)
      {
         if (accept | cancel)
         {
            // accept true answers yes; B alone answers no.
            Engine_UiHostBoxes.Answer(accept);
            Active.Input.HoldUntilReleased();
         }
         return;
      }

      if (Notice is not null && (accept | cancel))
      {
         Engine_UiHostBoxes.Dismiss();
         Active.Input.HoldUntilReleased();
      }
   }

   /// <summary>
   /// Draw the host's own box - a mod menu box, a question or a notice -
   /// in the game's panel style.
   /// </summary>
   private void DrawPeldelix(Vector2 size, float scale, Engine_BabelDatabase strings)
   {
      // Checks the same order as PeldelixShown: a mod menu box first, then a question, then a
      // notice.
      if (Engine_UiModMenuBox.Active is { Menu: { } menuModel }) { DrawMenu(menuModel, size, scale, strings); return; }
      // The host's own captions win; without them the generic Yes and No words are looked up.
      if (Question is { } question) { DrawPanel(PageTitle ?? string.Empty, question, [("A", AcceptCaption ?? Label(null, "GUI_YES", strings)), ("B", CancelCaption ?? Label(null, "GUI_NO", strings))], size, scale); return; }
      if (Notice is { } notice)DrawPanel(string.Empty, notice, [("A", Label(null, "GUI_DIALOG_ACCEPT", strings))], size, scale);
   }

   private void Answer(Engine_UiGuiBoxes boxes, double delta)
   {
      var buttons = GameInput.Pad0.Buttons;
      // _wasDown is shared with AnswerPeldelix, so moving between the host's box and the game's
      // boxes does not invent edges.
      uint rising = buttons & ~_wasDown;
      _wasDown = buttons;
      _answeredAge += delta;
      // Buttons are still recorded before this return, so a press made while the guest is down or
      // host options are open is not seen later as new.
      if (rising == 0 || !IsGuestUp || Fable3HostOptions.IsOpen) return;
      var press = new Fable3BoxAnswers.Press(
         (rising & PadA)     != 0,
         (rising & PadB)     != 0,
         (rising & PadX)     != 0,
         (rising & PadY)     != 0,
         (rising & PadUp)    != 0,
         (rising & PadDown)  != 0,
         (rising & PadLeft)  != 0,
         (rising & PadRight) != 0);

      if (boxes.Menu is { } menu)
      {
         // Up or Down only moves the local highlight and redraws; nothing is posted until A is
         // pressed.
         if (press.Up || press.Down) { menu.Highlight = Fable3BoxAnswers.MenuStep(menu.Highlight, menu.Options.Count, press.Down); QueueRedraw(); return; }
         // A posts a pick only when there are options, and B cancels only a cancelable menu; any
         // other press is swallowed while the menu is up.
         if (press.A && menu.Options.Count > 0) { Post(Fable3BoxAnswers.MenuPick(menu.Highlight)); return; }
         if (press.B && menu.Cancelable) Post("menubox-cancel");
         return;
      }

      // Box answers go only to the front box the natives report; with none, the press does
      // nothing.
      var owned = _natives.FrontOwned;
      if (owned is null) return;

      // An adjuster steps its value here on any direction.
      if (owned.Kind == "adjuster" && boxes.Adjusting is { })
      {
         if (press.Left || press.Right || press.Up || press.Down)
         {
            // Right or Up steps one way and Left or Down the other; the press ends here even when
            // the value did not change.
            if (boxes.StepAdjuster(press.Right || press.Up)) QueueRedraw();
            return;
         }
      }

      // Example: answering box 0x40 at time zero, then pressing again at 0.3 s on the same box, is
      // ignored; at 0.6 s, or for a different address, it goes through.
      if (owned.Address == _answered && _answeredAge < AnswerLatch) return;
      // The adjuster's current value is passed along, or zero when nothing is being adjusted; a
      // null action means the press has no meaning for this box.
      var action = Fable3BoxAnswers.ForBox(owned.Kind, owned.Address, press, boxes.Adjusting?.Value ?? 0, owned.Download);
      if (action is not null) Post(action, owned.Address);
   }

   private void Post(string action, uint address = 0)
   {
      PostFrontEndAction(action);
      // Menu answers pass no address, so the latch then keys on zero.
      _answered = address; _answeredAge = 0;
      // a button still down after the answer is a held button, not a new press.
      Active.Input.HoldUntilReleased();
      GD.Print("[fable3-boxes] answered: " + action);
   }

   public override void _Draw()
   {
      if (_font is null) return;
      var boxes = _natives.Boxes;
      var size = GetViewportRect().Size;
      // Panel text and sizes scale with height only, so wider screens get more room, not larger
      // text.
      float scale = size.Y / ReferenceHeight;
      var strings = Fable3Strings.Current;

      // the mod menu shows only while the game has no box of its own
      if (ModMenuUp && boxes.Boxes.Count == 0 && boxes.Menu is null)
         DrawModMenu(size, scale, strings);
      if (Peldelix.Mods.ModWheel.OpenPlayer != 0) DrawModWheels(size, scale, strings);

      // A host box hides the guest's boxes entirely.
      if (PeldelixUp) { DrawPeldelix(size, scale, strings); return; }
      if (!boxes.Any) return;

      // the first intermission card and the first other box are drawn.
      Engine_UiGuiBoxes.Box? intermission = null, front = null;
      // Only the first box of each kind is kept, even when several are queued.
      foreach (var box in boxes.Boxes)
         if (box.Name == "IntermissionBox") intermission ??= box;
         else front ??= box;
      if (intermission is not null) DrawIntermission(intermission, size, scale);
      // A guest menu box takes the place of the front box, though an intermission card may still
      // show behind it.
      if (boxes.Menu is { } menu) { DrawMenu(menu, size, scale, strings); return; }
      if (front is not null) DrawFront(front, size, scale, strings);
   }

   private void DrawFront(Engine_UiGuiBoxes.Box box, Vector2 size, float scale, Engine_BabelDatabase strings)
   {
      var buttons = new List<(string, string)>();
      if (box.Kind == Engine_UiGuiBoxes.BoxKind.Question)
      {
         // A question's B caption comes from the box's HelpText.
         buttons.Add(("A", Label(box.Buttons?.AcceptText, "GUI_YES", strings)));
         buttons.Add(("B", Label(box.Buttons?.HelpText, "GUI_NO", strings)));
      }
      else
      {
         // A shows unless the box's buttons say ShowA false; boxes with no button data still show
         // A.
         if (box.Buttons is not { ShowA: false }) buttons.Add(("A", Label(null, "GUI_DIALOG_ACCEPT", strings)));
         if (box.Kind == Engine_UiGuiBoxes.BoxKind.Adjuster) buttons.Add(("B", Label(null, "GUI_DIALOG_BACK", strings)));
         if (box.AcceptCaption.Length > 0) buttons.Add(("X", Label(box.AcceptCaption, "GUI_DIALOG_ACCEPT", strings)));
      }

      // an adjuster shows its value under its text
      string body = box.Kind == Engine_UiGuiBoxes.BoxKind.Adjuster && _natives.Boxes.Adjusting is { } slider ? box.Text + "\n" + slider.Display : box.Text;
      DrawPanel(box.Title, body, buttons, size, scale);
   }

   private void DrawPanel(string title, string body, List<(string Prompt, string Caption)> buttons, Vector2 size, float scale)
   {
      // Width is 620 scaled, but never wider than the viewport less 32 scaled; text wraps 32
      // scaled narrower than that.
      float panelWidth = Mathf.Min(BoxWidth * scale, size.X - IntermissionStripHeight * scale);
      float innerWidth = panelWidth - IntermissionStripHeight * scale;
      float line = _font!.Font.LineHeight * scale;
      int titleLines = title.Length == 0 ? 0 : Engine_UiCanvasText.MeasureWrappedLines(_font, title, innerWidth, scale);
      int bodyLines = body.Length == 0 ? 0 : Engine_UiCanvasText.MeasureWrappedLines(_font, body, innerWidth, scale);
      // Example at scale 1 with a one-line title, two body lines and a 20 px line height:
      // (1+2+1)*20 + 48 gives 128 px.
      float height = (titleLines + bodyLines + 1) * line + WheelIcon * scale;   // +1 line for the buttons
      var rect = new Rect2(
         new Vector2((size.X - panelWidth) * 0.5f, size.Y - BoxBottom * scale - height),
         new Vector2(panelWidth, height));
      DrawRect(rect, Panel);

      var at = rect.Position + new Vector2(Padding * scale, Padding * scale);
      // DrawWrapped returns the height it used, which moves the body below the title.
      if (titleLines > 0) at.Y += Engine_UiCanvasText.DrawWrapped(this, _font, title, at, innerWidth, scale, TitleColour);
      if (bodyLines > 0) Engine_UiCanvasText.DrawWrapped(this, _font, body, at, innerWidth, scale, White);

      float x = rect.End.X - Padding * scale;
      float by = rect.End.Y - Padding * scale - line;
      // Buttons are placed right to left, so the first in the list sits at the right edge and each
      // next one 24 scaled further left.
      foreach (var (prompt, caption) in buttons)
      {
         x -= Fable3Prompts.Measure(_font, caption, scale);
         Fable3Prompts.Draw(this, _font, prompt, caption, new Vector2(x, by), scale, White);
         x -= ButtonGap * scale;
      }
   }

   // An intermission card is a half-dark strip over the game that fades out
   // as its time runs down, unless it is persistent.
   private void DrawIntermission(Engine_UiGuiBoxes.Box card, Vector2 size, float scale)
   {
      // Example: with 0.375 s left, fade is 0.5, giving a strip at 25 % black and text at half
      // opacity; from 0.75 s upward it is fully shown.
      float fade = card.Persistent ? 1 : Mathf.Clamp(card.Remaining / 0.75f, 0f, 1f);
      if (card.Text.Length == 0) return;

      float maximumWidth = Mathf.Min(IntermissionTextWidth * scale, size.X - IntermissionStripHeight * scale);
      int lineCount = Engine_UiCanvasText.MeasureWrappedLines(_font!, card.Text, maximumWidth, scale);
      float line = _font!.Font.LineHeight * scale;
      float oneLineWidth = lineCount > 1 ? maximumWidth : Engine_UiCanvasText.Measure(_font, card.Text) * scale;
      // The strip is at least 512 scaled wide, and otherwise wraps the text with 16 scaled to
      // spare on each side.
      float stripWidth = Mathf.Max(IntermissionStripWidth * scale, oneLineWidth + IntermissionStripHeight * scale);
      float stripHeight = Mathf.Max(IntermissionStripHeight * scale, lineCount * line + Padding * scale);
      // IntermissionStripY is negative, so the centre sits below mid-screen: 360 + 308 = 668 on a
      // 720-high view at scale 1.
      float centerY = size.Y * 0.5f - IntermissionStripY * scale;
      var strip = new Rect2(new Vector2((size.X - stripWidth) * 0.5f, centerY - stripHeight * 0.5f), new Vector2(stripWidth, stripHeight));
      DrawRect(strip, new Color(0, 0, 0, 0.5f * fade));

      // A single line is centred on its own width.
      var at = new Vector2((size.X - (lineCount > 1 ? maximumWidth : oneLineWidth)) * 0.5f, centerY - lineCount * line * 0.5f);
      Engine_UiCanvasText.DrawWrapped(this, _font, card.Text, at, maximumWidth, scale, new Color(1, 1, 1, fade));
   }

   // A menu box: its text, its options with the highlighted one marked, and
   // a Back prompt when it can be cancelled.
   private void DrawMenu(Engine_UiGuiBoxes.MenuBoxModel menu, Vector2 size, float scale, Engine_BabelDatabase strings)
   {
      float boxWidth = Mathf.Min(BoxWidth * scale, size.X - IntermissionStripHeight * scale);
      float innerWidth = boxWidth - IntermissionStripHeight * scale;
      float line = _font!.Font.LineHeight * scale;
      int titleLines = menu.Text.Length == 0 ? 0 : Engine_UiCanvasText.MeasureWrappedLines(_font, menu.Text, innerWidth, scale);
      // Each option row is one line plus 6 scaled, the same height the highlight bar uses.
      float entry = line + 6 * scale;
      float height = titleLines * line + menu.Options.Count * entry +
         (menu.Cancelable ? line : 0) + WheelIcon * scale;   // +1 line for Back
      // A menu box is centred on both axes, unlike DrawPanel, which anchors near the bottom.
      var panel = new Rect2(new Vector2((size.X - boxWidth) * 0.5f, (size.Y - height) * 0.5f), new Vector2(boxWidth, height));
      DrawRect(panel, Panel);

      var at = panel.Position + new Vector2(Padding * scale, Padding * scale);
      if (titleLines > 0)
         at.Y += Engine_UiCanvasText.DrawWrapped(this, _font, menu.Text, at, innerWidth, scale, TitleColour) + 8 * scale;

      for (int i = 0; i < menu.Options.Count; i++)
      {
         var option = menu.Options[i];
         if (i == menu.Highlight)
            DrawRect(new Rect2(at - new Vector2(6, 2) * scale, new Vector2(innerWidth + 12 * scale, entry)), new Color(1, 1, 1, 0.15f));
         // Disabled options are still drawn, in grey, and the highlight can still land on them.
         Engine_UiCanvasText.DrawLine(this, _font, option.Label, at, scale, option.Enabled ? White : Disabled);
         at.Y += entry;
      }

      if (menu.Cancelable)
      {
         string keep = Label(null, "GUI_DIALOG_BACK", strings);
         float x = panel.End.X - Padding * scale - Fable3Prompts.Measure(_font, keep, scale);
         Fable3Prompts.Draw(this, _font, "B", keep, new Vector2(x, panel.End.Y - Padding * scale - line), scale, White);
      }
   }

   /// <summary>The button caption: a literal the game gave it, a Babel tag,
   /// or the box's own generic word.</summary>
   private static string Label(string? stated, string fallback, Engine_BabelDatabase strings)
   {
      // A null or empty stated caption falls back to the tag.
      var tag = string.IsNullOrEmpty(stated) ? fallback : stated;
      var text = Peldelix.Ui.Engine_UiGuiText.Resolve(tag, strings);
      // When Resolve hands the tag back unchanged, the four known tags fall back to English words;
      // any other unresolved text, such as a literal caption, is shown as it stands.
      return text != tag ? text : tag switch
      {
         "GUI_DIALOG_BACK"   => "Back",
         "GUI_DIALOG_ACCEPT" => "Accept",
         "GUI_YES"           => "Yes",
         "GUI_NO"            => "No",
         _                   => text,
      };
   }

   // ---- the Mods menu, over the running game --------------------------

   public static bool ModMenuUp { get; private set; }
   /// <summary>
   /// The hidden view that holds the open mod menu's model; null while none is open.
   /// </summary>
   private Engine_FrontEndMenuView? _modMenu;
   /// <summary>
   /// Pad buttons as last seen by the mod menu, kept apart from _wasDown so the two input paths do
   /// not steal each other's edges.
   /// </summary>
   private uint _menuWasDown;

   /// <summary>Opens a requested mod menu and drives the open one. True
   /// while a mod menu is open, so the game's boxes are not answered
   /// from the same press.</summary>
   private bool DriveModMenu(double delta, bool input)
   {
      // A queued standalone request replaces any menu already open.
      if (Peldelix.Ui.Engine_UiModMenus.TakeStandalone() is { } opened) OpenModMenu(opened);
      if (_modMenu is null) { ModMenuUp = false; return false; }
      // The menu closes when its view was freed elsewhere or when the guest is no longer up.
      if (!GodotObject.IsInstanceValid(_modMenu) || !IsGuestUp) { CloseModMenu(); return false; }
      ModMenuUp = true;
      Peldelix.Ui.Engine_UiModMenus.Focus(_modMenu, _modMenuRoot, Peldelix.Ui.Engine_UiCommandList.HostList);
      var buttons = GameInput.Pad0.Buttons;
      uint rising = buttons & ~_menuWasDown;
      // Buttons are tracked even when input is withheld, so a press made under a guest box does
      // not fire once the menu gets input back.
      _menuWasDown = buttons;
      if (!input) return true;

      // Navigation reads the held buttons rather than rising edges, and passes delta to Navigate.
      int step = (buttons & PadDown) != 0 ? 1 : (buttons & PadUp) != 0 ? -1 : 0;
      if (_modMenu.Navigate(step, delta)) QueueRedraw();
      if ((rising & PadB) != 0)
      {
         // B first goes back inside the view, then through the mod menus' own back; only when
         // neither steps back does the menu close.
         if (!_modMenu.Back() && !Peldelix.Ui.Engine_UiModMenus.Back(_modMenu)) CloseModMenu();
         Active.Input.HoldUntilReleased();
         QueueRedraw();
      }
      else if ((rising & PadA) != 0)
      {
         // The highlighted item is read before Activate, so Activated receives the item that was
         // picked even if activation changes the highlight.
         var activated = _modMenu.Menu?.Highlighted;
         string value = _modMenu.Activate();
         // The activation may close and free the menu.
         Engine_UiModMenus.Activated(_modMenu, _modMenuRoot, activated, value, Peldelix.Ui.Engine_UiCommandList.HostList, true);
         // Activated may close the menu through CloseModMenu, leaving _modMenu null, so the view
         // is checked again before it is touched.
         if (_modMenu is not null && GodotObject.IsInstanceValid(_modMenu)) { _modMenu.TakeOpenedScreen(); _modMenu.Refresh(); }
         Active.Input.HoldUntilReleased();
         QueueRedraw();
      }
      return true;
   }

   /// <summary>Opens the menu a host screen names as a mod menu.</summary>
   private Peldelix.Ui.Engine_UiCommandResult OpenHostScreen(uint screenId, int player, Peldelix.Ui.Engine_UiCommandContext context)
   {
      var screen = Peldelix.Ui.Engine_UiTemplates.Screen(screenId);
      // A screen is refused when it is unknown or names a menu with no template.
      if (screen is null || Peldelix.Ui.Engine_UiTemplates.Menu(screen.Menu) is null)
         return Peldelix.Ui.Engine_UiCommandResult.Refused($"screen {screenId} names no menu Fable 3 can stand");
      OpenModMenu(new Peldelix.Ui.Engine_UiModMenus.Standalone(screen.Menu, player));
      // OpenModMenu leaves _modMenu null when it could not open the menu, which becomes the
      // refusal here.
      return _modMenu is null ? Peldelix.Ui.Engine_UiCommandResult.Refused($"screen {screenId}: its menu did not open") : Peldelix.Ui.Engine_UiCommandResult.Done;
   }

   private void OpenModMenu(Peldelix.Ui.Engine_UiModMenus.Standalone request)
   {
      var template = Peldelix.Ui.Engine_UiTemplates.Menu(request.Menu);
      if (template is null) { GD.PushWarning($"[fable3-boxes] open_menu: no menu template '{request.Menu}'"); return; }
      // The previous menu closes before the new root is stored, so StandaloneClosed reports the
      // old root.
      CloseModMenu();
      // The view stays hidden; this control draws the menu.
      var view = Engine_FrontEndMenuView.Dressed("HostModMenu", null, false, null, null);
      view.Visible = false;
      AddChild(view);
      view.Bind(template.Build(null));
      _modMenu = view;
      _modMenuRoot = request.Menu;
      // Seeds the edge tracking with the buttons already down, so the press that opened the menu
      // does not activate an item.
      _menuWasDown = GameInput.Pad0.Buttons;
      Peldelix.Ui.Engine_UiModMenus.StandaloneOpened(view, request.Menu, request.Player);
      QueueRedraw();
   }

   private void CloseModMenu()
   {
      if (_modMenu is null) return;
      // The reference is dropped even when the view is already invalid, so later frames see no
      // menu.
      if (GodotObject.IsInstanceValid(_modMenu)) _modMenu.QueueFree();
      _modMenu = null;
      ModMenuUp = false;
      Peldelix.Ui.Engine_UiModMenus.StandaloneClosed(_modMenuRoot);
      _modMenuRoot = string.Empty;
      QueueRedraw();
   }

   private void DrawModMenu(Vector2 size, float scale, Engine_BabelDatabase strings)
   {
      var menu = _modMenu?.Menu;
      if (menu is null || _font is null) return;
      // The open level: the menu's title over every item its open items
      // have opened below it, those nested items indented.
      var shown = menu.Visible;
      // The model's window gives the visible range of rows.
      var (first, last) = menu.Model.Window();
      // the model's window counts from one
      first = Mathf.Clamp(first - 1, 0, shown.Count);
      // Example: window 1..5 over 10 shown items gives first 0, last 4 and five rows; with no
      // shown items last ends at -1 and the loop draws nothing, though room for one row is still
      // kept.
      last = Mathf.Clamp(last - 1, first - 1, shown.Count - 1);
      int rows = last - first + 1;
      float boxWidth = Mathf.Min(BoxWidth * scale, size.X - IntermissionStripHeight * scale);
      float innerWidth = boxWidth - IntermissionStripHeight * scale;
      float line = _font.Font.LineHeight * scale;
      float entry = line + 6 * scale;
      // The title is the open menu's, or its name when it has none.
      string openedName = _modMenu!.OpenedMenuName ?? _modMenuRoot;
      var template = Peldelix.Ui.Engine_UiTemplates.Menu(openedName);
      // A template title with at least one character wins; otherwise the raw menu name is shown.
      string title = template is { Title.Length: > 0 } ? template.Title : openedName;
      float height = line + Mathf.Max(rows, 1) * entry + line + WheelIcon * scale;   // title, items, hint
      var panel = new Rect2(new Vector2((size.X - boxWidth) * 0.5f, (size.Y - height) * 0.5f), new Vector2(boxWidth, height));
      DrawRect(panel, Panel);
      var at = panel.Position + new Vector2(Padding * scale, Padding * scale);
      Engine_UiCanvasText.DrawLine(this, _font, Text(title, strings), at, scale, TitleColour);
      at.Y += line + 8 * scale;

      var opened = menu.Highlighted;
      for (int i = first; i <= last; i++)
      {
         var item = shown[i];
         if (item == opened) DrawRect(new Rect2(at - new Vector2(6, 2) * scale, new Vector2(innerWidth + 12 * scale, entry)), new Color(1, 1, 1, 0.15f));
         // Depth 1 is flush left; each deeper level adds 18 scaled of indent.
         float indent = Math.Max(0, item.Depth - 1) * 18 * scale;
         // A mod's own string is its own line - no language ever carried it.
         string text = item.StatedLabel ?? Text(item.TextTag, strings);
         // Items with children get a marker: minus when open, plus when closed.
         if (item.Children.Count > 0) text += item.IsOpen ? "  -" : "  +";   // an open panel says so
         Engine_UiCanvasText.DrawLine(this, _font, text, at + new Vector2(indent, 0), scale, item.IsGhosted ? Disabled : White);
         at.Y += entry;
      }
      // "[B] Back" - GUI_DIALOG_BACK.
      string keep = Label(null, "GUI_DIALOG_BACK", strings);
      float x = panel.End.X - Padding * scale - Fable3Prompts.Measure(_font, keep, scale);
      Fable3Prompts.Draw(this, _font, "B", keep, new Vector2(x, panel.End.Y - Padding * scale - line), scale, White);
   }

   /// <summary>A Babel tag in the game's language, or the open mod menu's
   /// own text for it when the game has none.</summary>
   private string Text(string tag, Engine_BabelDatabase strings)
   {
      var text = Peldelix.Ui.Engine_UiGuiText.Resolve(tag, strings);
      // Only a tag the game's strings leave unresolved is passed to the open menu's own Resolve.
      return text != tag || _modMenu is null ? text : _modMenu.Resolve(tag);
   }

   // ---- the mod wheel, over the world ----------------------------------

   private static readonly Color Panel = new(0f, 0f, 0f, 0.7f);

   /// <summary>Titles and the picked entry's label are tinted this yellow.</summary>
   private static readonly Color TitleColour = new(1.000f, 0.86f, 0.55f, 1);
   private static readonly Color Disabled = new(0.600f, 0.600f, 0.600f, 1);

   /// <summary>The sector each player's stick points at, -1 for none.</summary>
   private static readonly int[] _wheelSector = [-1, -1];
   /// <summary>
   /// Each player's wheel buttons from the previous call, for rising-edge detection.
   /// </summary>
   private static readonly uint[] _wheelWas = new uint[2];

   /// <summary>Feed a player's open wheel from the stick and buttons. True
   /// while the wheel is open and so takes the player's pad.</summary>
   internal static bool FollowModWheel(int player, ref GameInput.PadState guest, bool inWorld)
   {
      // Only players 1 and 2 have wheel state; any other player is never taken.
      if (player is not (1 or 2)) return false;
      int index = player - 1;
      // Holding Back is what asks ModWheel to open or keep the wheel.
      bool wanted = (guest.Buttons & PadBack) != 0;
      bool feed = ModWheel.Follow(player, wanted, inWorld, out _);
      if (!ModWheel.IsOpen(player))
      {
         // While closed, the sector resets and the buttons are recorded, so the press that opens
         // the wheel is not read as a choice.
         _wheelSector[index] = -1;
         _wheelWas[index] = guest.Buttons;
         // The wheel took the button; the guest does not see it.
         if (feed)
         {
            // Back is cleared from every button set the guest reads.
            const uint mask = ~PadBack;
            guest.Buttons &= mask;
            guest.PhysicalButtons &= mask;
            guest.OtherButtons &= mask;
         }
         return false;
      }
      // The squares are summed in 64-bit arithmetic and compared with 16384 squared, so the stick
      // must be pushed about half way before a sector is picked.
      if ((long)guest.LeftX * guest.LeftX + (long)guest.LeftY * guest.LeftY >= (long)WheelPointAt * WheelPointAt)
      {
         // controller: +Y is up
         float degrees = Mathf.RadToDeg(Mathf.Atan2(guest.LeftY, guest.LeftX));
         // Examples: 0 degrees gives sector 1, 90 gives 3, 180 and -180 both give 5, and -90 gives
         // round(-1) = -1, which the double modulo turns into 7.
         _wheelSector[index] = (Mathf.RoundToInt((degrees + 45) / 45) % 8 + 8) % 8;   // 1 RIGHT, 3 TOP, 5 LEFT, 7 BOTTOM
      }
      uint rising = guest.Buttons & ~_wheelWas[index];
      _wheelWas[index] = guest.Buttons;
      // Only one action is taken per call, in the order A, B, right shoulder, left shoulder; A
      // with no sector picked falls through to the others.
      if ((rising & PadA) != 0 && _wheelSector[index] >= 0) ModWheel.Choose(player, _wheelSector[index]);
      else if ((rising & PadB) != 0) ModWheel.Close(player);
      else if ((rising & PadRightShoulder) != 0) ModWheel.StepPage(player, 1);
      else if ((rising & PadLeftShoulder) != 0) ModWheel.StepPage(player, -1);
      if (!ModWheel.IsOpen(player)) Active.Input.HoldUntilReleased();   // an answer is not one the paused world takes
      return true;
   }

   private void WatchModWheel()
   {
      // The key is empty while no wheel is open, so closing the last wheel still redraws once.
      string drawn = ModWheel.OpenPlayer == 0 ? string.Empty
         : $"{ModWheel.IsOpen(1)}:{ModWheel.PageOf(1)}:{_wheelSector[0]}|{ModWheel.IsOpen(2)}:{ModWheel.PageOf(2)}:{_wheelSector[1]}";
      if (drawn != _wheelDrawn) { _wheelDrawn = drawn; QueueRedraw(); }
   }

   private void DrawModWheels(Vector2 size, float scale, Engine_BabelDatabase strings)
   {
      bool one = ModWheel.IsOpen(1), two = ModWheel.IsOpen(2);
      // A single open wheel is centred; two share the screen at 30 % and 70 % of its width.
      if (one) DrawModWheel(1, new Vector2(size.X * (two ? 0.30f : 0.50f), size.Y * 0.5f), scale, strings);
      if (two) DrawModWheel(2, new Vector2(size.X * (one ? 0.70f : 0.50f), size.Y * 0.5f), scale, strings);
   }

   private string _wheelDrawn = string.Empty;
   private readonly Dictionary<string, Texture2D> _wheelIcons = new(StringComparer.Ordinal);

   /// <summary>
   /// Each icon path is loaded once and kept for later frames.
   /// </summary>
   private Texture2D? WheelTexture(string path) => _wheelIcons.TryGetValue(path, out var texture)
      ? texture : _wheelIcons[path] = Fable3HudDocument.Fable3IconTexture(path);

   private void DrawModWheel(int player, Vector2 centre, float scale, Engine_BabelDatabase strings)
   {
      if (_font is null) return;
      var entries = ModWheel.Entries();
      int page = ModWheel.PageOf(player);
      int pages = ModWheel.PageCount(entries.Count, ModWheel.TopTaken);
      // The held sector is the last one the stick pointed at, so the highlight stays after the
      // stick returns to centre.
      int held = _wheelSector[player - 1];
      // eight entries on a circle round the centre, Back at the bottom.
      float chord = WheelRadius * scale;
      float line = _font.Font.LineHeight * scale;
      DrawCircle(centre, chord + 43.2f * scale, Panel);
      for (int sector = 0; sector < 8; sector++)
      {
         // Sector 0 sits at -45 degrees and each next sector turns 45 degrees anticlockwise; the
         // sine is negated because screen Y grows downward.
         float radians = Mathf.DegToRad(-45 + sector * 45f);   // sector 1 RIGHT, 3 TOP, 5 LEFT, 7 BOTTOM
         var at = centre + new Vector2(Mathf.Cos(radians), -Mathf.Sin(radians)) * chord;
         string text; string iconPath = string.Empty; 
         // Sector 7, the bottom, always shows Back, and sector 3, the top, shows the fixed entry
         // whenever there is one.
         if (sector == 7) text = Label(null, "GUI_DIALOG_BACK", strings);
         else if (ModWheel.Top is { } fixedEntry && sector == 3)
         { text = Peldelix.Mods.ModText.Game(fixedEntry.Label); iconPath = fixedEntry.Icon; }
         else
         {
            int index = ModWheel.EntryAt(page, sector, entries.Count, ModWheel.TopTaken);
            // A sector with no entry on this page is left blank.
            if (index < 0) continue;
            text = Peldelix.Mods.ModText.Game(entries[index].Wheel);
            iconPath = entries[index].WheelIcon;
         }
         bool selected = sector == held;
         if (selected) DrawCircle(at, 38.4f * scale, new Color(1, 1, 1, 0.18f));
         // A missing texture draws the label alone.
         var icon = iconPath.Length > 0 ? WheelTexture(iconPath) : null;
         if (icon is not null)
         {
            float side = WheelIcon * scale;
            // The icon's top-left corner is half a side left and three quarters of a side up from
            // the sector point, so its centre sits a quarter side above that point.
            DrawTextureRect(icon, new Rect2(at - new Vector2(side / 2, side * 0.75f), new Vector2(side, side)), false);
         }
         float width = Engine_UiCanvasText.Measure(_font, text) * scale;
         // With an icon the label goes below it; without one the label is centred on the sector
         // point.
         var textAt = at + new Vector2(-width * 0.5f, icon is not null ? 14.4f * scale : -line * 0.5f);
         Engine_UiCanvasText.DrawLine(this, _font, text, textAt, scale, selected ? TitleColour : White);
      }
      // The page counter shows only when there is more than one page, for example "2 / 3" on the
      // middle page of three.
      if (pages > 1)
      {
         string read = $"{page + 1} / {pages}";
         float width = Engine_UiCanvasText.Measure(_font, read) * scale;
         Engine_UiCanvasText.DrawLine(this, _font, read, centre - new Vector2(width * 0.5f, line * 0.5f), scale, TitleColour);
      }
   }
}
