/*
 * Avalonia user control whose constructor builds its content from the paired XAML markup.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace KeylessEntry.Views
{
    public partial class OverlayManagerView : UserControl
    {
        public OverlayManagerView()
        {
            this.InitializeComponent();
        }
    }
}
