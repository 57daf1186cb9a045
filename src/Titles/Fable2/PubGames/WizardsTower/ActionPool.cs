namespace Peldelix.Titles.Fable2.PubGames.WizardsTower;

/// Pool of one action type, filled by Preallocate: GetFromArray hands out the
/// next free action, growing the pool when none is free; Deallocate destroys
/// every pooled action.
public static class ActionPool<T> where T : Action, new()
{
    /// <summary>
    /// Static per closed generic type, so each action type has its own pool.
    /// </summary>
    private static readonly List<T> Preallocated = [];
    private static int _lastUsed;

    static ActionPool()
    {
        // Runs when the pool type is first touched, registering its Deallocate with Action.
        Action.Register(Deallocate);
    }

    public static void Preallocate(int size)
    {
        // Only grows; a size at or below the current count does nothing.
        while (Preallocated.Count < size)
        {
            var preallocate = new T();
            preallocate.InUse = false;
            Preallocated.Add(preallocate);
        }
    }

    public static void Deallocate()
    {
        foreach (var preallocate in Preallocated)
        {
            // Every pooled action is destroyed, in use or not.
            preallocate.Destroy();
        }

        Preallocated.Clear();
        _lastUsed = 0;
    }

    public static T GetFromArray()
    {
        for (var i = 0; i < Preallocated.Count; i++)
        {
            // The search wraps from the last handed-out slot: with 4 actions and _lastUsed 2 it
            // checks 2, 3, 0, 1.
            var index = (_lastUsed + i) % Preallocated.Count;
            if (Preallocated[index].InUse)
            {
                continue;
            }

            Preallocated[index].InUse = true;
            _lastUsed = index;
            return Preallocated[index];
        }

        // Every action is in use, or the pool is empty: a new one joins the pool already marked in
        // use.
        T preallocate = new();
        preallocate.InUse = true;
        Preallocated.Add(preallocate);
        _lastUsed = Preallocated.Count - 1;
        return preallocate;
    }
}
