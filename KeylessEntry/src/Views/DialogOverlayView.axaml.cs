/*
 * Avalonia user control whose content is loaded from its paired XAML.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace KeylessEntry.Views;

public class DialogOverlayView : UserControl
{
    public DialogOverlayView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Passing false skips loading, leaving the control empty.
    /// </summary>
    public void InitializeComponent(bool loadXaml = true)
    {
        if (loadXaml)
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}
