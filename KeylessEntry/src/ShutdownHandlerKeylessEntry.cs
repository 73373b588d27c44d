/*
 * Gives the shared shutdown handler an Avalonia exit routine that posts a shutdown with exit code
 * 0 onto the UI thread.
 */
using GuiShared.Device;
using Avalonia.Controls.ApplicationLifetimes;
using GuiShared;
using Avalonia;
using Avalonia.Threading;

namespace KeylessEntry;

internal class ShutdownHandlerKeylessEntry(IDeviceInfoBase deviceInfo, ShutdownRequestInfo shutdownInfo, IStateManagerBase hardwareLayer) : AbstractShutdownHandler(deviceInfo, shutdownInfo, hardwareLayer, ShutdownApp)
{
    private static void ShutdownApp()
    {
        // Without a controlled lifetime, nothing is shut down.
        if (Application.Current?.ApplicationLifetime is not IControlledApplicationLifetime controlledLifetime) return;
        Dispatcher.UIThread.Post(() => controlledLifetime.Shutdown(0));
    }
}
