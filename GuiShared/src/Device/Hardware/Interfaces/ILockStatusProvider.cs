using System;

namespace GuiShared.Device.Hardware.Interfaces
{
    public interface ILockStatusProvider
    {
        /// <summary>
        /// Raised with true when the lock closes, false when it opens, without a command asking.
        /// </summary>
        event Action<bool> UnexpectedIsLockedStatusChange;
    }
}
