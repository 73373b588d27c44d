using System.Windows.Input;

namespace GuiShared.ViewModels
{
    /// <summary>
    /// One menu entry: its short text for the embedded display and the command it runs.
    /// </summary>
    public interface IMenuButtonProvider
    {
        string ShortDisplayName { get; }
        ICommand SelectCommand { get; }
    }
}
