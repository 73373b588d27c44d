/*
 * Code-behind for a user control that loads its Avalonia XAML markup on construction.
 */
namespace KeylessEntry.Views
{
    using Avalonia.Controls;
    using Avalonia.Markup.Xaml;

    public class LockFailDialogView : UserControl
    {
        public LockFailDialogView()
        {
            this.InitializeComponent(true);
        }

        /// <summary>
        /// Passing false skips loading, leaving the control without its markup-defined content.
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
