using Godot;
using Peldelix.AndroidRuntime;
using Peldelix.Game;
using Peldelix.Host;
using Peldelix.Ui;

namespace Peldelix.Titles.Fable2
{
    public partial class GameUi : Node, IAndroidMenuPrebuild, IGameTitleUi
    {
    }
}
