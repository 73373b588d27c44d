using System;
using GuiShared;

namespace ToolControlGUI.AdminClient
{
    /// <summary>
    /// Customization options of the admin tools. Options are refreshed from the service only when
    /// asked for; with RefreshOptions.None nothing is fetched and the defaults stay.
    /// </summary>
    public class CustomizationManager : IDisposable
    {
        public enum RefreshOptions
        {
            None,
        }

        public CustomizationManager(IDisplayManagerBase info, RefreshOptions refreshOptions)
        {
        }

        public void Dispose()
        {
        }
    }
}
