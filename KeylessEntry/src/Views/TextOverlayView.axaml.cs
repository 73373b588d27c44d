/*
 * Avalonia user control whose constructor does nothing beyond loading its XAML layout.
 */
using Avalonia.Controls;

namespace KeylessEntry.Views;

public partial class TextOverlayView : UserControl
{
    public TextOverlayView()
    {
        InitializeComponent();
    }
}
