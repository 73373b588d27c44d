using System.Windows.Controls;

namespace Service_Config.Database
{
	/// <summary>
	/// Interaction logic for DatabaseMigrationView.xaml
	/// </summary>
	public partial class DatabaseMigrationView : UserControl
	{
		/// <summary>
		/// Loads the XAML layout.
		/// </summary>
		public DatabaseMigrationView()
		{
			InitializeComponent();
		}
	}
}
