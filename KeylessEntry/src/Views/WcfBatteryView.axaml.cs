using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace KeylessEntry.Views;

/// <summary>
/// Battery picture for the bound WcfBattery: charge fill, charging and error marks, UPS label.
/// </summary>
public class WcfBatteryView : UserControl
{
    public WcfBatteryView()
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
