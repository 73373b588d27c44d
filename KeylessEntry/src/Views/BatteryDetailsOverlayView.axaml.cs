/*
 * Loads this control's XAML markup, then caches its named child user control in a field.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace KeylessEntry.Views
{
    public class BatteryDetailsOverlayView : UserControl
    {
        internal UserControl BatteryDetailsControl;

        public BatteryDetailsOverlayView()
        {
            InitializeComponent();
        }

        public void InitializeComponent(bool loadXaml = true)
        {
            if (loadXaml)
            {
                AvaloniaXamlLoader.Load(this);
            }
            BatteryDetailsControl = this.FindNameScope()?.Find<UserControl>("BatteryDetailsControl");
        }
    }
}
