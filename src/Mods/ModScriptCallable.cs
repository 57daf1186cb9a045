using Godot;

namespace Peldelix.Mods;

/// <summary>
/// Turns a callback Variant sent from a script into a <c>Godot.Callable</c> that C# can hand to a
/// Godot API.
/// </summary>
public static class ModScriptCallable
{
    /// <summary>
    /// A small script object that holds the original callable and forwards every call to it, so the
    /// result can be reached as an ordinary object-and-method callable.
    /// </summary>
    private const string Source = """
extends RefCounted
var inner
func run(...args):
	if inner is Callable and inner.is_valid():
		return inner.callv(args)
	return null

""";

    /// <summary>
    /// The holder script is compiled lazily and shared by every wrapped callback.
    /// </summary>
    private static GDScript _holder;

    /// <summary>
    /// Whatever <paramref name="callback"/> holds as a typed <c>Callable</c>. A Variant that is not a
    /// Callable, or a Callable with a target or a delegate, is returned as it converts. A Callable with
    /// neither is wrapped in a holder object whose <c>run</c> method forwards to it; the holder script
    /// is compiled once.
    /// </summary>
    public static Callable Of(Variant callback)
    {
        var callable = callback.AsCallable();
        // A Callable with a target or a delegate can be handed to Godot as it is. Only a Callable
        // with neither needs the holder.
        if (callback.VariantType != Variant.Type.Callable
            || callable.Target != null || callable.Delegate != null)
            return callable;

        if (_holder == null)
        {
            _holder = new GDScript { SourceCode = Source };
            // Reload compiles SourceCode. It runs once, on the first wrap.
            _holder.Reload();
        }
        // Every wrap gets its own holder instance, so each one forwards to its own callback.
        var holder = _holder.New().AsGodotObject();
        // The original Variant is stored. run returns null once it is no longer a valid Callable.
        holder.Set("inner", callback);
        return new Callable(holder, "run");
    }
}
