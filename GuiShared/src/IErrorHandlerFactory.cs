using System;
using ToolControlSystem.Enums;

namespace GuiShared
{
    /// <summary>
    /// Wraps an action so its exceptions are handled the way the handler type asks; a null
    /// handler type means the factory's default.
    /// </summary>
    public interface IErrorHandlerFactory
    {
        Action Get(Action theAction, ConditionLocations location, HandlerType? handlerTypeOverride = null);
        void Invoke(Action theAction, ConditionLocations location, HandlerType? handlerTypeOverride = null);
    }
}
