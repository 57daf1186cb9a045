namespace Peldelix.Ui;

/// <summary>
/// Callers use NotOurs to tell "no verb answers this" apart from a verb that declined, so they may
/// pass the command on elsewhere.
/// </summary>
public enum Engine_UiCommandOutcome
{
    // NotOurs - no verb answers the command, so the caller may ask elsewhere (the default, 0);
    // Done - the handler ran; Refused - it declined, with a reason
    NotOurs,
    Done,
    Refused
}

/// <summary>Where a command runs: the list and row it came from, and who pressed it</summary>
public readonly record struct Engine_UiCommandContext(
    Engine_UiCommandList List,
    string               Menu   = "",
    string               Row    = "",
    int                  Player = 0,
    string               Mod    = "")
{
    /// <summary>
    /// Callers need not fill Command: Run always sets it to the full command string before calling
    /// the handler.
    /// </summary>
    public string                  Command      { get; init; } = string.Empty;
    public Engine_FrontEndMenuView View         { get; init; }
    public string                  RowCommand   { get; init; } = string.Empty;
    public string                  Button       { get; init; } = string.Empty;
    public int                     RowEventType { get; init; }
    public uint                    RowId        { get; init; }
}

/// <summary>A handler's answer: did it run, and why not if not</summary>
public readonly record struct Engine_UiCommandResult(
    Engine_UiCommandOutcome Outcome,
    string              Message = "")
{
    /// <summary>
    /// Done and NotOurs carry no message, so one shared value serves every return; only Refused
    /// carries a reason.
    /// </summary>
    public static readonly Engine_UiCommandResult Done    = new(Engine_UiCommandOutcome.Done,    "");
    public static readonly Engine_UiCommandResult NotOurs = new(Engine_UiCommandOutcome.NotOurs, "");

    public static Engine_UiCommandResult Refused(string why) =>
        new(Engine_UiCommandOutcome.Refused, why);

    /// <summary>The two-value shape a runner naturally has: did it run, and why not if not</summary>
    public static Engine_UiCommandResult From(bool ran, string why) =>
        ran ? Done : Refused(why);
}
