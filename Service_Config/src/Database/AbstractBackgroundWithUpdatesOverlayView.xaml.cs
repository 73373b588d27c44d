/*
 * Code-behind for a WPF user control; its constructor only loads the XAML-defined content through
 * InitializeComponent.
 */
using System.Windows.Controls;

namespace Service_Config.Database
{
	/// <summary>
	/// Interaction logic for AbstractBackgroundWithUpdatesOverlayView.xaml
	/// </summary>
	public partial class AbstractBackgroundWithUpdatesOverlayView : UserControl
	{
		public AbstractBackgroundWithUpdatesOverlayView()
		{
			InitializeComponent();
		}
	}
}
