using System;
using Avalonia;
using Avalonia.ReactiveUI;

namespace KeylessEntry
{
    class Program
    {
        // No Avalonia or SynchronizationContext-dependent code may run before AppMain is called.
        [STAThread]
        public static void Main(string[] args) => BuildAvaloniaApp()
            .StartWithClassicDesktopLifetime(args);

        public static AppBuilder BuildAvaloniaApp()
            => AppBuilder.Configure<App>()
                .UsePlatformDetect()
                .LogToTrace()
                .UseReactiveUI();
    }
}
