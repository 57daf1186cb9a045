using System;
using System.Collections.Generic;
using System.Globalization;
using Godot;
using Peldelix.Core;

namespace Peldelix.Ui;

/// <summary>
/// The overlay boxes of the genuine game's GuiBoxScreen, in the same model
/// as Engine_UiFaderBattle: the game-state layer
/// (Engine_UiGuiBoxScreen::LanguageWorkMessageBox,
/// ::LanguageWorkInfoBoxEx, ::LanguageWorkInfoBoxParamsEx,
/// ::CloseLanguage) mutates this, the GuiBoxScreen script reads it
/// (Model.Boxes/Counters, bump Generation when Any) and lays out the
/// genuine .dev widget set -- message.dev, infomessage.dev,
/// infomessage_j.dev, paramsinfomessage_j.dev, number_s/number_m.dev.
/// They occupy the UI manager's slot 1 (Engine_UiManager::program[1]),
/// the layer over the map and under the menus.
/// </summary>
public sealed class Engine_UiGuiBoxes
{
    public const uint EmptyNameHash = 2166136261u;   // name_hash of ""

    private readonly List<Box> _boxes = new();
    private readonly List<Counter> _counters = new();

    public IReadOnlyList<Box> Boxes => _boxes;
    public IReadOnlyList<Counter> Counters => _counters;

    /// <summary>A box on screen; a negative remaining time keeps it up
    /// until it is removed.  Style holds the genuine style flags
    /// (Engine_Basic::GUI_STYLE_*).</summary>
    public sealed record Box(string Name, uint Id, string Text, float Remaining,
        bool Removable)
    {
        /// <summary>
        /// Remaining is redeclared as settable so that Tick can count it down. Persistent reads the
        /// current value.
        /// </summary>
        public float Remaining { get; set; } = Remaining;
        public bool Persistent => Remaining < 0f;   // PERSISTENT_TIME
        public string Title { get; set; } = string.Empty;
        public int Style { get; set; }
        public BoxButtons? Buttons { get; set; }
        public BoxKind Kind { get; set; }
        public int RiskLevel { get; set; } = 1;     // SocialRisk.Small
        public string AcceptCaption { get; set; } = string.Empty;
        /// <summary>An open Marketplace sale offer (shop_untsoru.dct), a
        /// genuine quest-style message box closed with the Marketplace
        /// answer 0=Not Interested, 1=Remact Interested, 2=Sell -- never
        /// Accept on message.dev (SocialDialogues::RemactInterests).
        /// Empty for every other kind of box.</summary>
        public string MarketplaceOffer { get; set; } = string.Empty;
    }

    public sealed record BoxButtons(
        bool ShowA, bool HoldA, bool HoldAReduceDialogue,
        bool ShowY, bool HoldY, string AcceptText, string HelpText);

    public HeadlineText? Headline { get; private set; }   // LanguageCrowGui::Print

    /// <summary>The bottom info box's "hide my message box" state
    /// (GuiBoxParams.IsMessageBoxHidden) -- a genuine border UI input
    /// toggles it for the top info box (uniapp_itembag_cmn_border.node,
    /// NODE_UI_INPUT_REQ 8099/8100).</summary>
    public bool TopBoxHidden { get; private set; }

    /// <summary>Show a headline pop-up; an empty text removes it.</summary>
    public void ShowHeadline(string text, float seconds, bool mode)
    {
        // An empty text removes the headline. Generation advances even when none was up.
        Headline = text.Length == 0 ? null
            : new HeadlineText(text, seconds, mode);
        Generation++;
    }

    /// <summary>Remove it.</summary>
    public void ClearHeadline()
    {
        if (Headline == null) return;
        Headline = null;
        Generation++;
    }

    /// <param name="Mode">false: positioned below the subject
    /// (SHCROWMSG_MODE_MENTO), true: centred on it (SHCROWMSG_MODE_HIGH).</param>
    public sealed record HeadlineText(string Text, float Seconds, bool Mode)
    {
        public float Seconds { get; set; } = Seconds;
    }

    public void SetTopBoxHidden(bool hidden)
    {
        // An unchanged value returns early so the screen is not asked to redraw.
        if (TopBoxHidden == hidden) return;
        TopBoxHidden = hidden;
        Generation++;
    }

    /// <summary>The bottom:gold_mark caption showing the border job's
    /// multiplier; empty until a multiplier is set.</summary>
    public string JobMultiplierText { get; private set; } = string.Empty;

    /// <summary>The border job multiplier currently drawn (0 when
    /// hidden).</summary>
    public int JobMultiplier { get; private set; }

    /// <summary>0: updated without animating, 1: shown out of hidden,
    /// 2: increased, 3: decreased, 4: hidden as enough gold arrived,
    /// 5: hidden as gold left (Engine_UiGuiBoxes::LanguageJobMultiplier's
    /// MUL_MAIN_MOVE kinds).</summary>
    public int JobMultiplierSlide { get; private set; }

    /// <summary>Advances every time the multiplier is set or hidden, so
    /// the screen can animate each change once.</summary>
    public ulong JobMultiplierMoves { get; private set; }

    /// <summary>SetJobMultiplier: sets the caption to a new value.</summary>
    public void SetJobMultiplier(int value)
    {
        // Setting the same value again changes nothing, so JobMultiplierMoves does not advance and
        // the screen does not replay the animation.
        if (value == JobMultiplier) return;
        // The comparison is unsigned, so a negative value counts as larger than any positive one:
        // 3 to 5 gives 2, 5 to 3 gives 3, and 3 to -1 gives 2.
        JobMultiplierSlide = JobMultiplier == 0 ? 1
            : (uint)value > (uint)JobMultiplier ? 2 : 3;
        JobMultiplier = value;
        JobMultiplierText = "<gold_img>" + value.ToString(
            CultureInfo.InvariantCulture);
        JobMultiplierMoves++;
        Generation++;
    }

    /// <summary>The game's ResetMoveParam after its own hide: the caption
    /// is gone and the next set animates it in from hidden.</summary>
    public void ResetJobMultiplier()
    {
        // JobMultiplierMoves is left alone here, so the reset itself never animates. Only
        // Generation advances, and it does so even when nothing was shown.
        JobMultiplier = 0;
        JobMultiplierSlide = 0;
        JobMultiplierText = string.Empty;
        Generation++;
    }

    /// <summary>TurnJobMultiplierOff: hides the multiplier, animated as
    /// enough gold arrived (true) or as gold left (false).</summary>
    public void TurnJobMultiplierOff(bool goldArrived)
    {
        if (JobMultiplier == 0) return;
        // JobMultiplierText keeps its old value here; only ResetJobMultiplier empties it.
        JobMultiplier = 0;
        JobMultiplierSlide = goldArrived ? 4 : 5;
        JobMultiplierMoves++;
        Generation++;
    }

    /// <summary>The stated question menu.dev (shop_menu.node's REQ 5000)
    /// encloses behind the Yes/No boxes; null while none is up.</summary>
    public MenuBoxModel? Menu { get; private set; }

    public bool Any => _boxes.Count != 0 || _counters.Count != 0
        || Menu != null || _guestMessages.Count != 0
        || Headline != null || JobMultiplier != 0;

    /// <summary>Advances every time anything changes, so the screen's
    /// poll (60 Hz) doesn't have to diff the models.</summary>
    public ulong Generation { get; private set; }

    /// <summary>A question set up with QuestBox: Yes/No buttons beside
    /// the text, answered on A/Y and removed by the answering script.</summary>
    public Box Question(string name, string text)
    {
        Box box = Add(name, text, -1f, removable: true);
        box.Kind = BoxKind.Question;
        return box;
    }

    /// <param name="type">Engine_Basic::ADJUSTER_TYPE_NONE..MAX.</param>
    public Box Adjuster(
        string text, int min, int max, int increment, int start,
        int type, bool showSign)
    {
        Box box = Add(MessageBoxName, text, -1f, removable: true);
        box.Kind = BoxKind.Adjuster;
        // Adjusting holds only the newest dial. An earlier adjuster box stays in the list, but its
        // state is replaced. Math.Clamp throws if min is greater than max.
        Adjusting = new AdjusterState(min, max, increment, type, showSign)
        {
            Value = Math.Clamp(start, min, max),
        };
        return box;
    }

    public Box QuestBox(string name, string text, int type, int riskLevel)
    {
        Box box = Add(name, text, -1f, removable: true);
        box.Kind = BoxKind.Quest;
        box.Style = type;
        box.RiskLevel = riskLevel;
        return box;
    }

    /// <summary>The up/down dial re-read once a frame (adjust ops step
    /// the genuine value by its increment); the bar and the value text
    /// hang off this and the bumped generation.</summary>
    public bool StepAdjuster(bool up)
    {
        AdjusterState? state = Adjusting;
        if (state == null
            || (up && !state.CanIncrease)
            || (!up && !state.CanDecrease))
            return false;
        // An Increment of 0 passes both checks, so the call returns true and advances Generation
        // while Value stays put.
        state.Value += up ? state.Increment : -state.Increment;
        Generation++;
        return true;
    }

    /// <summary>The game's SetMenuBoxMode: the question from SHREQ_JAWS_MODE
    /// (blink_me_js.node), stated already -- shop_menu.node's REQ 5000
    /// right after the SHOP_MENU shop (menu.dev over the bid screen).</summary>
    public void ShowMenuBox(string text, IReadOnlyList<MenuOption> options,
        bool cancelable)
    {
        Menu = new MenuBoxModel(text, options, cancelable);
        Generation++;
    }

    /// <summary>The game's NODE_UI_INPUT_REQ_MENU branch: the genuine
    /// button index (0 = Cancel, the option's index otherwise); null when
    /// no menu is up or a cancel is not allowed.</summary>
    public int? AnswerMenuBox(int answer)
    {
        if (Menu == null) return null;
        if (answer <= 0 && !Menu.Cancelable) return null;   // A vetoed
        // A zero or negative answer means Cancel; when Cancel is not allowed, null comes back and
        // the menu stays open.
        int picked = answer <= 0 ? 0 : Math.Min(answer, Menu.Options.Count);
        // Options count from 1 here, and an answer past the end picks the last one: with 3
        // options, 7 gives 3.
        CloseMenuBox();
        return picked;
    }

    /// <summary>The game's CloseMenuBox: the BACK button closes it too.</summary>
    public bool CloseMenuBox()
    {
        if (Menu == null) return false;
        Menu = null;
        Generation++;
        return true;
    }

    /// <summary>The dial's range and its current reading (Value).</summary>
    public sealed record AdjusterState(
        int Min, int Max, int Increment, int Type, bool ShowSign)
    {
        public int Value { get; set; }
        /// <summary>
        /// A step may never pass Max or Min. With Min 0, Max 10, Increment 3 and start 0 the dial
        /// reads 0, 3, 6, 9 and then stops, because 10 - 9 is less than 3.
        /// </summary>
        public bool CanIncrease => Max - Value >= Increment;
        public bool CanDecrease => Value - Min >= Increment;

        /// <summary>The number_msg text: the offset reads with a sign, the
        /// rate reads with a percent.</summary>
        public string Display
        {
            get
            {
                string text = Value.ToString(CultureInfo.InvariantCulture);
                if (ShowSign && Value > 0) text = "+" + text;
                // The percent sign needs bit 1 set and bit 0 clear. Type 2 with Value 5 and
                // ShowSign gives "+5%"; Type 3 gives "+5". Zero never gets a "+", and negatives
                // already carry "-".
                return (Type & 1) == 0 && (Type & 2) != 0
                    ? text + "%" : text;
            }
        }
    }

    public enum BoxKind { Message, Question, Adjuster, Quest }

    /// <summary>The question menu.dev's state (genuine
    /// GuiBoxScreen.MenuBox): MenuText carries the .group_menu's TEXT
    /// attribute (${message}), CreateMenuButtons one entry per
    /// ${-o$n_texta} attribute in document order.</summary>
    public sealed record MenuBoxModel(
        string Text, IReadOnlyList<MenuOption> Options, bool Cancelable)
    {
        /// <summary>The index the Up/Down keys currently land on.</summary>
        public int Highlight { get; set; }
    }

    public sealed record MenuOption(string Label, bool Enabled);

    /// <summary>A numeric counter (number_m) or a timer reading its own
    /// remaining seconds.</summary>
    public sealed record Counter(string Name, uint Id, string Tag)
    {
        public int First { get; set; }
        public int Second { get; set; }
        public string Text { get; set; } = string.Empty;
        public float? Remaining { get; set; }
        public bool CountsUp { get; set; }
        public bool Paused { get; set; }
        public bool Flashing { get; set; }
        public bool Active { get; set; } = true;
    }

    /// <summary>SetMessageBox: a persistent, removable box under the
    /// default name.</summary>
    public void MessageBox(string text)
    {
        Add(MessageBoxName, text, -1f, removable: true);
    }

    /// <summary>SetMessageBox with a given name (the game's menu code
    /// opens several boxes, then ClearMessageBox on them by name); it
    /// stays until removed.</summary>
    public Box MessageBoxNamed(string name, string text)
    {
        return Add(name, text, -1f, removable: true);
    }

    public void InfoBox(string text)
    {
        // Only expiry in Tick, Clear or Remove(Box) can close this box, since it is not removable.
        Add(string.Empty, text, InfoBoxSeconds, removable: false);
    }

    /// <summary>LanguageWorkInfoBoxEx(m_name, seconds, text): a named,
    /// timed information box (ClearInfoBox can take it early).</summary>
    public void InfoBoxEx(string name, float seconds, string text)
    {
        Add(name, text, seconds, removable: true);
    }

    /// <summary>LanguageWorkInfoBoxParamsEx: an information box carrying
    /// a colour/style flag set and a button header (flags0/hold0/text0
    /// and flags2/help0) -- SocialScripts::NodeScript's
    /// SHREQ_INFOMESSAGE_BOX_PARAMS (blink_me_js.node).  Returns the new
    /// box so the state layer can attach the words (KnowJawsRiskCaption,
    /// KnowJawsCropCaption).</summary>
    public Box InfoBoxParams(
        string name, string title, float seconds, string text,
        int style, BoxButtons buttons)
    {
        Box box = Add(name, text, seconds, removable: true);
        box.Title = title;
        box.Style = style;
        box.Buttons = buttons;
        return box;
    }

    /// <summary>RemoveMessageBoxName(m_name): close the removable boxes
    /// carrying a given name.  Returns how many were closed.</summary>
    public int Remove(string name)
    {
        uint id = Engine_GameHash.Fnv1(name);
        // Both removable boxes with this name and boxes whose id hash matches it are closed.
        // Unnamed info boxes are never removable, so they never close by name.
        int removed = _boxes.RemoveAll(
            b => b.Removable && (b.Id == id
                || string.Equals(b.Name, name, StringComparison.Ordinal)));
        if (removed != 0) Generation++;
        return removed;
    }

    /// <summary>ClearMessageBox(AvoidBox* box): the game's close handlers
    /// store the box they opened and close that one, not by name (a same-
    /// -named successor may already be on screen).</summary>
    public bool Remove(Box box)
    {
        if (!_boxes.Remove(box)) return false;
        if (box.Kind == BoxKind.Adjuster) Adjusting = null;
        Generation++;
        return true;
    }

    /// <summary>ShowCounter: a numeric counter (number_m) holding
    /// First/Second, made once per name and updated after.</summary>
    public Counter SetCounter(string name, string tag, int first, int second)
    {
        uint id = Engine_GameHash.Fnv1(name);
        // Counters are found by the hash of their name alone. An existing counter keeps its Tag
        // and any Remaining; only First and Second change.
        Counter counter = _counters.Find(c => c.Id == id)!;
        if (counter == null)
        {
            counter = new Counter(name, id, tag);
            _counters.Add(counter);
        }
        counter.First = first;
        counter.Second = second;
        Generation++;
        return counter;
    }

    public bool RemoveCounter(string name)
    {
        uint id = Engine_GameHash.Fnv1(name);
        int removed = _counters.RemoveAll(c => c.Id == id);
        if (removed != 0) Generation++;
        return removed != 0;
    }

    /// <summary>AddSCM: a numeric counter whose number_s reads its own
    /// remaining seconds (no text given); flashes red from 20 s and
    /// stops at zero, unless <paramref name="countsUp"/> (the stopwatch
    /// flag, counting up forever).</summary>
    public Counter SetTimer(
        string name, string tag, float seconds, bool countsUp)
    {
        Counter counter = SetCounter(name, tag, 0, 0);
        // A counter becomes a timer once Remaining is non-null. Tick and HoldTimer skip plain
        // counters.
        counter.Remaining = seconds;
        counter.CountsUp = countsUp;
        counter.Paused = false;
        return counter;
    }

    /// <summary>SwitchSCM(valid): a genuine GUI set-bit command pauses or
    /// resumes a timer by name (jail_cnt.node).</summary>
    public bool HoldTimer(string name, bool paused)
    {
        uint id = Engine_GameHash.Fnv1(name);
        bool changed = false;
        foreach (Counter counter in _counters)
        {
            // Plain counters have no Remaining and are never paused.
            if (counter.Remaining == null) continue;
            if (counter.Id != id && !string.Equals(
                    counter.Name, name, StringComparison.Ordinal))
                continue;
            if (counter.Paused == paused) continue;
            counter.Paused = paused;
            changed = true;
        }
        if (changed) Generation++;
        return changed;
    }

    /// <summary>Advance the durations by the frame's length and close
    /// the expired boxes (and stop the expired timers, each once).</summary>
    public void Tick(double delta)
    {
        bool changed = false;
        foreach (Counter counter in _counters)
        {
            if (counter.Remaining is not float remaining
                || counter.Paused || !counter.Active)
                continue;
            float next = counter.CountsUp
                ? remaining + (float)delta : remaining - (float)delta;
            // A zero or tiny delta does not count as a change, so an idle frame does not advance
            // Generation.
            if (!Mathf.IsEqualApprox(next, remaining))
            {
                counter.Remaining = next;
                changed = true;
            }
            // Timers that count up never flash and never expire.
            if (counter.CountsUp) continue;
            // The flag is raised once, on the first tick under 20 s. A timer started below 20 s
            // flashes on its first tick.
            if (!counter.Flashing && next < FlashSeconds)
            {
                counter.Flashing = true;
                changed = true;
            }
            // Clamping to 0 and clearing Active makes Tick skip this timer from then on, so it
            // stops only once.
            if (next < 0f)
            {
                // timer.node's SHREQ_TIMER_VALID_LOOP: the prefab's `valid`
                // bit releases and the frame releases with it.
                counter.Active = false;
                counter.Flashing = false;
                counter.Remaining = 0f;
                changed = true;
            }
        }
        // Counter changes still advance Generation when no box is up.
        if (_boxes.Count == 0)
        {
            if (changed) Generation++;
            return;
        }
        // The walk runs backwards so that RemoveAt does not shift entries still to be visited.
        for (int i = _boxes.Count - 1; i >= 0; i--)
        {
            Box box = _boxes[i];
            // Persistent boxes have negative time and are never counted down. A box added with 0
            // seconds is not persistent and closes on the next tick.
            if (box.Persistent) continue;
            box.Remaining -= (float)delta;
            // A box whose time runs out is removed in the same tick, so Remaining never stays
            // negative on a timed box.
            if (box.Remaining <= 0f)
            {
                _boxes.RemoveAt(i);
                changed = true;
            }
        }
        if (changed) Generation++;
    }

    /// <summary>The text of the first non-persistent (closing) box at
    /// the front whose name is in the set (the game's named info/message
    /// boxes); null if none.</summary>
    public string? FrontOf(IReadOnlySet<string> names)
    {
        // Boxes sit in the order they were added, so this returns the oldest match. A box with
        // empty text is passed over.
        foreach (Box box in _boxes)
            if (!box.Persistent && names.Contains(box.Name)
                && box.Text.Length != 0)
                return box.Text;
        return null;
    }

    /// <summary>Closes every box and every counter.</summary>
    public void Clear()
    {
        // Any also counts the menu, guest boxes, headline and multiplier, which this leaves in
        // place, so Generation still advances when only those are up.
        if (!Any) return;
        _boxes.Clear();
        _counters.Clear();
        Generation++;
    }

    /// <summary>The lifetime of the unnamed information boxes.</summary>
    public const float InfoBoxSeconds = 6f;
    public const float FlashSeconds = 20f;

    /// <summary>The genuine's own name for a box the map's node script
    /// left unnamed (NAME_PARAM_DEFAULT_NAME).</summary>
    public const string ParamsDefaultName = "unnamed";

    /// <summary>The name of the default message box and of the adjuster
    /// box.</summary>
    public const string MessageBoxName = "Unnamed";

    public const int MaxCounters = 4;   // NUMBERS_ELEMENT_MAX

    /// <summary>The game's `open false` verb
    /// (bots_message_stated.node's SHCROWMSG_OPEN_TIME) reads
    /// UiManager::UnitedGuiBox()->ClosedEffectTime: 0.75 seconds.</summary>
    public const float CloseFadeSeconds = 0.75f;

    /// <summary>The dial the ADJUST_UP/ADJUST_DOWN node commands step
    /// (playing/numbers.node's number_msg).  Null while no such box is
    /// open.</summary>
    public AdjusterState? Adjusting { get; private set; }

    // ---- The genuine's GuiBoxScreen.BoxState.GuestMessageBox -----------
    // remact_msg_l.node's guest line (LanguageWorkMessageBoxToLocal): boxes
    // created from mirror code, spoken for through the mirror bridge
    // (Engine_UiMirrorBridge.RespondToMessageBox on the guest reply).
    private readonly List<(uint Box, string Identity)> _guestMessages = new();

    /// <summary>The node bodies of the open guest message boxes, by box.</summary>
    public static readonly Dictionary<uint, string> StatedMessageBodies = new();

    /// <summary>The newest box made from guest mirror code, or 0.</summary>
    public uint GuestMessageBox
        => _guestMessages.Count == 0 ? 0u : _guestMessages[^1].Box;

    // The local player a box targets: THE_UID_PERSONAL when one is alive
    // (corning.node's SHREQ_MESSAGE_REGIST sets it, clearing it frees the
    // slot again).  0 = any player.
    private readonly Dictionary<uint, int> _seats = [];
    private const int MaxSeats = 64;

    public void SeatBox(uint box, int player)
    {
        // ids live as long as their mirror text does (and a politics.lua box
        // is closed straight away)
        if (_seats.Count > MaxSeats) _seats.Clear();
        _seats[box] = player;
    }

    public int SeatOf(uint box)
        => box != 0 && _seats.TryGetValue(box, out int seat) ? seat : 0;

    /// <summary>LanguageWorkMessageBoxToLocal completed: `body` is the
    /// state's NODE_BODY flattened (empty for the empty-name boxes), the
    /// feed's MAP_NODE_BODY keys -- stated_boxes.lua's PKSP_INFOMESSAGE.</summary>
    public void GuestMessageOpened(
        uint box, string identity, string body = "")
    {
        // Reopening the same box moves it to the end of the list, so it becomes GuestMessageBox.
        _guestMessages.RemoveAll(m => m.Box == box);
        _guestMessages.Add((box, identity));
        // An empty body leaves any earlier body for this box in place.
        if (body.Length != 0) StatedMessageBodies[box] = body;
        Generation++;
    }

    /// <summary>The identity is what a remact_msg_l.node reply reports to
    /// Remact (blink_me_js.node's SHARING_NAME).</summary>
    public void GuestMessageClosed(uint box, string identity)
    {
        // StatedMessageBodies is static, so it is shared by every instance of this class.
        StatedMessageBodies.Remove(box);
        _guestMessages.RemoveAll(m => m.Box == box);
        _seats.Remove(box);
        // LanguageWorkMessageBoxClose: the box was removed too
        _boxes.RemoveAll(b => b.Kind == BoxKind.Message
            && b.Persistent && b.Name == identity);
        Generation++;
    }

    /// <summary>The box is gone (the map changed): nothing to report to.</summary>
    public void GuestMessageLost(uint box)
    {
        // Only the guest entry goes here; the stored body and the seat are kept.
        if (_guestMessages.RemoveAll(m => m.Box == box) != 0) Generation++;
    }

    public string Describe()
    {
        List<string> all = new();
        foreach (var (box, name) in _guestMessages)
            all.Add($"guest message box '{name}'@{box:X8}");
        foreach (Box b in _boxes)
            all.Add($"box '{b.Name}'#{b.Id:X8}"
                + (b.Persistent ? " (persistent)" : $" ({b.Remaining:0.0}s)")
                + $" \"{b.Text}\"");
        foreach (Counter c in _counters)
            all.Add($"counter '{c.Name}'#{c.Id:X8} \"{c.Text}\"");
        // The text covers guest boxes, boxes and counters only; the menu, headline and multiplier
        // are not listed.
        return all.Count == 0 ? "nothing up" : string.Join(" | ", all);
    }

    private Box Add(string name, string text, float seconds, bool removable)
    {
        // The id is the hash of the name, and Remove(string) and the counters match on it.
        Box box = new(name, Engine_GameHash.Fnv1(name), text, seconds, removable);
        _boxes.Add(box);
        Generation++;
        return box;
    }
}
