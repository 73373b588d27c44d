/*
 * Code-behind for the licensing view; its constructor only calls InitializeComponent to build the
 * content defined in XAML.
 */
using System.Windows.Controls;

namespace Service_Config.UserControls
{
    /// <summary>
    /// Interaction logic for LicensingView.xaml
    /// </summary>
    public partial class LicensingView : UserControl, System.Windows.Markup.IComponentConnector
    {
        public LicensingView()
        {
            this.InitializeComponent();
        }
    }
}
