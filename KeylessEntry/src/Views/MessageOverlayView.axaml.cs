/*
 * Avalonia user control whose layout is loaded from its paired XAML when constructed.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace KeylessEntry.Views
{
    public class MessageOverlayView : UserControl
    {
        public MessageOverlayView()
        {
            // XAML-defined children exist only after this load.
            this.InitializeComponent();
        }

        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}
