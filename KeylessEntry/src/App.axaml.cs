/*
 * Loads the Avalonia application markup and then attaches a fresh MainViewModel to either a
 * desktop main window or a single-view main view, depending on the lifetime the platform supplies.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using GuiShared;
using KeylessEntry.ViewModels;
using Common;

namespace KeylessEntry
{
    public partial class App : Application
    {
        public override void Initialize()
        {
            AvaloniaXamlLoader.Load(this);
        }

        public override void OnFrameworkInitializationCompleted()
        {
            // Under any other lifetime, neither branch runs and no view or view model is created.
            if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            {
                desktop.MainWindow = new Views.MainWindow
                {
                    DataContext = new MainViewModel()
                };
            }
            else if (ApplicationLifetime is ISingleViewApplicationLifetime singleViewPlatform)
            {
                singleViewPlatform.MainView = new Views.MainView
                {
                    DataContext = new MainViewModel()
                };
            }

            // The base call comes after the view is assigned, so the view already exists when the
            // framework continues.
            base.OnFrameworkInitializationCompleted();
        }
    }
}
