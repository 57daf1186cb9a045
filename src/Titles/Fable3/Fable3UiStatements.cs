using System;
using System.Collections.Generic;
using System.Globalization;
using Peldelix.Ui;
using GuiNativeCall = Peldelix.Ui.Engine_UiModel.GuiNativeCall;

namespace Peldelix.Titles.Fable3;

/// <summary>
/// The game statements the menus need that are not process opcodes: writes Scaleform carries out
/// through its own UiManager every frame, the route that works.
/// </summary>
public static partial class Fable3UiStatements
{
    /// <summary>
    /// TopBox.cs :: PollEvents pushes TagTopMessage0 for every line select, '2' for the
    /// highlighted line, '1' otherwise: the row the vendor prices. It is an indirect slide, so
    /// the game plays it and these let the menu know which line is up.
    /// </summary>
    public static int TopBoxAnswer { get; private set; }
    /// <summary>
    /// The game's own save menu answers flag (PlayOutOFTable). The menu reads this to know when
    /// the game itself asked it open, which is also when the game's refusal is the right answer.
    /// </summary>
    public static bool SaveMenuOpen { get; private set; }
    public static bool SaveMenuAllowed { get; private set; }
    public static int SaveMenuRow { get; private set; }
    public static (uint Sink, uint Tag)? OptionsQuery { get; private set; }
    /// <summary>
    /// The item a talk's reply goes to, the row or key cursor, and how many lines it is drawn in.
    /// </summary>
    public static (int Cursor, int Count, int Scroll) InteractionList { get; private set; }
    /// <summary>The pickpocket bar, only while the game's bar owns the prompt.</summary>
    public static (float X, float Y, float Width, float Bar, float Low, float High)? DyeBar { get; private set; }
    public static int SidePanel { get; private set; }
    /// <summary>The crime dot, kept apart from Money because the game draws it nowhere else.</summary>
    public static int CrimeFine { get; private set; }
    public static int CrimeSeconds { get; private set; }
    public static bool CrimeShown { get; private set; }
    /// <summary>The job multiplier is one of the game's two banners. Its prefix is the language's own string.</summary>
    public static (int Level, string Prefix) Job { get; private set; } = (0, string.Empty);
    public static ulong Generation { get; private set; }

    static Action<string> Log => Fable3Elements.Log;

    static readonly Dictionary<string, Action<GuiNativeCall>> Routes = BuildRoutes();

    static Dictionary<string, Action<GuiNativeCall>> BuildRoutes()
    {
        // Ordinal comparison, so native names must match case and spelling exactly.
        var routes = new Dictionary<string, Action<GuiNativeCall>>(StringComparer.Ordinal);
        // This is an indexer write, so a name added twice keeps the later handler instead of
        // throwing.
        void Add(string name, Action<GuiNativeCall> handler) => routes[name] = handler;

        Add("@Hud.Root", call => Fable3Elements.StateHudRoot((int)call.Argument(0).Number, call.Argument(1).Text));
        Add("@Lua.Param", Fable3LuaContracts.Param);
        Add("@Lua.Chunk", Fable3LuaContracts.Chunk);
        Add("@Interaction.Button", call => Button(
            Fable3Elements.DocumentOfKey(call.Argument(0).Text),
            call.Argument(1).Text,
            call.Argument(2).Text,
            call.Argument(3).Text,
            call.Argument(4).Boolean));
        Add("@Interaction.List",
            call => List((int)call.Argument(0).Number, (int)call.Argument(1).Number, (int)call.Argument(2).Number));
        Add("@Interaction.DyeBar", call =>
        {
            void Set() => DyeBar = (
                call.Argument(0).Number,
                call.Argument(1).Number,
                call.Argument(2).Number,
                call.Argument(3).Number,
                call.Argument(4).Number,
                call.Argument(5).Number);
            // The assignment runs inside Said, before Generation is bumped, so a reader that sees
            // the new generation also sees the value.
            Said(Set, $"dye bar {call.Argument(3).Number} in [{call.Argument(4).Number}, {call.Argument(5).Number}]");
        });
        Add("@Interaction.SidePanel", call =>
        {
            void Set() => SidePanel = (int)call.Argument(0).Number;
            Said(Set, $"side panel kind {(int)call.Argument(0).Number}");
        });
        Add("@Hud.Lines", Lines);
        Add("@TopBox.Post", call => TopBoxPost(ParseMessage(call)));
        Add("@TopBox.Remove", call => TopBoxRemove(Fable3Elements.Parse(call.Argument(0).Text)));
        Add("@TopBox.Clear", _ => TopBoxClear());
        Add("@TopBox.Answer", call =>
        {
            void Set() => TopBoxAnswer = (int)call.Argument(0).Number;
            Said(Set, $"TopBox answered {(int)call.Argument(0).Number}");
        });
        Add("@SaveMenu.Open", call => SaveMenuOpened(call.Argument(0).Boolean, (int)call.Argument(1).Number));
        // A row move is stated without a log line, because it can come on every cursor step.
        Add("@SaveMenu.Row", call => Said(() => SaveMenuRow = (int)call.Argument(0).Number, null));
        // Closing leaves SaveMenuAllowed and SaveMenuRow at their last values until the next open
        // or Clear.
        Add("@SaveMenu.Close", _ => Said(() => SaveMenuOpen = false, "save menu closed"));
        Add("@Options.Query", call => Said(
            () => OptionsQuery = (Fable3Elements.Parse(call.Argument(0).Text), Fable3Elements.Parse(call.Argument(1).Text)),
            $"options query tag {call.Argument(1).Text}"));
        Add("@Hud.Money.Change", call => MoneyChanged(
            (int)call.Argument(0).Number,
            (int)call.Argument(1).Number,
            (int)call.Argument(2).Number,
            call.Argument(3).Boolean,
            call.Argument(4).Boolean));
        Add("@Hud.Money.Show", call => MoneyShown(
            (int)call.Argument(0).Number,
            (int)call.Argument(1).Number,
            call.Argument(2).Boolean));
        Add("@Hud.Money.Hide", call => MoneyHidden((int)call.Argument(0).Number));
        Add("@Hud.Target.Show", call => Target((int)call.Argument(0).Number, Fable3Elements.Parse(call.Argument(1).Text)));
        // A target of 0 means no target.
        Add("@Hud.Target.Clear", call => Target((int)call.Argument(0).Number, 0));
        Add("@Hud.Crime.Fine", call => Said(() => CrimeFine = (int)call.Argument(0).Number, null));
        Add("@Hud.Crime.Seconds", call => Said(() => CrimeSeconds = (int)call.Argument(0).Number, null));
        Add("@Hud.Crime.Shown", call => Said(() =>
        {
            // The game's reveal and removal, cue 2 and 1 on the scene's own timeline.
            CrimeShown = call.Argument(0).Boolean;
            Fable3Elements.StateSlide("hud", "CrimeTimer", CrimeShown ? 2 : 1);
        }, "crime timer " + (call.Argument(0).Boolean ? "shown" : "hidden")));
        Add("@Hud.Job", call =>
        {
            void Set() => JobLevel((int)call.Argument(0).Number, call.Argument(1).Text);
            Said(Set, $"job multiplier {call.Argument(1).Text}{(int)call.Argument(0).Number}");
        });
        Add("@Hud.LookAt", call => Said(() => Fable3Elements.StateSlide("hud", "LookAt.LookAt.LookAt",
            (int)call.Argument(0).Number), null));
        Add("TurnJobMultiplierOff",
            call => Said(() => JobOff(call.Argument(0).Boolean), "job multiplier off (" + (call.Argument(0).Boolean ? "success" : "gone") + ")"));
        // This only logs. The map table entry is not drawn.
        Add("@MapTable.Unstated", call => Said(null,
            $"map table {call.Argument(0).Text} adds message class {call.Argument(2).Text} (id {(int)call.Argument(1).Number}) that is not drawn"));

        return routes;
    }

    /// <summary>
    /// Index 0 is player one and index 1 is player two. Calls for any other player only log.
    /// </summary>
    public static readonly (bool On, int Amount, bool Kingdom)[] Money = new (bool, int, bool)[2];
    public static readonly uint[] Targets = new uint[2];
    /// <summary>Flash's own banner root and the level it is on.</summary>
    public const string JobRoot = "JobMultiplier";

    /// <summary>
    /// Map table hud.tbl c50 id 0 adds ObjectiveList.ObjectiveList.ObjectiveList to the hud scene's root. Flash names
    /// an ActionScript 2 scene instance type.Type for every nested instance, so this path is exactly where the parts the
    /// game draws live: Bar0..3 left to right on two rows, each with the tick box the game draws over.
    /// </summary>
    public const string ObjectiveListPath = "ObjectiveList.ObjectiveList.ObjectiveList";
    /// <summary>
    /// For example, row 2 gives "ObjectiveList.ObjectiveList.ObjectiveList.Bar2.Text".
    /// </summary>
    public static string ObjectiveTextPath(int row) => ObjectiveListPath + ".Bar" + row.ToString(CultureInfo.InvariantCulture) + ".Text";
    public static string ObjectiveTickPath(int row) => ObjectiveListPath + ".Bar" + row.ToString(CultureInfo.InvariantCulture) + ".tickbox.tick";

    public static void Register(Peldelix.Ui.Engine_UiGuiNatives router)
    {
        // Peldelix.Ui.Engine_UiGuiNatives's surface is the view package's import table: the unknown-name failure is its
        // contract, and a second table here would drift from it.
        foreach (var (name, handler) in Routes)
            router.Register(name, call => handler(call));
    }

    public static bool Take(GuiNativeCall call)
    {
        // Returns false for unknown names so the caller can route the call elsewhere. Nothing is
        // logged or counted in that case.
        if (!Routes.TryGetValue(call.Name, out var handler))
            return false;

        handler(call);
        return true;
    }

    /// <summary>
    /// The game's job banner: a distinct message from $MGO_JOB_ON before anything has been gained this
    /// job, a raise after that, back to the prefix when a gain is lost, and off with feedback. The tags
    /// to put these on were never identified, so the banner rides its own root.
    /// </summary>
    public static void JobLevel(int level, string prefix)
    {
        // This has to be read before Job is overwritten on the next line, or every call would
        // compare the level with itself.
        var previous = Job.Level;
        Job = (level, prefix);
        // The cue depends on the level before this call. A first level after none gives 1, a rise
        // gives 2, and an equal or lower level gives 3. For example, 0 then 3 gives 1, 2 then 3
        // gives 2, and 3 then 2 gives 3.
        var cue = previous == 0 ? 1 : level > previous ? 2 : 3;
        Fable3Elements.StateSlide("hud", JobRoot, cue);
    }

    public static void JobOff(bool success)
    {
        // With no level showing, an off call states nothing, so a repeated off plays the off cue
        // only once.
        if (Job.Level == 0)
            return;
        Job = (0, Job.Prefix);
        Fable3Elements.StateSlide("hud", JobRoot, success ? 4 : 5);
    }

    /// <summary>
    /// The top box is ranked channels, drawn from the top: lower channels over higher, and an entry lives
    /// until the game removes it. The newest is on top of its channel.
    /// </summary>
    public static TopBoxQueue TopBox { get; } = new();

    /// <summary>Scene reload: every stated value back to its start.</summary>
    public static void Clear()
    {
        TopBox.Clear();
        TopBoxAnswer = default;
        SaveMenuOpen = default;
        SaveMenuAllowed = default;
        SaveMenuRow = default;
        OptionsQuery = default;
        InteractionList = default;
        DyeBar = default;
        SidePanel = default;
        Array.Clear(Money);
        Array.Clear(Targets);
        CrimeFine = default;
        CrimeSeconds = default;
        CrimeShown = default;
        Job = (0, string.Empty);
        // Generation is bumped, not reset, so a reload always reads as a change to anyone
        // comparing it.
        Generation++;
    }

    /// <summary>
    /// The game's interaction prompt: the row is dimmed when disabled, the title takes the label and
    /// the icon the glyph, and the row is shown once all of it is written.
    /// </summary>
    public static void Button(string document, string button, string label, string glyph, bool enabled)
    {
        // An empty button name states nothing and leaves Generation unchanged.
        if (button.Length == 0)
            return;
        Fable3Elements.State(document, button, element =>
        {
            element.Opacity = enabled ? 100f : 50f;
            element.StatedOpacity = element.Opacity;
            // Visibility stays unset while the title and icon are written. The last State call
            // then shows the row.
            element.Visible = null;
        });
        // .Title is the full string; the row sets its width and word wraps past it on its own.
        Fable3Elements.State(document, button + ".Title", element => element.Stated =
            new(label, null, null, "82961340"));

        // .Icon, .Icon.Container and .Icon.Container.A_Text exist on every button, and A_Text is the part
        // that draws the glyph.
        if (glyph.Length > 0)
            Fable3Elements.State(document, button + ".Icon.Container.A_Text", element =>
            {
                element.Texture = glyph;
                element.StatedTexture = glyph;
            });
        Fable3Elements.State(document, button, element => element.Visible = true);
        Generation++;
    }

    public static void List(int cursor, int count, int scroll)
    {
        InteractionList = (cursor, count, scroll);
        Generation++;
    }

    /// <summary>
    /// The game raises its NotifyModel for the changed line and the screen's own set_text app-call
    /// redraws it. Addresses arrive as the signed text WideStringToText built.
    /// </summary>
    public static void Lines(GuiNativeCall call)
    {
        var model = Fable3Elements.Parse(call.Argument(0).Text);
        var count = (int)call.Argument(1).Number;
        // A count of zero still states an empty box. A negative count throws here, before anything
        // is stated.
        var lines = new (uint Addr, string Text)[count];
        for (var item = 0; item < count; item++)
        {
            var offset = 2 + item * 3;
            lines[item] = (Fable3Elements.Parse(call.Argument(offset).Text), call.Argument(offset + 1).Text);
            // Each line is stated on its own as well as in the whole set passed below.
            Fable3HudRegistry.StateLine(model, lines[item].Addr, lines[item].Text);
        }

        Fable3HudRegistry.StateBoxLines(model, lines);
        Generation++;
    }

    public static TopBoxMessage ParseMessage(GuiNativeCall call) => new(
        Fable3Elements.Parse(call.Argument(0).Text),
        (int)call.Argument(1).Number,
        Fable3Elements.Parse(call.Argument(2).Text),
        Fable3Elements.Parse(call.Argument(3).Text),
        Fable3Elements.Parse(call.Argument(4).Text),
        call.Argument(5).Number,
        Fable3Elements.Parse(call.Argument(6).Text),
        Fable3Elements.Parse(call.Argument(7).Text),
        call.Argument(8).Boolean,
        call.Argument(9).Boolean,
        call.Argument(10).Boolean,
        call.Argument(11).Boolean,
        (int)call.Argument(12).Number);

    /// <summary>
    /// The box texts are written when this returns: destroying a resolver runs its deleter on its async work and
    /// Scaleform renders during the wait even while talkinghead holds the prompt open, so a tag set later than this
    /// returns is drawn before it lands, which is the title-less box the vendor prompt had.
    /// </summary>
    public static void TopBoxPost(TopBoxMessage message)
    {
        TopBox.Post(message);
        ReportTopBox("posted " + message.Id.ToString("X8", CultureInfo.InvariantCulture));
    }

    public static void TopBoxRemove(uint id)
    {
        TopBox.Remove(id);
        ReportTopBox("removed " + id.ToString("X8", CultureInfo.InvariantCulture));
    }

    public static void TopBoxClear()
    {
        TopBox.Clear();
        ReportTopBox("cleared");
    }

    static void ReportTopBox(string what)
    {
        // Bumped before the queue is read, so the log shows the state that was just stated.
        Generation++;
        var current = TopBox.Current;
        Log($"[fable3-stated] TopBox {what}: {TopBox.Count} queued, up " +
            (current is { } m
                ? $"{m.Id:X8} ch {m.Channel} title {m.Title:X8} main {m.MainTag:X8} A {(m.ShowA ? (m.HoldA ? "hold " : "") + m.LabelA.ToString("X8", CultureInfo.InvariantCulture) : "-")} " +
                  $"Y {(m.ShowY ? (m.HoldY ? "hold " : "") + m.LabelY.ToString("X8", CultureInfo.InvariantCulture) : "-")} life {m.Lifetime}"
                : "none"));
    }

    public static void SaveMenuOpened(bool allowed, int row)
    {
        SaveMenuOpen = true;
        SaveMenuAllowed = allowed;
        SaveMenuRow = row;
        Generation++;
        Log($"[fable3-stated] save menu open, saving {(allowed ? "allowed" : "not allowed")}, row {row}");
    }

    /// <summary>
    /// The player's own prefix names the amount Flash reads back, so each player has one. Gains by a
    /// request (GiveCash 5) draw at the gain's own time and lose to the game's set() when that comes;
    /// kingdom money (GiveCash 6) draws no type and is a feedback string, not the amount.
    /// </summary>
    public static void MoneyChanged(int player, int old, int delta, bool kingdom, bool queued)
    {
        if (player is 0 or 1 && !queued)
            Money[player] = (true, (int)Math.Clamp((long)old + delta, 0, 999_999_999L), kingdom);
        // Players are logged from 1, so player index 0 appears as P1.
        Said(null, $"money P{player + 1} {old} {(delta >= 0 ? "+" : "")}{delta}{(kingdom ? " (kingdom)" : "")}{(queued ? " queued" : "")}");
    }

    public static void MoneyShown(int player, int amount, bool kingdom)
    {
        if (player is 0 or 1)
            Money[player] = (true, amount, kingdom);
        Said(null, $"money P{player + 1} shown {amount}{(kingdom ? " (kingdom)" : "")}");
    }

    public static void MoneyHidden(int player)
    {
        if (player is 0 or 1)
            Money[player].On = false;
        Said(null, $"money P{player + 1} hidden");
    }

    public static void Target(int player, uint target)
    {
        if (player is 0 or 1)
            Targets[player] = target;
        Generation++;
    }

    /// <summary>
    /// A view change Flash will not repaint; see Fable3LuaContracts.Stated.
    /// </summary>
    static void Said(Action? set, string? what)
    {
        // Set may be null for log-only statements. Generation is bumped even when nothing was set.
        // A null text means a silent update.
        set?.Invoke();
        Generation++;
        if (what is not null)
            Log("[fable3-stated] " + what);
    }
}
