/*
 * Provides the platform operations the display manager calls for employees, culture and resources.
 * Most members are empty hooks, and only resource lookup does anything here.
 */
using Common;
using GuiShared;
using System;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;
using Avalonia;

namespace KeylessEntry
{
    class DisplayManagerBaseOperationsAvalonia : IDisplayManagerBaseOperations, IDisposable
    {
        public void Attach(IDisplayManagerBase info, bool isTestMode)
        {
            // nothing at this time
        }

        public void Dispose()
        {
            // nothing at this time
        }

        public void LoadCurrentEmployeeCustomizationOptions()
        {
            // nothing at this time
        }

        public void OnCurrentEmployeeChanging(WcfEmployee newEmployee)
        {
            // nothing at this time
        }

        public void SetUiCultureOsSpecific(Languages selectedLanguage)
        {
            // nothing at this time
        }

        public object GetResource(string resourceName)
        {
            // A missing application and a resource that is not found both return null, so callers
            // cannot tell the two apart.
            var current = Application.Current;
            if (current != null)
            {
                if (current.TryGetResource(resourceName, null, out var result))
                {
                    return result;
                }
            }

            return null;
        }
    }
}
