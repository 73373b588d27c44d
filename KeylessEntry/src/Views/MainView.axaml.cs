/*
 * Avalonia user control that loads its XAML markup on construction.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace KeylessEntry.Views;

public class MainView : UserControl{
	public MainView(){
		this.InitializeComponent(true);
	}
	/// <summary>
	/// With false, no markup is loaded.
	/// </summary>
	public void InitializeComponent(bool loadXaml = true){
		if (loadXaml)
			AvaloniaXamlLoader.Load(this);
	}
}
