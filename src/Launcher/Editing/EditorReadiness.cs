/*
 * Editor readiness states; NoGame is the zero member and so the default.
 */
namespace Peldelix.Launcher.Editing;

public enum EditorReadiness
{
    NoGame,
    NoSdk,
    NoEditor,
    NoDotnet,
    Ready,
}
