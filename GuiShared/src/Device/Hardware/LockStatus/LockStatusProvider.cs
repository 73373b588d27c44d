/*
 * Turns lock error reports from the hardware into events: a locked report raises
 * UnexpectedIsLockedStatusChange with true and an unlocked report raises it with false. An
 * unlocked report also sets WasUnlockedAtStartupSticky. Raw hardware messages are not consumed.
 */
using System;
using GuiShared.Device.Hardware.Interfaces;
using ToolControlHardware.Communication;
using ToolControlHardware.Communication.Commands;
using ToolControlSystem;

namespace GuiShared.Device.Hardware.LockStatus
{
    public class LockStatusProvider : ILockStatusProvider, IHardwareMessageHandler
    {
        public bool WasUnlockedAtStartupSticky { get; set; } = false;

        public event Action<bool> UnexpectedIsLockedStatusChange;

        public bool HardwareMessageHandler(HardwareCommands command, byte[] payload)
        {
            // Returning false leaves every raw command unhandled by this provider.
            return false;
        }

        public bool ReportErrorStateHandler(ReportErrorStateErrors error)
        {
            switch(error)
            {
                case ReportErrorStateErrors.LockIsLocked:
                    ProcessSpontaneousLock();
                    break;
                case ReportErrorStateErrors.LockIsUnlocked:
                    ProcessSpontaneousUnlock();
                    break;
                default:
                    // Any other error code yields false; only the two lock codes return true.
                    return false;
            }
            return true;
        }

        public void ProcessSpontaneousLock()
        {
            UnexpectedIsLockedStatusChange?.Invoke(true);
        }

        public void ProcessSpontaneousUnlock()
        {
            // Set before the event fires, so handlers already see true; nothing here resets it.
            WasUnlockedAtStartupSticky = true;
            UnexpectedIsLockedStatusChange?.Invoke(false);
        }
    }
}
