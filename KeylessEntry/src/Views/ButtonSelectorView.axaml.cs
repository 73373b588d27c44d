/*
 * Avalonia user control whose constructor just loads its paired XAML layout.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace KeylessEntry.Views
{
    public partial class ButtonSelectorView : UserControl
    {
        public ButtonSelectorView()
        {
            InitializeComponent();
        }
    }
}
