/*
 * Main window that resets the static AbstractLogoutMonitor whenever a pointer is pressed on it.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using GuiShared;

namespace KeylessEntry.Views;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
    }
    
    private void OnPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Each press restarts the monitor.
        AbstractLogoutMonitor.Reset();
    }
}
