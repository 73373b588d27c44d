/*
 * Avalonia user control that builds itself from XAML markup when constructed.
 */
namespace KeylessEntry.Views;

using Avalonia.Controls;
using Avalonia.Markup.Xaml;

public class AbstractBatteryHalSimulatorView : UserControl
{
    public AbstractBatteryHalSimulatorView()
    {
        this.InitializeComponent();
    }

    /// <summary>
    /// Passing false skips loading the markup.
    /// </summary>
    public void InitializeComponent(bool loadXaml = true)
    {
        if (loadXaml)
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}
