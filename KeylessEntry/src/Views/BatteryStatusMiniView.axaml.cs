using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace KeylessEntry.Views;

/// <summary>
/// Small battery indicator for a BatteryStatusMonitor; pressing it opens the battery details.
/// </summary>
public class BatteryStatusMiniView : UserControl
{
    public BatteryStatusMiniView()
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
