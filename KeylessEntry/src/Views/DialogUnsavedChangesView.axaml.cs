/*
 * Avalonia user control whose content comes from its paired markup file.
 */
using Avalonia.Controls;

namespace KeylessEntry.Views
{
    public partial class DialogUnsavedChangesView : UserControl
    {
        public DialogUnsavedChangesView()
        {
            // Builds the markup-defined layout; without it the control stays empty.
            InitializeComponent();
        }
    }
}
