namespace Service_Config.UserControls
{
    using System.Windows.Controls;

    /// <summary>
    /// Interaction logic for DataRetentionView.xaml
    /// </summary>
    public partial class DataRetentionView : UserControl
    {
        public DataRetentionView()
        {
            // This builds the controls declared in the XAML, and nothing else is set up here.
            InitializeComponent();
        }
    }
}
