/*
 * Avalonia user control whose constructor only loads its XAML-defined layout.
 */
using Avalonia.Controls;

namespace KeylessEntry.Views;

public partial class SubMenuView : UserControl
{
    public SubMenuView()
    {
        InitializeComponent();
    }
}
