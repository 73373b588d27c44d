/*
 * Code-behind for a user control whose constructor only loads the control's XAML-defined layout
 * through InitializeComponent.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Media;

namespace KeylessEntry.Audit
{
    public partial class AuditKeylessEntryView : UserControl
    {
        public AuditKeylessEntryView()
        {
            InitializeComponent();
        }
    }
}
