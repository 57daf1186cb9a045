using System.Collections.Generic;
using Godot;
using Peldelix.Core;

namespace Peldelix.Ui;

// The menu's registry of page providers: a page supplies its text and channel states by name. The host box
// and data pages ship here; further pages register at run time and never replace a shipped one.
public static class Engine_UiPageProviders
{
    public const string HostBox = "hostbox";
    public const string Data = "data";

    private static readonly Dictionary<string, Engine_UiPageProvider> Registry = new()
    {
        [HostBox] = new HostBoxProvider(),
        [Data] = new Engine_UiDataPage(),
    };

    // The shipped pages: never overwritten by Register, listed by ShippedNames in registration order.
    private static readonly HashSet<string> Shipped = new() { HostBox, Data };
    private static readonly List<string> ShippedOrder = new() { HostBox, Data };
    /// <summary>
    /// The names are copied under the lock, so the caller gets its own array that later
    /// registrations don't change.
    /// </summary>
    public static string[] ShippedNames { get { Engine_TitleGame.EnsureInstalled(); lock (Registry) return ShippedOrder.ToArray(); } }

    public static Engine_UiPageProvider Find(string name)
    {
        Engine_TitleGame.EnsureInstalled();
        lock (Registry)
            return name.Length != 0 && Registry.TryGetValue(name, out var provider) ? provider : null;
    }

    public static bool Register(string name, Engine_UiPageProvider provider)
    {
        Engine_TitleGame.EnsureInstalled();
        lock (Registry)
        {
            if (name.Length == 0 || Shipped.Contains(name)) return false; // shipped pages are never overwritten
            // A name that isn't shipped can be registered again, and the last provider registered
            // replaces the earlier one.
            Registry[name] = provider;
            return true;
        }
    }

    // Installs a shipped page: it joins the protected set and the shipped listing.
    public static void RegisterShipped(string name, Engine_UiPageProvider provider)
    {
        lock (Registry)
        {
            Registry[name] = provider;
            // Installing a shipped name again swaps its provider but keeps its first place in the
            // listing.
            if (Shipped.Add(name)) ShippedOrder.Add(name);
        }
    }

    /// <summary>
    /// This is a snapshot of the keys taken under the lock, so it can be enumerated while other
    /// callers register pages.
    /// </summary>
    public static IEnumerable<string> Names { get { Engine_TitleGame.EnsureInstalled(); lock (Registry) return new List<string>(Registry.Keys); } }

    // Shared empty maps for pages that supply nothing on a channel.
    public static readonly IReadOnlyDictionary<string, string> NoValues = new Dictionary<string, string>();
    public static readonly IReadOnlyDictionary<string, uint> NoTextures = new Dictionary<string, uint>();
    public static readonly IReadOnlyDictionary<string, bool> NoActive = new Dictionary<string, bool>();
    public static readonly IReadOnlyDictionary<string, float> NoOpacities = new Dictionary<string, float>();
    public static readonly IReadOnlyDictionary<string, float> NoRotations = new Dictionary<string, float>();
    public static readonly IReadOnlyDictionary<string, Godot.Vector3> NoPositions = new Dictionary<string, Godot.Vector3>();
    public static readonly IReadOnlyDictionary<string, Godot.Color> NoTints = new Dictionary<string, Godot.Color>();
    public static readonly IReadOnlyDictionary<string, int> NoSlides = new Dictionary<string, int>();

    private sealed class HostBoxProvider : Engine_UiPageProvider
    {
        /// <summary>
        /// Both channels are read from the page's row.
        /// </summary>
        public IReadOnlyDictionary<string, string> Values(in Engine_UiPageContext page) => Engine_UiHostBoxPage.Values(page.Row);
        public IReadOnlyDictionary<string, bool> Active(in Engine_UiPageContext page) => Engine_UiHostBoxPage.Active(page.Row);
    }
}
