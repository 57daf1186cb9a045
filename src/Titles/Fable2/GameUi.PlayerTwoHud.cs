using System;
using System.Collections.Generic;
using System.Globalization;
using Peldelix.AndroidRuntime;
using Peldelix.Core;
using Peldelix.Game;
using Peldelix.Host;
using Peldelix.Text;
using Peldelix.Textures;
using Peldelix.Ui;
using Godot;

namespace Peldelix.Titles.Fable2;

public partial class GameUi : Node, IAndroidMenuPrebuild, IGameTitleUi
{
    // ---- Open lists, player two's HUD ------------------------------------

    private void RedressOpenLists(ISet<string> retired)
    {
        if (_presentation == null) return;
        if (_screenMenuView != null && GodotObject.IsInstanceValid(_screenMenuView) &&
            retired.Contains(_screenMenuPresentation))
        {
            // the art follows the page the list resolves against
            var pageBook = _presentation.PatternBookFor(_screenMenuPresentation);
            Node3D pool = pageBook == null ? null : Engine_UiButtonPool.FindButtonPool(pageBook);
            // Without a pool, the previous anchor is kept.
            if (pool != null) _screenMenuAnchor = Engine_UiTheme.CanvasTransform(pool).Origin;
            _screenMenuView.Redress(pageBook,
                pool == null ? null : Engine_FrontEndMenuView.RowTemplateIn(pool),
                pageBook?.Art("MenuHighlight"), ScreenMenuCursorPose(pageBook));
            GD.Print($"[game-ui] the open list on '{_screenMenuPresentation}' takes the new art now");
        }
        if (_hostMenuView != null && GodotObject.IsInstanceValid(_hostMenuView))
        {
            var loader = Host.HostBridge.IsInGame;
            // The mod menu takes the pause art in game and the front-end art outside it.
            string name = loader ? PausePresentation : FrontEndMenuPresentation;
            if (retired.Contains(name))
            {
                _hostMenuView.RedressFrom(_presentation.PatternBookFor(name), loader, _presentation.Theme);
                GD.Print($"[game-ui] the mod menu standing on its own takes the new '{name}' art now");
            }
        }
    }

    /// <summary>Frees a view; nulls the reference either way.</summary>
    private static void FreeView<T>(ref T view) where T : Node
    {
        if (view != null && GodotObject.IsInstanceValid(view)) view.QueueFree();
        // QueueFree frees the node later, so nulling now keeps the field from naming a node about
        // to go.
        view = null;
    }

    private void DrivePlayerTwoHud()
    {
        var clone = _hudTwo?.Values;
        bool split = Core.Engine_Views.Split && CoopSession.LocalCoop && clone?.Under != null &&
            _hud?.Bindings != null;
        var two = split ? Fable2Bridge.GetPlayerTwoHud() : null;
        Engine_UiBindings b = null;
        void Toggle(string name, bool on)
        {
            foreach (int e in b.Elements(Engine_UiBindings.Kind.SlideToggle, Engine_GameHash.Fnv1(name)))
                _hudTwoQuerySlides[e] = on ? 2 : 1;
        }
        // b is assigned inside this condition, and the local Toggle reads it, so Toggle may only
        // be called after this line. Before it, b is still null.
        if (two is not { } v || (b = _hud?.Bindings) == null || clone == null)
        {
            // solo again, or the seat's values or bindings are gone: release
            // player two's overrides once
            if (_twoHudStated)
            {
                _twoHudStated = false;
                _hudTwoQuerySlides.Clear();
                ClearDpadTwo();
                clone?.Override(TargetedTitle, null);
                clone?.OverrideMeter(TargetedGiftMeter, null);
                clone?.OverrideMeter(TargetedOpinionMeter, null);
            }
            return;
        }
        // Marks seat two as overridden, so the release branch runs exactly once after split play
        // ends.
        _twoHudStated = true;
        var query = Fable2Bridge.GetPlayerTwoTargetedQuery();
        // the query-object movie rides player two's targeted object:
        // 'TargetedQuery' the query itself, 'TargetedGift' the gift layer,
        // 'TargetedQueryButton' the A button
        bool q = query.Known && query.Present;
        foreach (string name in TargetedToggles)
            Toggle(name, name switch
            {
                "TargetedQuery" => q,
                "TargetedGift" => q && query.Gift,
                "TargetedQueryButton" => q && query.Button,
                _ => false,
            });
        // 'TargetedQuery' also drives its fader and, on targets that own one,
        // its slide set
        uint nid = Engine_GameHash.Fnv1("TargetedQuery");
        // The fader takes 2 while the query shows and 3 otherwise, unlike the toggles, which use 2
        // and 1.
        foreach (int e in b.Elements(Engine_UiBindings.Kind.SlideFader2, nid))
            _hudTwoQuerySlides[e] = q ? 2 : 3;
        // A slide set is written only for a real entity with a positive set. Otherwise the last
        // value written stays.
        if (q && query.Entity != 0 && query.SlideSet > 0)
            foreach (int e in b.Elements(Engine_UiBindings.Kind.SlideSet, nid))
                _hudTwoQuerySlides[e] = query.SlideSet;
        if (q && v.Target != 0)
        {
            // Title and gift are kept across frames and reapplied below, so they hold their last
            // values while nothing is picked. The opinion meter is written only on a pick. A
            // GiftValue of 0.42 shows as 42.
            _twoTitle = v.Title;
            // a fresh pick redraws the meters; the gift meter only while the
            // gift layer plays
            if (query.Gift) _twoGift = query.GiftValue * 100f;
            clone.OverrideMeter(TargetedOpinionMeter, query.Opinion * 100f);
        }
        clone.Override(TargetedTitle, _twoTitle);
        clone.OverrideMeter(TargetedGiftMeter, _twoGift);
        DriveDpadTwo(v.Icons, b);
    }

    /// <summary>The four d-pad widget slots for seat two: each slot's presence
    /// slide follows whether seat two has an item there, and each slot's nodes
    /// take seat two's item picture (or the node's own quad picture when the
    /// slot is empty).</summary>
    private void DriveDpadTwo(string[] icons, Engine_UiBindings b)
    {
        // Both loops stop at the shorter of the slot list and the icons. An empty icon string
        // marks an empty slot, with presence 1 instead of 2.
        for (int i = 0; i < DpadSlotToggles.Length && i < icons.Length; i++) foreach (int e in
            b.Elements(Engine_UiBindings.Kind.SlideToggle, Engine_GameHash.Fnv1(DpadSlotToggles[i])))
            _hudTwoDpadSlides[e] = icons[i].Length != 0 ? 2 : 1;
        var ords = DpadSlotOrdinals();
        var names = _presentation?.TextureNames;
        for (int i = 0; i < ords.Length && i < icons.Length; i++)
        {
            uint hash = 0;
            if (icons[i].Length != 0)
            {
                // resources are hashed from their lower-cased path
                names?.Add(icons[i]);
                hash = Engine_GameHash.ResourcePath(icons[i].ToLowerInvariant());
            }
            // A hash of 0 means no item. The node then takes its own quad's picture, or 0 when it
            // has no quad.
            foreach (int o in ords[i])
                _hudTwoTextures[o] = hash != 0
                    ? hash : _hudScreen?.Nodes[o].Quad?.TextureHash ?? 0;
        }
        ApplyHudOverridesTwo(b);
    }

    /// <summary>Releases seat two's d-pad slides and pictures back to the
    /// movie's own.</summary>
    private void ClearDpadTwo()
    {
        _hudTwoDpadSlides.Clear();
        // Only ordinals from the last search are released. Before any search there are none.
        foreach (int[] slot in _dpadSlotOrdinals ?? Array.Empty<int[]>())
            foreach (int o in slot) _hudTwoTextures.Remove(o);
    }

    private bool ResolvePlayerTwo()
    {
        var live = _hud?.LiveSlides;
        var doc = _hudScreen;
        var r = _hudResolve;
        var stated = _hudStated;
        // Every per-node array must match the node count. A seat-two slide array that is the live
        // array itself means seat two has none of its own. In either case nothing is resolved and
        // false is returned.
        if (live == null || doc == null || r == null || stated == null ||
            live.Count != doc.Nodes.Length || stated.Length != live.Count ||
            r.Active.Length != live.Count ||
            SlidesForPlayerTwo(live) is not int[] slides || ReferenceEquals(slides, live))
            return false;
        var active = Buffer(ref _hudTwoActiveIn, live.Count);
        Array.Copy(r.Active, active, live.Count);
        var own = Buffer(ref _hudTwoStatedIn, live.Count);
        void Release(Dictionary<int, int> overrides)
        {
            foreach (var (ordinal, key) in overrides)
                if (ordinal >= 0 && ordinal < live.Count)
                    ReleaseHudOwnerSlide(doc, ordinal, key, active, own);
        }
        // active starts from the resolver's states and own from the stated ones, and only then are
        // seat two's overrides laid over them. Copying after the release would wipe the overrides
        // out.
        Array.Copy(stated, own, live.Count);
        Release(_hudTwoSlides);
        Release(_hudTwoQuerySlides);
        Release(_hudTwoDpadSlides);
        Release(_hudTwoOverrideSlides);
        ApplyHudHold(ref _hudHoldTwo, ref _hudHoldTwoKey, doc, slides, active, own, 2);
        // The resolver is built against one document, so a new one is made when the document
        // changes.
        if (_hudTwoResolve == null || !ReferenceEquals(_hudTwoResolveScreen, doc))
        {
            // seat two's resolver is fed seat two's own states
            _hudTwoResolve = new Engine_UiElementResolve(doc);
            _hudTwoResolveScreen = doc;
        }
        _hudTwoResolve.Animate(r.Animated, r.Closed);
        _hudTwoResolve.Apply(slides, active, own, _hudStand?.SwitchedOn);
        // the live states: anything drawn and not yet faded out
        var ta = Buffer(ref _hudTwoActive, live.Count);
        // An opacity of 0.01 or less counts as faded out.
        for (int i = 0; i < live.Count; i++)
            ta[i] = _hudTwoResolve.Drawn[i] && _hudTwoResolve.Opacity[i] > 0.01f;
        return true;
    }

    /// <summary>Each d-pad slot's node ordinals in the live hud document,
    /// searched once per screen. A path resolves at its first matching suffix,
    /// so a slot moved under other groups still reaches the same node; a node
    /// without a quad of its own falls back to its leaf quads.</summary>
    private int[][] DpadSlotOrdinals()
    {
        // The search is cached per hud document by reference, and a new document runs it again.
        if (_dpadSlotOrdinals != null && ReferenceEquals(_dpadSlotScreen, _hudScreen))
            return _dpadSlotOrdinals;
        _dpadSlotScreen = _hudScreen;
        _dpadSlotOrdinals = new int[DpadSlotPaths.Length][];
        var full = new List<(string Full, UiNode Node)>();
        foreach (var n in _hudScreen?.Nodes ?? Array.Empty<UiNode>())
        {
            var segs = new List<string>();
            // Only authored names enter the full name, so a node under an unnamed group reads as
            // if that group were absent.
            for (var p = n; p != null; p = p.Parent)
                if (p.HasAuthoredName) segs.Add(p.Name);
            segs.Reverse();
            full.Add((string.Join('.', segs), n));
        }
        for (int i = 0; i < DpadSlotPaths.Length; i++)
        {
            UiNode found = null;
            // A dotted path is tried whole, then with its first segment dropped, until something
            // matches or only one segment would remain. "A.B.C" tries "A.B.C", then "B.C", and
            // never "C" alone.
            for (var path = DpadSlotPaths[i]; found == null && path.Length > 0;)
            {
                foreach (var (f, n) in full)
                {
                    // A full name matches when it equals the path or ends with "." plus the path,
                    // ignoring case. So "Hud.Dpad.Up" matches "Dpad.Up" but "HudDpad.Up" does not.
                    // The first node in document order wins.
                    if (!string.Equals(f, path, StringComparison.OrdinalIgnoreCase)
                        && !f.EndsWith("." + path, StringComparison.OrdinalIgnoreCase)) continue;
                    found = n;
                    break;
                }
                int cut = path.IndexOf('.');
                path = found == null && cut >= 0 && path.IndexOf('.', cut + 1) >= 0
                    ? path[(cut + 1)..] : string.Empty;
            }
            var ords = new List<int>();
            if (found?.Quad != null) ords.Add(found.Ordinal);
            else if (found != null) CollectLeafQuads(found, ords);
            // A slot with no match keeps an empty array and gets no overrides.
            _dpadSlotOrdinals[i] = ords.ToArray();
            GD.Print($"[hud-two] d-pad slot {DpadSlotPaths[i]} → "
                     + (ords.Count == 0 ? "not found" : string.Join(",", ords)));
        }
        return _dpadSlotOrdinals;
    }

    /// <summary>The drawn leaf quads of a node with no quad of its own.</summary>
    private static void CollectLeafQuads(UiNode node, List<int> into)
    {
        foreach (var child in node.Children)
        {
            // A child with children is searched deeper even when it has a quad of its own. Only
            // childless children are taken.
            if (child.Children.Count == 0 && child.Quad != null) into.Add(child.Ordinal);
            else CollectLeafQuads(child, into);
        }
    }

    // ---- Property tips ---------------------------------------------------

    /// <summary>The property advisories: the first home is a one-time notice
    /// kept in a permanent per-player record; repair reminders repeat only
    /// after a 10-minute cooldown, and only when at least one rented home is
    /// below 50% condition.</summary>
    private void DrivePropertyTips(double delta)
    {
        // The clock advances even outside a game, so cooldowns also run out there. The check
        // itself runs every 2 seconds.
        _propertyClock += delta;
        _propertyTipPoll -= delta;
        if (_propertyTipPoll > 0 || !Host.HostBridge.IsInGame) return;
        _propertyTipPoll = PropertyTipPollSeconds;
        foreach (int player in LocalPlayers())
        {
            var homes = Fable2Bridge.GetProperties(player);
            if (homes.Count == 0) continue;
            // The record is written before the tip is shown, and the tip depends on the write
            // succeeding, so it appears at most once per player. A failed write shows nothing and
            // is tried again on the next poll.
            if (homes.Exists(p => p.IsHome) &&
                !Host.HostBridge.GetPlayerValue(player, FirstHomeKey).HasValue &&
                Host.HostBridge.SetPlayerValue(player, FirstHomeKey, 1))
                Tip(player, "Your First Home",
                    "A home is yours to live in, or to rent out for gold every few minutes. Rented homes wear down each time rent is collected, and tenants stop paying at 0% condition. Check their condition and repair them from the World Map's Properties list.");
            var distressed = new List<Host.HostBridge.Property>();
            foreach (var home in homes) if (home.IsHome && home.IsRented && home.Condition < RepairReminderCondition) distressed.Add(home);
            // Reminders are timed per player, indexed by player number 1 or 2.
            if (distressed.Count == 0 || _propertyClock - _repairRemindedAt[player] < RepairReminderSeconds) continue;
            _repairRemindedAt[player] = _propertyClock;
            // Sorting ascending by condition puts the worst home first.
            distressed.Sort((a, b) => a.Condition.CompareTo(b.Condition));
            var worst = distressed[0];
            // MathF.Round rounds halves to even: a condition of 0.125 prints "12", and 0.375
            // prints "38".
            string percent = ((int)MathF.Round(worst.Condition * 100)).ToString(CultureInfo.InvariantCulture);
            string detail = distressed.Count == 1
                ? Engine_UiPropertySource.Name(worst) + " is at " + percent + "% condition."
                : $"{distressed.Count.ToString(CultureInfo.InvariantCulture)} of your rented homes need repairs; {Engine_UiPropertySource.Name(worst)} is at {percent}%.";
            Tip(player, "Repairs Needed", detail +
                (worst.Condition <= 0 ? " Its tenants have stopped paying rent." : " Tenants stop paying rent at 0%.") +
                " You can repair houses via the map.");
        }
    }

    private static IEnumerable<int> LocalPlayers()
    {
        // In local co-op both players are present. Otherwise a networked client plays player two
        // and everyone else plays player one.
        if (CoopSession.LocalCoop) { yield return 1; yield return 2; }
        else yield return CoopSession.PeerStanding && CoopSession.IsClient ? 2 : 1;
    }

    private void Tip(int player, string title, string text)
    {
        // In local co-op both players share one screen, so the title names the player.
        if (CoopSession.LocalCoop) title = "Player " + player.ToString(CultureInfo.InvariantCulture) + ": " + title;
        GD.Print($"[property-tip] player {player}: {title}");
        // one key for every notice: a tip still standing is replaced, so
        // notices never stack
        _boxes.InfoBoxParams("peldelix.propertytip", title, TipSeconds, text, 0,
            new Engine_UiGuiBoxes.BoxButtons(false, false, false, false, false, string.Empty, string.Empty));
    }

    /// <summary>A co-op host forwards a property notice about player two's
    /// homes to its peer; kinds 4 and 5 are not forwarded.</summary>
    private static bool ForwardPropertyNotice(int kind, ulong uid)
    {
        // Only the host of a networked session forwards notices. Local co-op and clients return
        // false.
        if (!CoopSession.PeerStanding || CoopSession.LocalCoop || CoopSession.IsClient || kind is 4 or 5) return false;
        if (kind == 7)
        {
            // Kind 7 is keyed by the uid's repair-all player, not by a home, and goes out only
            // when that player is 2.
            if (Engine_UiPropertySource.RepairAllPlayer(uid) != 2) return false;
            // The uid goes out as 16 upper-case hex digits, 0x1A as "000000000000001A", which the
            // receiver reads back with a hex parse.
            Host.HostBridge.CoopSend("property.notice=7|" + uid.ToString("X16", CultureInfo.InvariantCulture));
            return true;
        }
        // Other kinds go out only when the uid is one of player two's homes.
        foreach (var home in Fable2Bridge.GetProperties(2))
        {
            if (home.Uid != uid) continue;
            Host.HostBridge.CoopSend(PropertyNoticePrefix + kind.ToString(CultureInfo.InvariantCulture) +
                "|" + uid.ToString("X16", CultureInfo.InvariantCulture));
            return true;
        }
        return false;
    }

    /// <summary>A co-op client's property notice from its host, shown as a
    /// co-op notice; true when the message was such a notice.</summary>
    private bool TakePropertyNoticeMessage(string message)
    {
        // Any message with the prefix is consumed and true is returned, even when its payload does
        // not parse or this side is not a client. Only a well-formed one on a client is shown.
        if (!message.StartsWith(PropertyNoticePrefix, StringComparison.Ordinal)) return false;
        var payload = message[PropertyNoticePrefix.Length..].Split('|');
        if (CoopSession.IsClient && payload.Length == 2 &&
            int.TryParse(payload[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out int kind) &&
            ulong.TryParse(payload[1], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out ulong uid))
        {
            var text = Engine_UiPropertySource.Notice(kind, uid);
            // When no text comes back for the kind and uid, the notice is dropped.
            if (text != null) _coopNotices.Tell(text);
        }
        return true;
    }

    // ---- Row actions -----------------------------------------------------

    /// <summary>Hides the row-action prompt and shows again the native page
    /// prompts it hid.</summary>
    private void ResetRowActionPrompt()
    {
        _rowActionPrompt?.Hide();
        // A flag clears only once its prompt is shown again. While that node is invalid, the flag
        // stays set.
        for (int i = 0; i < 2; i++) if (_rowActionNativeHidden[i])
        {
            var prompt = _rowActionNativePrompts[i];
            if (prompt != null && GodotObject.IsInstanceValid(prompt))
            {
                prompt.Show();
                _rowActionNativeHidden[i] = false;
            }
        }
    }

    /// <summary>Row actions on the screen menu's highlighted row.</summary>
    private bool DriveRowActions(uint screen)
    {
        var menu = _screenMenu;
        return menu != null && DriveRowActionsOn(menu.PopulationScript, menu.Script.Highlighted, _screenMenuView,
            screen, Engine_UiCommandList.Screen);
    }

    /// <summary>Row actions driven on any list's row, verbs run through
    /// <paramref name="list"/>. <paramref name="screen"/> 0 means no owned
    /// page. The first action runs when its prompt is clicked, any action
    /// when its button (X or Y) is pressed.</summary>
    private bool DriveRowActionsOn(string menuName, Engine_UiExpandableMenu.Item row, Engine_FrontEndMenuView view, uint screen, Engine_UiCommandList list)
    {
        if (menuName.Length == 0) return false;
        var acts = Engine_UiTemplates.RowActionsFor(menuName);
        if (acts.Count == 0) return false;
        // Ghosted rows, rows with children and event-301 rows take no action.
        if (row == null || row.IsGhosted || row.Children.Count != 0 || row.EventType == 301) return false;
        // Every action of the row holds its button each frame: X holds 0x4000, and any other
        // button holds 0x8000.
        foreach (var action in acts) Fable2Input.RowActionHolds |= action.Button == "X" ? 0x4000u : 0x8000u;
        int player = Engine_UiModMenus.MenuPlayer;
        var first = acts[0];
        // The first action's prompt is shown every frame whether or not a button is pressed. A
        // click on it takes precedence over the X and Y buttons.
        bool firstWon = ShowRowActionPrompt(first, player, screen);
        Engine_UiRowActions.RowAction? won = firstWon ? first : null;
        if (won == null)
            foreach (var action in acts)
                if (action.Button == "X" && Fable2Input.MenuEquipPressed
                    || action.Button == "Y" && Fable2Input.MenuFlipPressed)
                {
                    won = action;
                    break;
                }
        if (won is not { } act)
            return false;
        string ownCommand = RowOwnCommand(row);
        // When the hook consumes the row, the command does not run and the prompt stays shown.
        if (Engine_UiModMenus.RaiseRow(menuName, row.Name, player, act.Mod, ownCommand, act.Button).cancelled)
            return true;                               // the hook decided
        var ctx = new Engine_UiCommandContext(list, menuName, row.Name, player, act.Mod)
        {
            Command = act.Command,
            RowCommand = ownCommand,
            RowEventType = row.EventType,
            Button = act.Button,
            View = view,
        };
        if (Engine_UiCommands.Run(act.Command, ctx).Outcome == Engine_UiCommandOutcome.NotOurs)
            GD.Print($"[row-actions] '{menuName}/{row.Name}' {act.Button} names '{act.Command}', which no verb runs");
        _rowActionPrompt?.Hide();
        return true;
    }

    /// <summary>The row's own command: event-61 rows carry a packed item id,
    /// other rows their command string.</summary>
    private static string RowOwnCommand(Engine_UiExpandableMenu.Item row)
    {
        // Both halves must fit in 16 bits. IdHigh 1 and IdLow 2 give 0x00010002, which is written
        // as "65538". Otherwise the row's command string is used, or empty.
        if (row.EventType == 61 && row.IdLow is >= 0 and <= 0xffff
            && row.IdHigh is >= 0 and <= 0xffff)
            return ((uint)(row.IdHigh << 16 | row.IdLow)).ToString(
                CultureInfo.InvariantCulture);
        return row.Command ?? string.Empty;
    }

    /// <summary>Shows the row action's prompt, hiding the page's native prompt
    /// for the same button and placing it at the page's button anchor (or at a
    /// fixed spot in the player's seat when there is none). Returns false
    /// without a theme; otherwise whether the prompt was clicked.</summary>
    private bool ShowRowActionPrompt(Engine_UiRowActions.RowAction action,
                                     int player, uint screen)
    {
        var theme = _presentation?.Theme;
        if (theme == null) return false;
        if (_rowActionPrompt == null || !GodotObject.IsInstanceValid(_rowActionPrompt))
        {
            _rowActionPrompt = new Engine_UiRowActionPrompt { Name = "RowAction" };
            _presentation.AddChild(_rowActionPrompt);
        }
        var book = screen == 0 ? null : _books.Book(screen);
        // Anchors and native prompts are looked up again only when the page book or the button
        // changes.
        if (!ReferenceEquals(book, _rowActionBook) || _rowActionNativeButton != action.Button)
        {
            _rowActionBook = book;
            _rowActionNativeButton = action.Button;
            for (int i = 0; i < 2; i++)
            {
                string prefix = $"Foreground.Book.Pages.Page{i + 1}.Contents.";
                var buttonA = book?.NodeFor(prefix + "PageButtons.A");
                _rowActionAnchors[i] = buttonA ?? book?.NodeFor(prefix + "Buttons.Buttons.Learn");
                // Only the Learn-button fallback places the prompt below its anchor.
                _rowActionAnchorBelow[i] = buttonA == null;
                var old = _rowActionNativePrompts[i];
                if (_rowActionNativeHidden[i] && old != null && GodotObject.IsInstanceValid(old)) old.Show();
                _rowActionNativeHidden[i] = false;
                _rowActionNativePrompts[i] = book?.NodeFor(prefix + "PageButtons." + action.Button);
            }
        }
        for (int i = 0; i < 2; i++)
        {
            var native = _rowActionNativePrompts[i];
            // Only a prompt that was visible gets marked, so ResetRowActionPrompt never shows a
            // prompt the page had hidden itself.
            if (native != null && GodotObject.IsInstanceValid(native) && native.Visible)
            {
                _rowActionNativeHidden[i] = true;
                native.Hide();
            }
        }
        Node3D anchor = null;
        bool below = false;
        // Page 1's anchor is preferred. Page 2's is used only when page 1's is missing or not
        // visible.
        for (int i = 0; i < 2; i++)
        {
            var candidate = _rowActionAnchors[i];
            if (candidate != null && GodotObject.IsInstanceValid(candidate)
                && candidate.IsVisibleInTree())
            {
                anchor = candidate;
                below = _rowActionAnchorBelow[i];
                break;
            }
        }
        _rowActionPrompt.SetState(theme, action.Button,
            RowActionCaption(action.Tag), screen != 0);
        if (anchor != null) _rowActionPrompt.PlaceAt(anchor, below);
        else
        {
            var frame = Engine_UiSeats.Of(GetViewport().GetVisibleRect().Size, Engine_UiSeats.For(player, Core.Engine_Views.Split));
            // An extent of 1280 by 720 gives (460.8, -250) before the canvas transform.
            var at = frame.ToCanvas(new(frame.Extent.X * 0.36f, -frame.Extent.Y * 0.5f + 110));
            _rowActionPrompt.Position = new(at.X, at.Y, 8500);
            _rowActionPrompt.Scale = new(frame.Scale, frame.Scale, 1);
        }
        return _rowActionPrompt.Clicked();
    }

    private static string RowActionCaption(string tag)
    {
        var strings = Engine_UiInventorySource.Strings;
        return strings != null && tag.Length != 0 && strings.TryGetString(tag, out string text)
            && text.Length != 0 ? text : tag;
    }
}
