/*
 * Runs the shared device initializer for keyless-entry hardware and wraps its results in an
 * AvaloniaDeviceInfo. The hooks for OS logging and UI culture do nothing. The custom init step
 * clears a leftover recovery directory before handing over to the base step.
 */
using GuiShared;
using System.Threading;
using ToolControlSystem.Enums;

namespace KeylessEntry
{
    class DeviceInitializerKeylessEntry : AbstractDeviceInitializer
    {
        public AvaloniaDeviceInfo CreateDevice(Mutex mutex, ApplicationTypes applicationType)
        {
            // isReinit is false and the caller's mutex is passed through to the shared
            // initializer.
            var results = base.Initialize(applicationType, DeviceHardwareTypes.KeylessEntry, isReinit: false, mutex);

            return new AvaloniaDeviceInfo(results);
        }

        protected override void OsSpecificLogging(string deviceSerialNumber)
        {
            
        }

        protected override void SetUiCulture(Languages language)
        {
            // do nothing - custom init
        }

        protected override void CustomInit(DeviceInitializerResults inProcessResults)
        {
            try
            {
                // if recovery directory exists, something wrong (delete)
                var recoveryDirectory = System.Environment.CurrentDirectory + ".Recovery";
                if (System.IO.Directory.Exists(recoveryDirectory))
                {
                    Common.Log.Write("Recovery directory detected ... attempting to delete");
                    System.IO.Directory.Delete(recoveryDirectory, true);
                }
            }
            catch (System.Exception ex)
            {
                // Failures to delete are only logged, so the base CustomInit below still runs.
                Common.Log.Write(ex);
            }

            base.CustomInit(inProcessResults);
        }
    }
}
