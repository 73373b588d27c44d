/*
 * Code-behind for the info view; the constructor only builds the XAML-defined content through
 * InitializeComponent.
 */
using System.Windows.Controls;

namespace Service_Config.UserControls
{
    /// <summary>
    /// Interaction logic for InfoView.xaml
    /// </summary>
    public partial class InfoView : UserControl, System.Windows.Markup.IComponentConnector
    {
        public InfoView()
        {
            this.InitializeComponent();
        }
    }
}
