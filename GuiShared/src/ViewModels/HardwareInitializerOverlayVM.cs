/*
 * Presents a hardware initializer's progress in an overlay and hands its final result back to the
 * caller. The constructor subscribes to the initializer's status updates. Activate starts the
 * initializer with OnInitializerResult as its completion handler and, when the device has an
 * embedded display, creates a controller for it. Each status string goes to CurrentStatus and,
 * once that controller exists, to the embedded display as well. The result handler shows the final
 * condition, unsubscribes, closes the overlay and only then invokes the caller's callback.
 */
using System;
using GuiShared.Device.Hardware.EmbeddedDisplay;
using ToolControlSystem;
using ToolControlSystem.Enums;

namespace GuiShared.ViewModels
{
    public class HardwareInitializerOverlayVM : AbstractOverlayBaseVM<IDisplayManagerBase>
    {
        private IHardwareInitializer mInitializer;
        private Action<ConditionInfo> mCallback;
        public string MainTitle { get; }
        private readonly string mSerialNumber;

        private EmbeddedDisplayControllerHardwareInitializerOverlay mEmbeddedDisplay;

        /// <summary>
        /// The setter raises the change notification every time, even when the same text is
        /// assigned again.
        /// </summary>
        public string CurrentStatus { get => mCurrentStatus; set { mCurrentStatus = value; OnPropertyChanged(nameof(CurrentStatus)); } }
        private string mCurrentStatus = string.Empty;

        public HardwareInitializerOverlayVM(IHardwareInitializer hwInitializer, Action<ConditionInfo> callback, string title, string serialNumber, IDisplayManagerBase info)
            : base(info)
        {
            // The title and serial number are shown on separate lines, followed by a fixed suffix
            // in parentheses.
            MainTitle = title + "\n" + serialNumber + "  (9.18.1.0403)";
            mCallback = callback;
            mInitializer = hwInitializer;
            mInitializer.StatusUpdated += OnStatusUpdated;
            mSerialNumber = serialNumber;
        }

        public override void Activate()
        {
            mInitializer.Start(OnInitializerResult);

            if (Info.EmbeddedDisplay != null)
            {
                mEmbeddedDisplay = new EmbeddedDisplayControllerHardwareInitializerOverlay(Info, mSerialNumber);

            }
        }

        private void OnStatusUpdated(string status)
        {
            CurrentStatus = status;
            
            //Update embedded display
            mEmbeddedDisplay?.StatusUpdated(status);
        }

        private void OnInitializerResult(ConditionInfo result)
        {
            CurrentStatus = result.Condition + "\n" + result.Details;

            if (mInitializer != null)
            {
                // Unsubscribing here stops late status events from overwriting the final result
                // text set just above.
                mInitializer.StatusUpdated -= OnStatusUpdated;
            }

            OnFinished();
            mCallback?.Invoke(result);
        }

        protected override void OnFinished()
        {
            //get rid of embedded display.  If the upper level change anything about the next setup states, they should have updated it already.
            if (mEmbeddedDisplay != null)
            {
                mEmbeddedDisplay.Dispose();
                mEmbeddedDisplay = null;
            }

            base.OnFinished();
        }
    }
}
