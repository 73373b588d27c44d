using System.Windows.Controls;

namespace Service_Config.Database
{
	/// <summary>
	/// Interaction logic for DatabaseView.xaml
	/// </summary>
	public partial class DatabaseView : UserControl
	{
		/// <summary>
		/// Loads the XAML layout.
		/// </summary>
		public DatabaseView()
		{
			InitializeComponent();
		}
	}
}
