/*
 * Holds a modal's button ids; ScreenId defaults to uint.MaxValue.
 */
namespace Peldelix.Ui;

public sealed class Engine_UiModalTemplate
{
    public uint ModalId;
    public uint Confirm;
    public uint? Cancel;
    public uint? Alternate;
    public bool Dismissal;
    public uint ScreenId = uint.MaxValue;
}
