using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace KeylessEntry.Views;

/// <summary>
/// Initialize options of a simulated hardware layer (AbstractHALMock); ContentTemplate shows any extra options of the bound layer.
/// </summary>
public class AbstractHALInitializeOptionsView : UserControl
{
    public AbstractHALInitializeOptionsView()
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
