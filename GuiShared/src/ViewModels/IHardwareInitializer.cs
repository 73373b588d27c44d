using System;
using ToolControlSystem;

namespace GuiShared.ViewModels
{
    /// <summary>
    /// Brings hardware up, reporting progress text and then the result condition.
    /// </summary>
    public interface IHardwareInitializer
    {
        event Action<string> StatusUpdated;
        void Start(Action<ConditionInfo> callback);
    }
}
