/*
 * Avalonia user control that loads its XAML markup when constructed.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace KeylessEntry.Views
{
    public class StandardDeviceDialogTop : UserControl
    {
        public StandardDeviceDialogTop()
        {
            InitializeComponent(true);
        }

        /// <summary>
        /// Passing false skips loading, so no markup-defined content is created.
        /// </summary>
        public void InitializeComponent(bool loadXaml = true)
        {
            if (loadXaml)
            {
                AvaloniaXamlLoader.Load(this);
            }
        }
    }
}
