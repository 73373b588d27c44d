/*
 * An Avalonia user control whose constructor loads its XAML markup into itself.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Database;
using Avalonia.Threading;
using GuiShared.Diagnostics;
using GuiShared;
using ReactiveUI;

namespace KeylessEntry.Views
{
    public class AbstractDiagnosticTestView : UserControl
    {
        public AbstractDiagnosticTestView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Passing false skips AvaloniaXamlLoader.Load, so the markup's content is not loaded.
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
