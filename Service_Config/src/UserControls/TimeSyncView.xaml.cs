using System.Windows.Controls;

namespace Service_Config.UserControls
{
    /// <summary>
    /// Interaction logic for TimeSyncView.xaml
    /// </summary>
    public partial class TimeSyncView : UserControl
    {
        public TimeSyncView()
        {
            InitializeComponent();
        }
    }
}
