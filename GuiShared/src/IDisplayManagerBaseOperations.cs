using System;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace GuiShared
{
    /// <summary>
    /// Platform hooks the display manager calls as its employee, language and resources change.
    /// </summary>
    public interface IDisplayManagerBaseOperations : IDisposable
    {
        void Attach(IDisplayManagerBase info, bool isTestMode);
        void OnCurrentEmployeeChanging(WcfEmployee newEmployee);
        void SetUiCultureOsSpecific(Languages selectedLanguage);
        void LoadCurrentEmployeeCustomizationOptions();
        object GetResource(string resourceName);
    }
}
