namespace Peldelix.Ui;

/// <summary>
/// Names for the values the host's bridge reads back as plain numbers.
/// </summary>
public static class Engine_UiRead
{
    /// <summary>
    /// The co-op session role the bridge reports: 0 outside a session, 1 for the host, 2 for the
    /// joiner.
    /// </summary>
    public enum CoopRole : uint
    {
        None = 0,
        Server = 1,
        Client = 2,
    }
}
