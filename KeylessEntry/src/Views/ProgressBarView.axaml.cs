/*
 * User control whose constructor loads its visual layout from the paired XAML markup.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace KeylessEntry.Views;

public class ProgressBarView : UserControl
{
    public ProgressBarView()
    {
        InitializeComponent(true);
    }

    public void InitializeComponent(bool loadXaml = true)
    {
        if (loadXaml)
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}
