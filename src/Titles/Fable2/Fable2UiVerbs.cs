using System;
using System.Collections.Generic;
using Peldelix.Host;
using Peldelix.Ui;

namespace Peldelix.Titles.Fable2;

/// Fable 2's mechanical verbs (CONTEXT.md: Command surface): the `Command` strings its
/// sheets (ui/*.json) and logic (fable2.logic.json) use, handled by the engine's command
/// set, their documentation the front-end (CONTEXT.md: Player guide) reads.
public static class Fable2UiVerbs
{
    /// The documented verbs (CONTEXT.md: Command surface): the authoring table those
    /// sheets and the logic use, and what the front-end (CONTEXT.md: Player guide) lists.
    public static readonly Engine_UiVerb Inventory = new(
        "Inventory:",
        "Inventory:<op>:<record>",
        "an inventory operation on the simulation (use, equip, gift...), run on the guest's tick",
        Engine_UiVerbs.Anywhere,
        "game");

    public static readonly Engine_UiVerb Quest = new(
        "Quest:",
        "Quest:select:<record>",
        "makes a quest primary through the world map's own answer",
        Engine_UiVerbs.Anywhere,
        "game");

    public static readonly Engine_UiVerb Sale = new(
        "Sale:",
        "Sale:<...>",
        "a world-map sale row's answer",
        Engine_UiVerbs.Anywhere,
        "game");

    public static readonly Engine_UiVerb Ability = new(
        "Ability:",
        "Ability:learn|unlearn:<1..14>",
        "buys one level of an ability through the guest's own purchase, or gives one back through its own unlearn (the row's Y asks first)",
        Engine_UiVerbs.Anywhere,
        "game");

    public static readonly Engine_UiVerb Furniture = new(
        "Furniture:",
        "Furniture:upgrade:<level>",
        "upgrades the targeted furniture to a level through the furniture screen's own transaction (unlock card, value, properties)",
        Engine_UiVerbs.Anywhere,
        "game");

    public static readonly Engine_UiVerb Shop = new(
        "Shop:",
        "Shop:buy|sell:<ticket>",
        "a shop row's transaction: the row pushed at the shop screen's own handler by its ticket (30 buys, 31 sells), which asks its own confirm",
        Engine_UiVerbs.Anywhere,
        "game");

    public static readonly Engine_UiVerb PropertyRepair = new(
        "PropertyRepair:",
        "PropertyRepair:<uid>",
        "confirms and repairs a property for the menu's player",
        Engine_UiVerbs.Anywhere,
        "game");

    /// <summary>
    /// This prefix has no trailing colon, and "PropertyRepair:" has one. That colon keeps
    /// "PropertyRepairAll" from matching the single-property verb.
    /// </summary>
    public static readonly Engine_UiVerb PropertyRepairAll = new(
        "PropertyRepairAll",
        "PropertyRepairAll",
        "repairs every property",
        Engine_UiVerbs.Anywhere,
        "game");

    public static readonly Engine_UiVerb Partner = new(
        "Partner:",
        "Partner:<...>",
        "a property partnership row's answer",
        Engine_UiVerbs.Anywhere,
        "game");

    /// <summary>
    /// The prefix includes the op, so only buy commands reach this verb.
    /// </summary>
    public static readonly Engine_UiVerb ModBuy = new(
        "Mod:buy:",
        "Mod:buy:<ability>",
        "buys a level of a mod ability (ui/abilities.json) for the row's player: the engine's purchase",
        Engine_UiVerbs.Anywhere,
        "game");

    /// <summary>
    /// The four Pause verbs are limited to PauseOnly; the other verbs are Anywhere, apart from the
    /// minigame confirm.
    /// </summary>
    public static readonly Engine_UiVerb PauseTab = new(
        "PauseTab:",
        "PauseTab:<tab>",
        "opens a pause tab through the guest's tab lever (2 map .. 8 options)",
        Engine_UiVerbs.PauseOnly,
        "game");

    public static readonly Engine_UiVerb PauseSaving = new(
        "PauseSaving:",
        "PauseSaving:<0|1|2>",
        "the guest's saving answer: 0 save and continue, 1 save and quit, 2 quit without saving",
        Engine_UiVerbs.PauseOnly,
        "game");

    public static readonly Engine_UiVerb PauseQuit = new(
        "PauseQuit:",
        "PauseQuit:<1|2>",
        "the saving answer, then leaves the app when the guest reaches its title",
        Engine_UiVerbs.PauseOnly,
        "game");

    public static readonly Engine_UiVerb PauseCoop = new(
        "PauseCoop:",
        "PauseCoop:<leave|kick>",
        "player two leaves the co-op game, or the online host kicks them",
        Engine_UiVerbs.PauseOnly,
        "game");

    public static readonly Engine_UiVerb PauseOwned = new(
        "PauseOwned:",
        "PauseOwned:<id>",
        "the old spelling of Screen:open:<id>",
        Engine_UiVerbs.Anywhere,
        "game");

    /// The command the minigame tally's confirm press answers to (CONTEXT.md: Minigame confirm).
    public const string MiniGameConfirmCommand = "minigame:confirm";

    /// <summary>
    /// The command takes no argument, so the prefix and the usage are the same string. It is scoped
    /// to GuestScreen.
    /// </summary>
    public static readonly Engine_UiVerb MiniGameConfirm = new(
        MiniGameConfirmCommand,
        MiniGameConfirmCommand,
        "A on the minigame tally: its rows finish counting, and the press goes on to the tally's own handler, which closes it once its rows have",
        Engine_UiVerbs.GuestScreen,
        "game");

    /// Every verb (CONTEXT.md: Command surface).
    public static readonly IReadOnlyList<Engine_UiVerb> All =
    [
        Inventory, Quest, Sale, Ability, Furniture, Shop, PropertyRepair, PropertyRepairAll, Partner, ModBuy,
        PauseTab, PauseSaving, PauseQuit, PauseCoop, PauseOwned, MiniGameConfirm
    ];

    /// Registers the mechanical verbs with the engine's command set (CONTEXT.md:
    /// Command surface): each resolves its row's Command string to the simulation work it
    /// names, or hands it to the front-end (CONTEXT.md: Player guide).
    public static void RegisterHandlers(Engine_UiCommandSet set)
    {
        // Only inventory commands get local handling first. The other front-end verbs below post
        // the whole command unchanged and report Done, so malformed arguments are never refused
        // here.
        set.Register(Inventory, static (_, context) => RunInventoryCommand(context.Command));

        set.Register(Quest, static (_, context) => { HostBridge.PostFrontEndAction(context.Command); return Engine_UiCommandResult.Done; });

        set.Register(Sale, static (_, context) => { HostBridge.PostFrontEndAction(context.Command); return Engine_UiCommandResult.Done; });

        set.Register(Ability, static (_, context) => { HostBridge.PostFrontEndAction(context.Command); return Engine_UiCommandResult.Done; });

        set.Register(Furniture, static (_, context) => { HostBridge.PostFrontEndAction(context.Command); return Engine_UiCommandResult.Done; });

        set.Register(Shop, (_, context) =>
        {
            // Everything after the five-character "Shop:" prefix, e.g. "buy:42" for "Shop:buy:42".
            string rest = context.Command["Shop:".Length..];
            int colon = rest.IndexOf(':');
            string verb = colon > 0 ? rest[..colon] : string.Empty;
            // Refuses when the colon is missing or first (empty verb), when the verb is neither
            // buy nor sell, or when the ticket is not an unsigned number (signs, words and values
            // past uint overflow all fail) or is 0. "Shop:buy:42" passes with ticket 42.
            if ((verb != "buy" && verb != "sell") || !uint.TryParse(rest[(colon + 1)..], out uint ticket) || ticket == 0)
            {
                return Engine_UiCommandResult.Refused($"'{context.Command}' names no buy|sell ticket");
            }

            // The row's own event type when it carries one, else the shop's (30 buy, 31 sell).
            Engine_UiSource.Current.MenuEvent(context.Row,
                context.RowEventType != 0 ? context.RowEventType : (verb == "buy" ? 30 : 31), ticket);
            return Engine_UiCommandResult.Done;
        });

        // The three property verbs share one runner, which receives the whole command string.
        set.Register(PropertyRepair, static (_, context) =>
            Engine_UiCommandResult.From(Engine_UiPropertySource.Run(context.Command), $"'{context.Command}' names no property"));

        set.Register(PropertyRepairAll, static (_, context) =>
            Engine_UiCommandResult.From(Engine_UiPropertySource.Run(context.Command), $"'{context.Command}' names no property"));

        set.Register(Partner, static (_, context) =>
            Engine_UiCommandResult.From(Engine_UiPropertySource.Run(context.Command), $"'{context.Command}' names no property"));

        // The engine's mod ability purchase for the row's player.
        set.Register(ModBuy, static (_, context) =>
            Engine_UiCommandResult.From(Engine_UiModAbilities.Buy(context.Command, context.Player),
                "names no ability"));
    }

    /// The inventory rows' own plumbing (CONTEXT.md: Command surface): the select commands
    /// mark an item for the dye and augment flows, the augment commands record both sides'
    /// names, a co-op client's equip sets its own weapon, and everything else is posted to
    /// the front-end through HostBridge.PostFrontEndAction.
    private static Engine_UiCommandResult RunInventoryCommand(string command)
    {
        // The three select branches each return Done whether or not the uid parses. Select
        // commands are therefore never posted to the front-end, and a bad uid is ignored rather
        // than refused.
        if (command.StartsWith("Inventory:dyeselect:", StringComparison.Ordinal))
        {
            // Marks the item with its uid for the dye flow (CONTEXT.md: Augmenting and dyeing).
            if (uint.TryParse(command["Inventory:dyeselect:".Length..], out uint dyeTarget))
            {
                Engine_UiDyeFlow.Begin(dyeTarget);
            }

            return Engine_UiCommandResult.Done;
        }

        if (command.StartsWith("Inventory:augmentselect:", StringComparison.Ordinal))
        {
            // Marks the item with its uid for the augment flow (CONTEXT.md: Augmenting and dyeing).
            if (uint.TryParse(command["Inventory:augmentselect:".Length..], out uint augmentTarget))
            {
                Engine_UiAugmentFlow.Begin(augmentTarget);
            }

            return Engine_UiCommandResult.Done;
        }

        // The prefix differs from "Inventory:augmentremove:" at the character after "remove", so
        // neither branch catches the other's commands.
        if (command.StartsWith("Inventory:augmentremoverselect:", StringComparison.Ordinal))
        {
            // The same marking, for the augment remover flow.
            if (uint.TryParse(command["Inventory:augmentremoverselect:".Length..], out uint removeTarget))
            {
                Engine_UiAugmentFlow.BeginRemove(removeTarget);
            }

            return Engine_UiCommandResult.Done;
        }

        if (command.StartsWith("Inventory:augment:", StringComparison.Ordinal)
            || command.StartsWith("Inventory:augmentremove:", StringComparison.Ordinal))
        {
            // Records the two sides' displayed names for the augment flow; the command
            // itself still goes on to the front-end below.
            string[] ends = command[(command.IndexOf(':', "Inventory:".Length) + 1)..].Split(':');

            // Anything but exactly two unsigned numbers leaves the recorded names as they were,
            // but the command is still posted below.
            if (ends.Length == 2 && uint.TryParse(ends[0], out uint gemUid) && uint.TryParse(ends[1], out uint targetUid))
            {
                Engine_UiAugmentFlow.Names = (Engine_UiInventorySource.LabelFor(gemUid),
                    Engine_UiInventorySource.LabelFor(targetUid));
            }
        }

        // The checks run in order, so SetLocalWeapon is only called for a co-op client with a
        // parseable uid. When it returns true, the command is not posted. Otherwise it falls
        // through to the front-end like any other inventory command.
        if (CoopSession.IsClient && command.StartsWith("Inventory:equip:", StringComparison.Ordinal)
            && uint.TryParse(command["Inventory:equip:".Length..], out uint equipUid)
            && CoopHeroKit.SetLocalWeapon(equipUid, Engine_UiInventorySource.WeaponClassOf(equipUid)))
        {
            return Engine_UiCommandResult.Done;
        }

        HostBridge.PostFrontEndAction(command);
        return Engine_UiCommandResult.Done;
    }
}
