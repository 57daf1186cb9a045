/*
 * Gives frame code access to an element tree: element kinds, numeric attributes, siblings and
 * named child objects.
 */
namespace Peldelix.Ui;

public static partial class Engine_UiFrame
{
    public interface IFrameTree
    {
        string TypeOf(object element);
        float? Attribute(object element, string name);
        IReadOnlyList<object> Siblings(object element);
        object? NamedObject(object element, string name);
    }
}
