/*
 * Sends a customization update to device clients only, passing the stored payload to
 * OnCustomizationUpdated.
 */
using System;
using ToolControlSystem.Interfaces;
using ToolControlSystem.Wcf;

namespace ToolControlService.CallbackUpdates
{
    public class CustomizationUpdateCallback : ICallbackUpdate
    {
        // ### Fields
        
        private readonly WcfCustomizationUpdate mUpdate;

        // ### Constructors
        
        public CustomizationUpdateCallback(WcfCustomizationUpdate update)
        {
            mUpdate = update;
        }
        
        // ### Methods

        public Action<IAdminClientServiceCallback> GetAdminUpdate()
        {
            // Returns null rather than throwing, unlike classes that skip a client kind by raising
            // NotSupportedException; invoking the result without a null check would raise
            // NullReferenceException.
            return null;
        }

        public Action<IDeviceServiceCallback> GetDeviceUpdate()
        {
            return (callback) => callback.OnCustomizationUpdated(mUpdate);
        }

        public string LogInfo()
        {
            return GetType().Name;
        }
    }
}
