using System;
using System.Threading.Tasks;

namespace ToolControlHardware.LockBoardPi.BoardHardware
{    
    /// <summary>
    /// Static utility methods to support host hardware devices.
    /// </summary>
    public static class HardwareHelper
    {
        #region Communication
        /// <summary>
        /// A no-op when engage is null, even if release is set. If engage is set without release,
        /// it throws before any signal changes. Otherwise it blocks the calling thread for
        /// resetDuration_ms + recoveryDuration_ms.
        /// </summary>
        public static void Reset(Action engage, Action release, int resetDuration_ms, int recoveryDuration_ms)
        {
            if (engage != null)
            {
                if (release == null)
                {
                    throw new ArgumentNullException("Release action cannot be null when engage action is not null");
                }

                // For active low reset, engage pulls the GPIO to physical low state.  Release
                // allows the signal to be driven back high.
                engage();
                Task.Delay(resetDuration_ms).Wait();
                release();
                Task.Delay(recoveryDuration_ms).Wait();
            }
        } 
        #endregion
    }
}
