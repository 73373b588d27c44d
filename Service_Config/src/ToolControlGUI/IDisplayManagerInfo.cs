using GuiShared;

namespace ToolControlGUI
{
    /// <summary>
    /// The display manager of the admin tools.
    /// </summary>
    public interface IDisplayManagerInfo : IDisplayManagerBase
    {
    }
}
