/*
 * Avalonia user control that only loads its paired XAML layout when it is constructed.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace KeylessEntry.Views
{
    public partial class PleaseWaitView : UserControl
    {
        public PleaseWaitView()
        {
            this.InitializeComponent();
        }
    }
}
