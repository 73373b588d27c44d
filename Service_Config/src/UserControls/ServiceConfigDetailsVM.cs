/*
 * Contracts for the service config screen: a manager that combines display and streaming info with
 * the current ServicePreferences, and a details view model that raises property change
 * notifications and tracks an IsChanged flag.
 */
using System.ComponentModel;
using ToolControlGUI;
using ToolControlGUI.Shared;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Interfaces;

namespace Service_Config.UserControls
{
    public interface IServiceConfigScreenManager : IDisplayManagerInfo, IStreamingInfo
    {
        ServicePreferences Preferences { get; }
    }

    public interface IServiceConfigDetailsVM: INotifyPropertyChanged
    {
        bool IsChanged { get; set; }
        void PreferencesChanged(string propertyName);
    }
}
