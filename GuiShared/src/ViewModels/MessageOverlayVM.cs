/*
 * Message overlay that can time out or speak its text, mirrors itself on an embedded display while
 * active, and can block a caller until it closes. The caller's parameterless callback is adapted
 * into the base's final callback, and the callback's argument is ignored.
 */
using System;
using System.Threading;
using GuiShared.Device.Hardware.EmbeddedDisplay;

namespace GuiShared.ViewModels
{
    public class MessageOverlayVM : AbstractStandardDeviceOverlayBaseVM
    {
        public bool CenterMessageText { get; }

        protected EmbeddedDisplayController mEmbeddedDisplay;

        public MessageOverlayVM(string messageText, IDisplayManagerBase info, Action callback = null, int displayTimeoutSecs = 0, bool speakMessage = false, bool centerMessageText = false) : base(messageText, info, displayTimeoutSecs: displayTimeoutSecs, speakMessage: speakMessage, finalCallback: callbackInfo => { callback?.Invoke(); })
        {
            CenterMessageText = centerMessageText;
        }

        public override void Activate()
        {
            //The second half of this is a hack, and should not be needed...not sure why its is.
            if (Info.EmbeddedDisplay != null && mEmbeddedDisplay == null)
            {
                mEmbeddedDisplay = new EmbeddedDisplayController(Info, CancelCommand, UserInstructions);
            }

            base.Activate();
        }

        protected override void OnFinished()
        {
            if (mEmbeddedDisplay != null)
            {
                // Disposed and cleared so that a later Activate can create a fresh controller.
                mEmbeddedDisplay.Dispose();
                mEmbeddedDisplay = null;
            }
            
            base.OnFinished();
        }
        private static MessageOverlayVM LaunchInOverlay(IDisplayManagerBase info, string messageText, Action callback)
        {
            MessageOverlayVM windowObj = new MessageOverlayVM(messageText, info, callback);
            windowObj.Launch();
            return windowObj;
        }

        public static void LaunchInOverlayAndWait(IDisplayManagerBase info, string messageText)
        {
            using (AutoResetEvent resetEvent = new AutoResetEvent(false))
            {
                // Blocks the calling thread until the overlay's final callback sets the event. The
                // event is disposed only after WaitOne returns.
                LaunchInOverlay(info, messageText, () => resetEvent.Set());
                resetEvent.WaitOne();
            }
        }
    }
}
