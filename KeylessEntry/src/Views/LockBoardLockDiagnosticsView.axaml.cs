/*
 * Code-behind for an Avalonia user control whose layout comes from markup.
 */
using Avalonia.Controls;

namespace KeylessEntry.Views;

public partial class LockBoardLockDiagnosticsView : UserControl
{
    public LockBoardLockDiagnosticsView()
    {
        // Builds the controls declared in the markup; without it the view renders empty.
        InitializeComponent();
    }
}
