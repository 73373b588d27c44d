/*
 * Loads this control's XAML markup on construction; calling InitializeComponent with false skips
 * the load.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace KeylessEntry.Views;

public class HardwareInitializerOverlayView : UserControl
{
    public HardwareInitializerOverlayView()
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
