using Peldelix.Titles.Fable2;
using Peldelix.Ui;
using Xunit;

namespace Peldelix.Tests;

// The Fable 2 front end's root menu, and the co-op hero kit sent to the partner.
public class Fable2FrontEndTests
{
    // The front end's root menu: Load Game follows the saves, Language the game's languages, and
    // New Game is refused without a profile or at the save limit.
    [Fact]
    public void FrontEndRootFollowsTheSavesAndLanguagesAndGuardsNewGame()
    {
        var menu = new Engine_FrontEndMenu();
        var newGame = new Engine_UiExpandableMenu.Item("New Game", "GUI_NEW_GAME") { Opens = Fable2FrontEndRoot.HeroCardScreen };
        menu.Add(newGame);
        menu.Add(new Engine_UiExpandableMenu.Item("Load Game", "GUI_LOAD_GAME"));
        menu.Add(new Engine_UiExpandableMenu.Item("Language", "GUI_LANGUAGE"));
        // Signed in, one language, no saves yet.
        var model = new Engine_UiModel.FrontEndModel(true, 0, 1, 0, false, true, 0, 0, true, 0, 0);

        Fable2FrontEndRoot.ApplyAvailability(menu, model, new Engine_UiModel.SaveState(true, 0, 6));
        Assert.Equal(new[] { "New Game" }, menu.Visible.Select(row => row.Name));
        Assert.Equal((true, (string?)null), Fable2FrontEndRoot.OpenGuard(menu, newGame));

        var languages = new[] { new Engine_UiModel.Language(0, "English", true), new Engine_UiModel.Language(1, "Deutsch", false) };
        Fable2FrontEndRoot.ApplyAvailability(menu, model with { LanguageCount = 2 }, new Engine_UiModel.SaveState(true, 6, 6), languages);
        Assert.Equal(new[] { "New Game", "Load Game", "Language" }, menu.Visible.Select(row => row.Name));
        Assert.Equal(new[] { "Language:0", "Language:1" }, menu.Find("Language").Children.Select(row => row.Command));
        Assert.True(menu.Find("Language").Children[0].Emphasised);
        Assert.Equal((true, Fable2FrontEndRoot.SaveLimitWarning), Fable2FrontEndRoot.OpenGuard(menu, newGame));

        // Signed out: nothing to load, and the sign-in warning comes before the save limit.
        Fable2FrontEndRoot.ApplyAvailability(menu, model, new Engine_UiModel.SaveState(false, 6, 6));
        Assert.False(menu.Find("Load Game").Available);
        Assert.Equal((true, Fable2FrontEndRoot.NoProfileWarning), Fable2FrontEndRoot.OpenGuard(menu, newGame));
        Assert.Equal((false, (string?)null), Fable2FrontEndRoot.OpenGuard(menu, menu.Find("Language")));
    }

    // The co-op hero kit as it is packed for the partner and unpacked on the other side.
    [Fact]
    public void CoopHeroKitPackedForThePartnerUnpacksToTheSameHero()
    {
        var kit = new CoopHeroKit.Kit(Known: true, Female: true, Morality: 0.25f, Purity: -0.5f, Renown: 1200,
            Strength: 3f, Skill: 2f, Will: 1f, AbilityLevels: new[] { 1, 2, 3 }, Worn: new uint[] { 0xA1, 0xB2 },
            Inventory: new[] { (0xC3u, 5) }, Name: "Sparrow", Money: 777,
            Experience: new[] { 10f }, TotalExperience: new[] { 20f }, Face: 0xD4, Fat: 0.1f, Height: 0.2f, Tan: 0.3f,
            MeleeId: 0xE5, RangedId: 0xF6, DogDefinition: 0x99, DogSearching: 2, DogCombat: 3,
            DogTricks: new[] { "sit" }, DogWorn: new uint[] { 0x77 }, DogName: "Rex",
            WornDyes: new[] { new Fable2Bridge.WornDye(0xA1, new Fable2Bridge.SlotDye(1, 2, 3, 0.5f), null) },
            Scars: new[] { new Fable2Bridge.Scar(4, 0x55, true) });

        byte[] payload = CoopHeroState.Serialize(kit, 9);
        (CoopHeroKit.Kit back, uint version) = CoopHeroState.Deserialize(payload)!.Value;

        Assert.Equal(9u, version);
        Assert.Equal((true, true, "Sparrow", 777, 1200), (back.Known, back.Female, back.Name, back.Money, back.Renown));
        Assert.Equal((0.25f, -0.5f, 3f, 2f, 1f), (back.Morality, back.Purity, back.Strength, back.Skill, back.Will));
        Assert.Equal((0xD4u, 0.1f, 0.2f, 0.3f, 0xE5u, 0xF6u), (back.Face, back.Fat, back.Height, back.Tan, back.MeleeId, back.RangedId));
        Assert.Equal(kit.AbilityLevels, back.AbilityLevels);
        Assert.Equal(kit.Worn, back.Worn);
        Assert.Equal(kit.Inventory, back.Inventory);
        Assert.Equal(kit.Experience, back.Experience);
        Assert.Equal(kit.TotalExperience, back.TotalExperience);
        Assert.Equal((0x99u, 2, 3, "Rex"), (back.DogDefinition, back.DogSearching, back.DogCombat, back.DogName));
        Assert.Equal(kit.DogTricks, back.DogTricks);
        Assert.Equal(kit.DogWorn, back.DogWorn);
        Assert.Equal(kit.WornDyes, back.WornDyes);
        Assert.Equal(kit.Scars, back.Scars);

        // A copy cut inside its fields, or under another magic, is no kit.
        Assert.Null(CoopHeroState.Deserialize(payload[..40]));
        payload[0] ^= 0xFF;
        Assert.Null(CoopHeroState.Deserialize(payload));
    }

    // A partner's copy that ends inside the hero's name is no kit, not a throw.
    [Fact]
    public void CoopHeroKitCutInsideTheNameIsNoKit()
    {
        var payload = new List<byte>();
        payload.AddRange(BitConverter.GetBytes(CoopHeroState.Magic));
        payload.AddRange(BitConverter.GetBytes(9u));
        // Flags, then a name length of 7 with only two of its bytes sent.
        payload.AddRange(new byte[] { 0, 7, (byte)'S', (byte)'p' });

        Assert.Null(CoopHeroState.Deserialize(payload.ToArray()));
    }
}
