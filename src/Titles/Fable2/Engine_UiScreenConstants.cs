/*
 * Holds fixed names shared by the front-end and ability screens: scene paths for the front-end
 * pages, the ability icon folder, and the list of will abilities.
 */
namespace Peldelix.Titles.Fable2;

public static class Engine_UiScreenConstants
{
    public const string FrontEndPageNavPath = "Scene.Layer.pagenav";
    public const string WillIconFolder = @"art\gui\wheelicons\abilities\";
    /// <summary>
    /// Numbering starts at 1, and Count follows the last real page.
    /// </summary>
    public enum FrontEndPage {PressStart=1,Title,NewGame,LoadGame,Option,Multiplayer,Debug,Count}
    /// <summary>
    /// PressStart, Title and Count have no layer path and return null.
    /// </summary>
    public static string? FrontEndPagePath(FrontEndPage page)=>page switch
    {
        FrontEndPage.NewGame=>"Scene.Layer.newgame",
        FrontEndPage.LoadGame=>"Scene.Layer.loadgame",
        FrontEndPage.Option=>"Scene.Layer.options",
        FrontEndPage.Multiplayer=>"Scene.Layer.multiplayer",
        FrontEndPage.Debug=>"Scene.Layer.debug",
        _=>null
    };
    /// <summary>
    /// Each entry pairs an icon name with a localisation key. All eight keys name level 06 of their
    /// ability.
    /// </summary>
    public static readonly (string Icon,string Name)[] Wills=
    [("will_shock","GUI_SCREEN_ABILITIES_WILL_LIGHTNING_NAME_LEVEL_06"),("will_blast","GUI_SCREEN_ABILITIES_WILL_FIREBALL_NAME_LEVEL_06"),("icon_will_time_control","GUI_SCREEN_ABILITIES_WILL_SLOWTIME_NAME_LEVEL_06"),("will_sword_of_damocles","GUI_SCREEN_ABILITIES_WILL_SWORDS_NAME_LEVEL_06"),("will_vortex","GUI_SCREEN_ABILITIES_WILL_VORTEX_NAME_LEVEL_06"),("will_chaos","GUI_SCREEN_ABILITIES_WILL_CHAOS_NAME_LEVEL_06"),("will_force_push","GUI_SCREEN_ABILITIES_WILL_FORCE_PUSH_NAME_LEVEL_06"),("will_dead_rising","GUI_SCREEN_ABILITIES_WILL_DEAD_RISING_NAME_LEVEL_06")];
}
