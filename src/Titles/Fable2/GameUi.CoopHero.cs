using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Godot;
using Peldelix.AndroidRuntime;
using Peldelix.Core;
using Peldelix.Game;
using Peldelix.Host;
using Peldelix.Ui;

namespace Peldelix.Titles.Fable2;

public partial class GameUi : Node, IAndroidMenuPrebuild, IGameTitleUi
{
    private void DrivePreviewObject()
    {
        // A node freed elsewhere still leaves this reference set, so it is dropped here and a
        // fresh preview object is built further down instead of touching the freed one.
        if (_previewObject != null && !GodotObject.IsInstanceValid(_previewObject))
        {
            _previewObject = null;
        }
        // The bridge's own request wins; the menu is asked only when the bridge names no object.
        Fable2Bridge.UiPreviewObject? request = IsRevealed ? Fable2Bridge.GetUiPreviewObject() : null;
        if (!request.HasValue && IsRevealed)
        {
            Engine_UiScreenMenu? menu = _screenMenu;
            if (menu != null)
            {
                Engine_UiModel.PauseState? pause = HostBridge.GetPauseState();
                // The pause snapshot's screen wins over the list's screen when it is non-zero, so
                // the two can differ and both go into the log.
                uint screen = pause.HasValue && pause.Value.ScreenId != 0
                    ? pause.Value.ScreenId
                    : menu.ScreenId;
                String? provider = Engine_UiTemplates.Screen(screen)?.Provider;
                String? row = menu.Script.Highlighted?.Name;
                // Logged once per change of screen, list, provider or highlighted row.
                long gate = 17;
                // Hash mixing in unchecked long arithmetic, so overflow wraps. Example: screen 5,
                // list 5, no provider, no row gives 17 * 1000003 = 17000051, then ^ 5 = 17000054,
                // and so on. String hash codes change between runs in .NET, so the value is stable
                // only within one run.
                gate = (gate * 1000003L) ^ screen;
                gate = (gate * 1000003L) ^ menu.ScreenId;
                gate = (gate * 1000003L) ^ (provider?.GetHashCode() ?? 0);
                gate = (gate * 1000003L) ^ (row?.GetHashCode() ?? 0);
                if (_previewGate != gate)
                {
                    _previewGate = gate;
                    GD.Print($"[game-ui] preview gate: screen {screen} (list {menu.ScreenId}) "
                        + $"provider '{provider}' row '{row}'");
                }
                // The try-on comes first; the item book is asked only when the try-on gives
                // nothing.
                if (screen == EquipmentScreenId)
                {
                    // On the equipment screen the wearer is the preview, dressed in
                    // the highlighted kit.
                    request = OutfitTryOn(menu.Script.Highlighted);
                }
                if (!request.HasValue && provider == "item-book")
                {
                    request = Engine_UiItemPage.Preview(screen, menu.Script.Highlighted);
                }
            }
        }
        if (!request.HasValue)
        {
            // The preview object is hidden, not freed, so it can be shown again without being
            // rebuilt.
            if (_previewObject != null)
            {
                _previewObject.Visible = false;
            }
            if (IsRevealed && HostBridge.IsInGame)
            {
                // Logged once per screen, so a screen without a preview shows in the log.
                Engine_UiModel.PauseState? pause = HostBridge.GetPauseState();
                if (pause.HasValue && pause.Value.ScreenId != 0)
                {
                    if (_previewNone != pause.Value.ScreenId)
                    {
                        _previewNone = pause.Value.ScreenId;
                        GD.Print($"[game-ui] screen {pause.Value.ScreenId} is up and the bridge reports no "
                            + $"preview object — either the screen has none or its handler was not reached");
                    }
                }
            }
            return;
        }
        // Cleared so the next screen that loses its preview is logged again, even if it is the
        // same screen.
        _previewNone = null;

        // The object goes under the anchor its screen names: in the screen's owned
        // book first, then in the drawn presentations, then in the receive-items view.
        Fable2Bridge.UiPreviewObject asked = request.Value;
        String anchor = PreviewAnchor(asked.ScreenId);
        Node3D? host = null;
        uint presentation = PresentationFor(asked.ScreenId);
        // Anchor search order: the visible owned book of the screen, then the presentation the
        // screen maps to, then every drawn presentation, then the receive-items view. The first
        // match is used.
        Engine_UiOwnedBook? owned = _books.Book(asked.ScreenId);
        if (owned != null && GodotObject.IsInstanceValid(owned) && owned.Visible)
        {
            Node3D? anchorOwn = FindAnchor(owned, anchor);
            if (anchorOwn != null)
            {
                host = anchorOwn;
            }
        }
        // A presentation id of zero means the screen maps to none, so this step is skipped.
        if (host == null && presentation != 0 && _drawn.TryGetValue(presentation, out Engine_UiDrawnPresentation? owner))
        {
            Node3D? anchored = Engine_UiTheme.FindByPath(owner.Node, anchor);
            if (anchored != null)
            {
                host = anchored;
            }
        }
        // When several drawn presentations carry the anchor, the first one the dictionary
        // enumerates is used.
        foreach ((uint drawnScreen, Engine_UiDrawnPresentation drawn) in _drawn)
        {
            if (host != null)
            {
                break;
            }
            Node3D? anchored = FindAnchor(drawn.Node, anchor);
            if (anchored != null)
            {
                host = anchored;
                break;
            }
        }
        if (host == null)
        {
            var receiveRoot = _surfaces.ReceiveItems.View;
            if (receiveRoot != null && GodotObject.IsInstanceValid(receiveRoot))
            {
                host = FindAnchor(receiveRoot, anchor);
            }
        }
        if (host == null)
        {
            if (_previewObject != null)
            {
                _previewObject.Visible = false;
            }
            // Logged once per screen and model while the anchor is missing.
            long diagnosedGate = (long)asked.ScreenId << 32 | asked.ModelHash;
            if (_previewAnchorMissing != diagnosedGate)
            {
                _previewAnchorMissing = diagnosedGate;
                GD.Print($"[game-ui] preview object on screen {asked.ScreenId} names "
                    + $"0x{asked.ModelHash:X8} but '{anchor}' is in none of the {_drawn.Count} drawn "
                    + $"presentation(s) nor the owned views — panel left empty");
            }
            return;
        }
        // Cleared so a later miss logs again.
        _previewAnchorMissing = null;

        if (_previewObject == null)
        {
            _previewObject = new Engine_UiPreviewObject { Name = "PreviewObject" };
        }
        // The object is moved only when the anchor changes. Godot refuses to add a node that still
        // has a parent, so it is removed from the old one first.
        if (_previewObject.GetParent() != host)
        {
            _previewObject.GetParent()?.RemoveChild(_previewObject);
            host.AddChild(_previewObject);
        }
        // Measured on every call, because the host, and with it the surrounding panel, can change
        // between calls.
        _previewObject.PanelSize = PanelExtent(host);

        // The equipment screen places the wearer at the anchor itself rather than
        // offset by the requested translation.
        Vector3 placement = asked.ScreenId == EquipmentScreenId
            ? Vector3.Zero : asked.Translation;
        uint shown = _previewObject.ModelHash;
        // A try-on on the equipment screen poses a live wearer, which has no model
        // hash to compare — its entity does.
        bool liveWearer = asked.ScreenId == EquipmentScreenId
            && asked.ModelHash == 0 && asked.Entity != 0;
        // The last argument is true only off the equipment screen.
        Engine_UiPreviewObject.Placement pose = new(
            placement, asked.Rotation, asked.Scale, asked.RotationAxis,
            !liveWearer && asked.ScreenId != EquipmentScreenId);
        // The selection moving to another model starts it turning again.
        bool changed = liveWearer
            ? _previewLiveShown != asked.Entity
            : shown != asked.ModelHash;
        bool ok;
        if (liveWearer)
        {
            // The body is looked up in the sibling node named "GameWorld". If that node or the
            // entity is missing, worn stays null and the show is given no mesh.
            MeshInstance3D? worn = GetParent()?.GetNodeOrNull<GameWorld>("GameWorld")?.Entities
                ?.NodeFor(asked.Entity);
            // The body's own skeleton and skin go along with its mesh.
            Mesh? wornMesh = worn?.Mesh;
            // Skeleton is a path relative to the mesh instance; an empty path means the body has
            // no skeleton to pass.
            Skeleton3D? wornSkeleton = worn != null && !worn.Skeleton.IsEmpty
                ? worn.GetNodeOrNull<Skeleton3D>(worn.Skeleton) : null;
            ok = _previewObject.ShowLive(
                wornMesh, asked.Entity, pose, wornSkeleton, worn?.Skin);
            _previewLiveShown = ok ? asked.Entity : 0;
        }
        else
        {
            _previewLiveShown = 0;
            // The item's dye layers, so the model shows the player's chosen colours.
            var dyeLayers = asked.Item != 0
                ? Fable2Bridge.GetItemDyeLayers(asked.Item, out _) : null;
            ok = _previewObject.Show(asked.ModelHash, pose, dyeLayers);
        }
        if (changed)
        {
            GD.Print($"[game-ui] preview object on screen {asked.ScreenId}: "
                + $"{(liveWearer ? $"live entity 0x{asked.Entity:X8}" : $"0x{asked.ModelHash:X8}")} — "
                + $"{_previewObject.LastReport}"
                + (ok ? $"; {_previewObject.Measurement}" : " (panel left empty)"));
        }
        if (changed)
        {
            // A new model starts facing front, with no leftover turn.
            _previewYaw = PreviewStartYaw;
            _previewYawTarget = PreviewStartYaw;
        }
        if (ok && _previewObject.IsVisibleInTree())
        {
            // The right stick spins the model about the vertical, cubed for fine
            // steps near centre; a mouse drag over the object spins it too.
            float delta = (float)GetProcessDeltaTime();
            float stick = GameInput.RightStickX;
            // Degrees per second times seconds. Cubing keeps the sign of the stick: a half push
            // turns at 0.125 of the full rate, a full push at the full rate.
            _previewYawTarget += stick * stick * stick * PreviewStickDegreesPerSecond * delta;
            if (Engine_UiPointer.Canvas is Vector2 ownCanvas)
            {
                if (_previewDragX is float dragging)
                {
                    if (Input.IsMouseButtonPressed(MouseButton.Left))
                    {
                        // Each pixel dragged adds one degree to the target.
                        _previewYawTarget += ownCanvas.X - dragging;
                        _previewDragX = ownCanvas.X;
                    }
                    else
                    {
                        // Releasing the button ends the drag; the next press must start a new one.
                        _previewDragX = null;
                    }
                }
                else if (Engine_UiPointer.LeftPressed)
                {
                    // A press on the rotation ring or over the object starts a drag.
                    bool onObject = PreviewRingHas(ownCanvas) || _previewObject.CanvasBounds() is Rect2 b && b.Grow(20f).HasPoint(ownCanvas);
                    if (onObject)
                    {
                        Engine_UiPointer.TakeLeft();
                        _previewDragX = ownCanvas.X;
                    }
                }
            }
            // Ease the drawn yaw toward the target.
            _previewYaw += (_previewYawTarget - _previewYaw)
                * Mathf.Min(1f, PreviewEaseRate * delta);
            _previewObject.Spin(_previewYaw);
            // The spin log runs at most once a second, and only while the stick is off centre.
            if (stick != 0f && Time.GetTicksMsec() - _previewYawSaid > 1000)
            {
                _previewYawSaid = Time.GetTicksMsec();
                GD.Print($"[game-ui] preview spin: stick {stick:F2} target {_previewYawTarget:F0}° "
                    + $"yaw {_previewYaw:F0}° step {delta * 1000f:F0}ms");
            }
        }
    }

    /// <summary>The size of the first panel up the parent chain that has one.</summary>
    private static float PanelExtent(Node3D anchor)
    {
        // The walk starts at the anchor's parent and stops at the first ancestor that is not a
        // Node3D. It returns 0 when no panel is found.
        for (Node? node = anchor.GetParent(); node is Node3D; node = node.GetParent())
        {
            float size = 0f;
            PanelExtent(node, ref size);
            if (size > 0f)
            {
                return size;
            }
        }
        return 0f;
    }

    /// <summary>The larger canvas side of the widest shown quad under a node. Hidden subtrees and
    /// the preview object itself are no part of the panel.</summary>
    private static void PanelExtent(Node node, ref float size)
    {
        foreach (Node child in node.GetChildren())
        {
            if (child is Engine_UiPreviewObject || child is Node3D { Visible: false })
            {
                continue;
            }
            if (child is MeshInstance3D { Mesh: not null } quad)
            {
                Vector3 extent = (quad.GlobalTransform * quad.GetAabb()).Size;
                size = Mathf.Max(size, Mathf.Max(extent.X, extent.Y));
            }
            PanelExtent(child, ref size);
        }
    }

    private void ApplyMenuAvailability()
    {
        // Nothing is applied until both the menu and the front-end model exist.
        if (_menu != null && Fable2Bridge.GetFrontEndModel() is { } frontEnd)
        {
            Fable2FrontEndRoot.ApplyAvailability(_menu, frontEnd,
                HostBridge.GetSaveState(), HostBridge.GetLanguages());
            ApplySubtitlesEmphasis(null);
            _menuView?.Refresh();
        }
    }

    /// <summary>
    /// Fills the owned book of the screen up with the detail pages' values, unless
    /// the provider already filled it this frame.
    /// </summary>
    private void DriveOwnedScreenProvider()
    {
        // The flag is consumed on every call, so a provider fill holds off this fallback for one
        // frame only.
        bool filled = _providerFilledThisFrame;
        _providerFilledThisFrame = false;
        if (filled)
        {
            return;
        }
        uint screen = OwnedScreenId();
        // A change of screen drops the filled marker, so the new screen gets filled.
        if (screen != _providerFilledScreen)
        {
            _providerFilledScreen = 0;
        }
        if (screen == 0 || !Engine_UiDetailPages.Owns(screen))
        {
            return;
        }
        Engine_UiOwnedBook? book = _books.Book(screen);
        if (book == null || screen == _providerFilledScreen)
        {
            return;
        }
        Engine_UiScreenMenu? menu = _screenMenu;
        // The highlighted row is used only when the screen menu lists this same screen.
        var highlighted = menu != null && menu.ScreenId == screen ? menu.Script.Highlighted : null;
        // Only the options and the book's strings carry live data here; the hero, quest, crime,
        // map and slider arguments are default values.
        book.HostValues = Engine_UiDetailPages.Values(screen, highlighted, default(HostBridge.HeroVitals),
            default(HostBridge.HeroDerived), new List<HostBridge.CompletedQuest>(), default(HostBridge.CrimeScreen),
            default(HostBridge.WorldMapRegion), Fable2Bridge.GetOptions(), default(HostBridge.OptionSliders),
            book.Book?.Strings, false);
        book.HostActive = Engine_UiDetailPages.Active(screen, highlighted);
        book.HostOpacity = Engine_UiDetailPages.Opacities(screen, highlighted);
        book.HostTints = Engine_UiDetailPages.Tints(screen, highlighted);
        book.HostPositions = Engine_UiDetailPages.Positions(screen, default(HostBridge.OptionSliders),
            highlighted, default(HostBridge.HeroDerived));
    }

    /// <summary>
    /// The screen up right now: the pause snapshot's, else the co-op screen while it
    /// is the one showing.
    /// </summary>
    private uint OwnedScreenId()
    {
        // ScreenId zero and uint.MaxValue carry no screen.
        Engine_UiModel.PauseState? pause = HostBridge.GetPauseState();
        if (pause.HasValue
            && pause.Value.ScreenId != 0 && pause.Value.ScreenId != uint.MaxValue)
        {
            return pause.Value.ScreenId;
        }
        // The co-op screen has no pause snapshot; it names itself only while it is
        // the screen up.
        if (_showing != "coopscreen")
        {
            return 0;
        }
        return CoopScreenId;
    }

    /// <summary>
    /// Player two's X on the co-op screen toggles between their own hero and the
    /// henchman.
    /// </summary>
    private void DriveCoopHeroX()
    {
        uint screen = OwnedScreenId();
        // Under local co-op player two's own X counts. Online, the equip press counts only while
        // this side drives the right page.
        bool thisPress = CoopSession.LocalCoop ? Fable2Input.XTwoPressed
            : CoopDrivesRightPage && Fable2Input.MenuEquipPressed;
        if (screen == CoopScreenId && thisPress)
        {
            RequestCoopHeroBody(!Fable2PageProviders.CoopOwnHero);
            return;
        }
    }

    private void RequestCoopHeroBody(bool ownHero)
    {
        // Asking for the body already in place posts nothing.
        if (ownHero == Fable2PageProviders.CoopOwnHero)
        {
            return;
        }
        if (ownHero && !Fable2PageProviders.CoopHeroAvailable)
        {
            // A hero comes from a save, and none is there to come from yet.
            GD.Print("[game-ui] co-op X — no save chosen yet; the hero comes from the chosen save");
            return;
        }
        SetCoopHeroBody(ownHero);
    }

    private void SetCoopHeroBody(bool ownHero)
    {
        Fable2PageProviders.CoopOwnHero = ownHero;
        _coopHeroApplied = ownHero;
        _coopLiveSampling = false;
        // A pick marks player two's state for a fresh post.
        _coopStatePostedTwo = 0;
        string action = CoopHeroBodyAction(ownHero);
        _coopBodyPosted = action;
        _coopHeroPickedAt = Time.GetTicksMsec();
        // The restatement runs on the next tick rather than up to half a second later.
        _coopHeroRestate = 0;
        GD.Print($"[game-ui] co-op — player two to their "
               + $"{(ownHero ? "own hero" : "henchman")} ({action})");
        HostBridge.PostFrontEndAction(action);
    }

    /// <summary>
    /// The body a player is asking for: the hero their kit describes, or the
    /// henchman. A kit that never resolved can only ask for "auto".
    /// </summary>
    private static string CoopHeroBodyAction(bool ownHero)
    {
        // On the joiner this side's kit is Local; on the host, and outside a session, player two's
        // kit is Remote.
        CoopHeroKit.Kit mine = SessionRole == 2 ? CoopHeroKit.Local : CoopHeroKit.Remote;
        if (!ownHero)
        {
            return "CoopHeroBody:pickbox";
        }
        if (!mine.Known)
        {
            return "CoopHeroBody:auto";
        }
        return mine.Female ? "CoopHeroBody:female" : "CoopHeroBody:male";
    }

    /// <summary>
    /// The status line beside a hero's name on the co-op screen: whether this side's
    /// hero is sent or on its way, or how much of the peer's has arrived. Empty
    /// outside a networked session.
    /// </summary>
    private static string CoopHeroStatus(bool playerTwo)
    {
        uint role = SessionRole;
        if (role == 0 || CoopSession.LocalCoop)
        {
            return string.Empty;
        }
        // True for this side's own half of the screen.
        if (playerTwo == (role == 2))
        {
            if (CoopHeroKit.Local.Known)
            {
                return CoopHeroState.Delivered ? "Hero ready"
                    : "Sending hero to " + (playerTwo ? "player one" : "player two") + "…";
            }
            return playerTwo ? "Select a save to bring your hero" : string.Empty;
        }
        (int got, int of) = CoopHeroState.Receiving;
        // A non-zero total means fragments of the peer's hero are still arriving, so progress is
        // shown first.
        return of > 0
            ? $"Receiving hero… {got}/{of}"
            : CoopHeroKit.Remote.Known ? "Hero ready" : "Waiting for hero…";
    }

    /// <summary>1 for the host, 2 for the joiner, 0 outside a session.</summary>
    private static uint SessionRole => CoopSession.Side switch
    {
        CoopSession.Role.Host => 1,
        CoopSession.Role.Client => 2,
        _ => 0,
    };

    /// <summary>
    /// Starts the whole co-op hero exchange again: the remote body, the kit the
    /// save reader resolved, the chosen save, the posted versions and the peer's mods.
    /// </summary>
    private void ResetCoopHero(string why)
    {
        HostBridge.PostFrontEndAction("CoopHeroReset");
        // The exit state belongs to the session too.
        _coopPartnerWaiting = false;
        _coopExitUseTaken = 0;
        _coopExitRequestRestates = 0;
        Fable2PageProviders.CoopOwnHero = false;
        Fable2PageProviders.CoopHeroAvailable = false;
        Fable2PageProviders.CoopPlayerOneName = string.Empty;
        Fable2PageProviders.CoopPlayerTwoName = string.Empty;
        _coopHeroApplied = false;
        _coopLiveSampling = false;
        _coopBodyPosted = string.Empty;
        _localTwoBase64 = null;
        _coopHeroRestate = 0;
        _coopStatePostedOne = 0;
        _coopStatePostedTwo = 0;
        CoopHeroKit.ResetSession();
        CoopHeroState.Reset();
        ResetCoopMods();
        GD.Print($"[game-ui] co-op — {why}; remote hero, chosen save, own-hero bit, versions, acks and the peer's mods dropped");
    }

    /// <summary>
    /// Moves the hero kits and the co-op messages over the open co-op connection
    /// and restates this side's state every half second.
    /// </summary>
    private void DriveCoopHeroChannel(double delta)
    {
        CoopSession.Poll();
        // When several causes hold, the first is reported: peer gone, then session ended, then
        // side changed. Local co-op ending counts only when none of these hold.
        string? lost = _coopPhaseSeen == CoopSession.Phase.PeerJoined && CoopSession.State != CoopSession.Phase.PeerJoined
            ? "the peer is gone"
            : _coopPhaseSeen != CoopSession.Phase.Solo && CoopSession.State == CoopSession.Phase.Solo ? "the session ended"
            : _coopSideSeen != CoopSession.Side ? $"the side changed ({_coopSideSeen} → {CoopSession.Side})" : null;
        // Given the phase from the last tick, before _coopPhaseSeen is moved to the current one.
        TellCoopTransitions(_coopPhaseSeen);
        lost ??= _coopLocalHeroSeen && !CoopSession.LocalCoop ? "local co-op ended" : null;
        _coopLocalHeroSeen = CoopSession.LocalCoop;
        if (lost != null)
        {
            ResetCoopHero(lost);
        }
        _coopPhaseSeen = CoopSession.State;
        _coopSideSeen = CoopSession.Side;

        // The kits, names and availability are re-read every two seconds.
        _coopKitSample -= delta;
        // The countdown is in seconds; the block below runs at most once every two seconds.
        if (_coopKitSample <= 0)
        {
            _coopKitSample = CoopKitSampleSeconds;
            string? saveRoot = HostBridge.GetSaveRoot();
            // The host's save root wins; otherwise the earlier root is kept, and the app's save
            // directory is used only when none was ever set.
            CoopHeroKit.UserDataRoot = (saveRoot != null && saveRoot.Length > 0)
                ? saveRoot
                : CoopHeroKit.UserDataRoot ?? Engine_AppRoot.SaveDirectory;
            // Set only once; later passes keep the first lookup.
            CoopHeroKit.RecordName ??= recordId =>
            {
                Gdb.GdbMulti? db = Engine_UiInventorySource.Globals ?? Gdb.Engine_GameGdb.Database;
                return db != null && db.TryLookup(recordId, out Gdb.GdbCursor cursor) ? cursor.View.RecordName(cursor.Record) : string.Empty;
            };
            // The host and a side outside a session read the kit from the save. The joiner reads
            // the running hero only while in game, with its own hero picked, its kit known and a
            // hero entity present.
            if (SessionRole != 2)
            {
                CoopHeroKit.Sample(false);
            }
            else if (HostBridge.IsInGame && Fable2PageProviders.CoopOwnHero
                   && CoopHeroKit.Local is { Known: true }
                   && HostBridge.HeroEntityAddress() != 0)
            {
                // The joiner's body is their own hero, so the kit is sampled from
                // the running hero itself.
                if (!_coopLiveSampling)
                {
                    _coopLiveSampling = true;
                    GD.Print("[game-ui] co-op — the joiner's body is their own hero; sampling it live from here (appearance only)");
                }
                CoopHeroKit.Sample(true);
            }
            // Local 2-player: player two's kit comes from their own save and is
            // serialized as it would travel over the wire.
            if (CoopSession.LocalCoop && CoopHeroKit.SampleLocalPlayerTwo())
            {
                // The version is incremented before it is used, so the first one is 1;
                // PostHeroStates treats 0 as no record.
                _localTwoBase64 = Convert.ToBase64String(
                    CoopHeroState.Serialize(CoopHeroKit.Remote, ++_localTwoVersion));
                GD.Print($"[game-ui] local co-op — player two's hero read from their save (v{_localTwoVersion})");
                if (!Fable2PageProviders.CoopOwnHero)
                {
                    SetCoopHeroBody(ownHero: true);
                }
            }
            // The joiner falls back to the chosen save while the kit is unknown.
            if (SessionRole == 2
                && (CoopHeroKit.Local is not { Known: true } || CoopHeroKit.ChosenSaveRead))
            {
                CoopHeroKit.SampleChosenSave();
            }
            // The hero halves of the co-op screen: availability, status and names.
            if (CoopSession.LocalCoop)
            {
                Fable2PageProviders.CoopHeroAvailable = CoopHeroKit.Remote.Known;
            }
            else
            {
                // The host needs the joiner's kit to have arrived; the joiner needs its own kit
                // known and delivered.
                Fable2PageProviders.CoopHeroAvailable = SessionRole switch
                {
                    1 => CoopHeroKit.Remote.Known,
                    2 => CoopHeroKit.Local.Known && CoopHeroState.Delivered,
                    _ => false,
                };
            }
            Fable2PageProviders.CoopPlayerOneStatus = CoopHeroStatus(playerTwo: false);
            Fable2PageProviders.CoopPlayerTwoStatus = CoopHeroStatus(playerTwo: true);
            string localName = CoopHeroKit.LocalName;
            string partnerName = PartnerName();
            // On the joiner the partner is player one.
            bool localIsOne = SessionRole == 2;
            Fable2PageProviders.CoopPlayerOneName = localIsOne ? partnerName : localName;
            Fable2PageProviders.CoopPlayerTwoName = localIsOne ? localName : partnerName;
        }
        uint role = SessionRole;
        bool waiting = CoopSession.State is CoopSession.Phase.Hosting or CoopSession.Phase.PeerJoined;
        // Incoming messages are always drained; they are acted on only while hosting
        // or joined.
        while (true)
        {
            string? message = HostBridge.CoopReceive();
            if (message == null)
            {
                break;
            }
            // Messages are still taken off the channel here but dropped, so stale ones are not
            // acted on later.
            if (!waiting)
            {
                continue;
            }
            // The first handler that claims a message ends its handling, so the order of these
            // checks matters.
            if (HostBridge.PlayerStateReceive(message))
            {
                continue;
            }
            if (TakeConsentMessage(message))
            {
                continue;
            }
            if (TakeOpinionMessage(message))
            {
                continue;
            }
            if (TakeEstateMessage(message))
            {
                continue;
            }
            if (TakeWeatherMessage(message))
            {
                continue;
            }
            if (TakePropertyNoticeMessage(message))
            {
                continue;
            }
            // The partner's property repairs are posted for player two on the host.
            if (message == "property.repairall=")
            {
                // Only the host posts the partner's repairs, as player two's.
                if (!CoopSession.IsClient)
                {
                    HostBridge.PostFrontEndAction("Property:repairall:2");
                }
                continue;
            }
            if (message.StartsWith("property.repair=", StringComparison.Ordinal))
            {
                if (!CoopSession.IsClient)
                {
                    HostBridge.PostFrontEndAction(
                        "Property:repair:2:" + message["property.repair=".Length..]);
                }
                continue;
            }
            if (TakeCoopMods(message))
            {
                continue;
            }
            if (message.StartsWith("hs.frag=", StringComparison.Ordinal))
            {
                CoopHeroState.Receive(message);
                continue;
            }
            if (message.StartsWith("hs.ack=", StringComparison.Ordinal))
            {
                CoopHeroState.Acknowledge(message);
                continue;
            }
            if (message.StartsWith(CoopExitUsePrefix, StringComparison.Ordinal))
            {
                // The joiner's exit press: the host applies each sequence number once.
                string[] parts = message[CoopExitUsePrefix.Length..].Split(':');
                if (role == 1 && parts.Length == 4
                    && uint.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out uint seq)
                    && seq != _coopExitUseTaken)
                {
                    _coopExitUseTaken = seq;
                    HostBridge.PostFrontEndAction($"CoopExitUse:{parts[1]}:{parts[2]}:{parts[3]}");
                }
                continue;
            }
            if (message.StartsWith(CoopExitWaitingPrefix, StringComparison.Ordinal))
            {
                // The partner waiting at the exit: the note shows when waiting starts.
                bool waitingNow = message[CoopExitWaitingPrefix.Length..] == "1";
                if (waitingNow && !_coopPartnerWaiting)
                {
                    _boxes.InfoBoxEx(ExitRefusedBox, 5.0f, "Your partner is waiting for you at the exit.");
                }
                _coopPartnerWaiting = waitingNow;
                continue;
            }
            if (message.StartsWith("CoopHeroHeld:", StringComparison.Ordinal))
            {
                // The host's report of which entities each player holds; the joiner
                // passes it on to the game.
                if (role == 2)
                {
                    HostBridge.PostFrontEndAction(message);
                }
                continue;
            }
            if (message.StartsWith(CoopHeroStatePrefix, StringComparison.Ordinal))
            {
                bool ownHero = message[CoopHeroStatePrefix.Length..] == "1";
                // The host applies the joiner's pick only when it differs from the body already
                // applied.
                if (role == 1 && ownHero != _coopHeroApplied)
                {
                    // The joiner's pick is applied on the host.
                    SetCoopHeroBody(ownHero);
                }
                continue;
            }
        }
        CheckCoopMods(role);

        // The player states go to a standing peer only.
        string[] outgoing = HostBridge.PlayerStateOutgoing();
        if (CoopSession.PeerStanding)
        {
            foreach (string line in outgoing)
            {
                HostBridge.CoopSend(line);
            }
        }
        if (role == 0)
        {
            // Outside a session only the co-op screen restates this side's mods and kit.
            _coopHeroRestate -= delta;
            // Outside a session the countdown keeps running off the co-op screen, so the first
            // tick on that screen sends at once.
            if (_coopHeroRestate > 0 || OwnedScreenId() != CoopScreenId)
            {
                return;
            }
            _coopHeroRestate = CoopHeroRestateSeconds;
            SendCoopMods();
            CoopHeroState.Send(CoopHeroKit.Local, 0.5);
            return;
        }
        // A kit that resolved after the pick may state a different body; it is
        // restated once there is one to give.
        if (Fable2PageProviders.CoopOwnHero
            && CoopHeroBodyAction(true) != _coopBodyPosted)
        {
            GD.Print("[game-ui] co-op — player two's kit states a different body; restating it");
            SetCoopHeroBody(ownHero: true);
        }
        // The host restates while hosting even before a peer stands.
        if (CoopSession.PeerStanding
            || (role == 1 && CoopSession.State == CoopSession.Phase.Hosting))
        {
            _coopHeroRestate -= delta;
            if (_coopHeroRestate <= 0)
            {
                _coopHeroRestate = CoopHeroRestateSeconds;
                SendCoopMods();
                // Whether this side holds a partner at its exit.
                HostBridge.CoopSend(CoopExitWaitingPrefix
                                    + (Fable2Bridge.ExitWaiting() ? "1" : "0"));
                if (role == 2)
                {
                    // The joiner's exit press is repeated for six restates so a lost
                    // packet does not drop it; the host applies each sequence once.
                    (uint exitSeq, float exitX, float exitY, float exitZ) = Fable2Bridge.ExitRequest();
                    // A new press resets the count to six. At 0.5 s per restate that is about
                    // three seconds of repeats.
                    if (exitSeq != 0 && exitSeq != _coopExitRequestSeq)
                    {
                        _coopExitRequestSeq = exitSeq;
                        _coopExitRequestRestates = CoopExitRequestRestates;
                    }
                    if (_coopExitRequestRestates > 0)
                    {
                        _coopExitRequestRestates--;
                        // Invariant formatting keeps '.' as the decimal mark in any locale, so the
                        // ':' fields stay unambiguous; R keeps the full float value.
                        HostBridge.CoopSend(FormattableString.Invariant(
                            $"{CoopExitUsePrefix}{exitSeq}:{exitX:R}:{exitY:R}:{exitZ:R}"));
                    }
                }
                if (role == 2)
                {
                    HostBridge.CoopSend(CoopHeroStatePrefix
                                        + (Fable2PageProviders.CoopOwnHero ? "1" : "0"));
                }
                if (role == 1)
                {
                    // The host reports which entities each player holds.
                    for (uint player = 1; player <= 2; player++)
                    {
                        if (Fable2Bridge.CoopHeldUids(player) is { } held)
                        {
                            // Each held id is written as 16 hex digits.
                            HostBridge.CoopSend(string.Create(
                                System.Globalization.CultureInfo.InvariantCulture,
                                $"CoopHeroHeld:{player}:{held.Item1:X16},{held.Item2:X16}"));
                        }
                        else if (player == 2 && Fable2PageProviders.CoopOwnHero)
                        {
                            // Player two's held ids still missing are logged every
                            // five seconds.
                            if ((_coopHeldUnanswered += 0.5) >= 5)
                            {
                                _coopHeldUnanswered = 0;
                                (uint host, uint client) = HostBridge.CoopPlayerEntities();
                                GD.Print($"[game-ui] co-op — player two's held ids are unanswered by the bridge "
                                       + $"(player entities one 0x{host:X8}, two 0x{client:X8})");
                            }
                        }
                    }
                }
                CoopHeroState.Send(CoopHeroKit.Local, 0.5);
                // The kit is sent before the records are posted and before the received record is
                // acknowledged.
                PostHeroStates(role);
                AckHeroState();
            }
        }
    }

    /// <summary>
    /// Posts both kits to the game as HeroState actions once their records are current.
    /// </summary>
    private void PostHeroStates(uint role)
    {
        // Player two's record: the local save's kit under local co-op, the received
        // record on the host, this side's own record on the joiner.
        if (Fable2PageProviders.CoopOwnHero)
        {
            string? remoteBase64;
            uint remoteVersion;
            bool remoteKnown;
            if (CoopSession.LocalCoop)
            {
                remoteVersion = _localTwoVersion;
                remoteBase64 = _localTwoBase64;
                remoteKnown = CoopHeroKit.Remote.Known;
            }
            else if (role == 1)
            {
                remoteVersion = CoopHeroState.ReceivedVersion;
                remoteBase64 = CoopHeroState.ReceivedBase64;
                remoteKnown = CoopHeroKit.Remote.Known;
            }
            else
            {
                remoteVersion = CoopHeroState.Version;
                remoteBase64 = CoopHeroState.LocalBase64;
                remoteKnown = CoopHeroKit.Local.Known;
            }
            // Each version is posted at most once. Version 0 and an unknown kit post nothing.
            if (remoteKnown && remoteVersion != 0 && remoteVersion != _coopStatePostedTwo
                && remoteBase64 is { } remoteState)
            {
                _coopStatePostedTwo = remoteVersion;
                HostBridge.PostFrontEndAction("HeroState:2:" + remoteState);
                GD.Print($"[game-ui] co-op — HeroState v{remoteVersion} posted for player two "
                       + $"({(role == 1 ? "the joiner's record" : "own record")})");
            }
        }
        // Player one's record is the host's, posted on the joiner.
        if (role == 2)
        {
            // The is var pattern always matches; it only names the version for the checks that
            // follow.
            if (CoopHeroKit.Remote.Known && CoopHeroState.ReceivedVersion is var heroOneVersion
                && heroOneVersion != 0 && heroOneVersion != _coopStatePostedOne
                && CoopHeroState.ReceivedBase64 is { } heroOne)
            {
                _coopStatePostedOne = heroOneVersion;
                HostBridge.PostFrontEndAction("HeroState:1:" + heroOne);
                GD.Print($"[game-ui] co-op — HeroState v{heroOneVersion} posted for player one (the host's record)");
            }
        }
    }

    /// <summary>
    /// Confirms the received record to the peer while it is unconfirmed or a
    /// confirmation is due again.
    /// </summary>
    private static void AckHeroState()
    {
        uint version = CoopHeroState.ReceivedVersion;
        // A confirmation goes out when the received version has not been confirmed yet, or when
        // one is due again.
        if (version != 0 && (CoopHeroState.AckedToPeer != version || CoopHeroState.AckDue))
        {
            CoopHeroState.SendAck();
        }
    }

}
