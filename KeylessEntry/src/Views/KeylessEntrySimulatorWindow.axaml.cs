/*
 * A simulator window shows a keyless-entry hardware mock, which is its data context. On its first
 * open it places itself at the right edge of the primary screen, centred vertically. It listens
 * for a reinitialize-request event from the device's event manager. When that event arrives on a
 * background thread, the window unsubscribes, drops the mock and posts its own close to the UI
 * thread.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;

using Common;
using Common.EventAggregator.Events;
using GuiShared;
using GuiShared.Device.Hardware.Mocks;
using GuiShared.Events;

using KeylessEntry.Hardware;

namespace KeylessEntry.Views
{
    public class KeylessEntrySimulatorWindow : Window
    {
        private KeylessEntryHALMock mHardwareMock;
        private readonly IDeviceInfoBase mDeviceInfo;


        public KeylessEntrySimulatorWindow(KeylessEntryHALMock hardwareMock, IDeviceInfoBase info)
        {
            mDeviceInfo          = info;
            Opened              += OnOpened;
            mHardwareMock        = hardwareMock;
            DataContext          = mHardwareMock;
            InitializeComponent();
            mDeviceInfo.EventManager.GetEvent<WindowReinitializeRequestEvent>().Subscribe(OnWindowReinitializeRequested, ThreadOption.BackgroundThread, true);
        }


        public void Dispose()
        {
            mDeviceInfo.EventManager.GetEvent<WindowReinitializeRequestEvent>().Unsubscribe(OnWindowReinitializeRequested);
            mHardwareMock = null;
        }


        private void OnWindowReinitializeRequested(ReinitCustomInfo info)
        {
            try
            {
                this.Dispose();
                // The handler runs on a background thread, so Close is posted to the UI thread.
                Dispatcher.UIThread.Post(this.Close);
            }
            catch (Exception ex)
            {
                Log.Write(ex);
            }
        }


        private void OnOpened(object sender, EventArgs e)
        {
            // The handler removes itself, so the window is placed only on its first open.
            Opened -= OnOpened;
            var screen = Screens?.Primary;
            if (screen != null)
            {
                var workingSize = screen.WorkingArea.Size;
                // ClientSize is in device-independent units, and converting it with the screen
                // scaling makes it comparable to the pixel working area.
                var windowSize  = PixelSize.FromSize(ClientSize, screen.Scaling);
                // Example: a 1920x1040 working area and a 400x600 window give (1520, 220).
                Position        = new PixelPoint(workingSize.Width - windowSize.Width, workingSize.Height / 2 - windowSize.Height / 2);
            }
        }


        public void InitializeComponent(bool loadXaml = true, bool attachDevTools = true)
        {
            if (loadXaml)
                AvaloniaXamlLoader.Load(this);
            if (attachDevTools)
                this.AttachDevTools();
        }
    }
}
