using Avalonia.Controls;

namespace KeylessEntry.Views;

/// <summary>
/// Code for the DiagnosticsDeviceView
/// </summary>
public class DiagnosticsDeviceView : UserControl
{
    #region Constructor (1)

    /// <summary>
	/// Initializes a new instance of the DiagnosticsDeviceView class and loads the XAML part.
	/// </summary>
	public DiagnosticsDeviceView()
	{
		// Parses the XAML and builds the visual tree; without it the view stays empty and none of
		// its bindings, themes or brushes apply.
		InitializeComponent();
	}

	/// <summary>
	/// Initializes this instance by loading the associated XAML file.
	/// </summary>
	public void InitializeComponent(bool loadXaml = true)
	{
		if (loadXaml)
		{
            Avalonia.Markup.Xaml.AvaloniaXamlLoader.Load(this);
		}
	}

	#endregion Constructor
}
