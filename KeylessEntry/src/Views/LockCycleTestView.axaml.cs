/*
 * Avalonia user control whose visual content is built from its paired markup when constructed.
 */
namespace KeylessEntry.Views
{
    using Avalonia.Controls;
    using Avalonia.Markup.Xaml;

    public partial class LockCycleTestView : UserControl
    {
        public LockCycleTestView()
        {
            this.InitializeComponent();
        }
    }
}
