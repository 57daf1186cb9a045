namespace Peldelix.Ui;

using System.Collections.Concurrent;
using System.Numerics;
using Peldelix.Titles.Fable2.PubGames;
using Peldelix.Titles.Fable2.PubGames.Framework;

// IEvaluatedExpressionHud
public interface IEvaluatedExpressionHud {
    Engine_HudValues Values { get; }
    /// <summary>
    /// ExpressionPip below may be null, so readers check it before using its binding and degrees.
    /// </summary>
    int ExpressionBand { get; set; }
    (string Binding, float Degrees)? ExpressionPip { get; set; }
    float PipLastPosition { get; set; }
    ulong PipLastUsec { get; set; }
    float PipDrawn { get; set; }
}
