/*
 * Loads this user control's XAML layout through AvaloniaXamlLoader when the control is
 * constructed.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace KeylessEntry.Views;

public class ErrorMessageOverlayView : UserControl
{
    public ErrorMessageOverlayView()
    {
        InitializeComponent();
    }

    public void InitializeComponent(bool loadXaml = true)
    {
        if (loadXaml)
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}
