/*
 * Adapts any screen object into a menu item: both display names come from the wrapped object's
 * DisplayName, and selecting the item calls the supplied callback with that object, ignoring the
 * command's own parameter.
 */
using System;
using System.Windows.Input;
using Common;
using GuiShared.ViewModels;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Interfaces;

namespace GuiShared.Device.Hardware.EmbeddedDisplay
{
    public class EmbeddedDisplayMenuWrapper<T> : IMenuButtonProvider where T : IScreenObject
    {
        public string DisplayName => mWrappedObject?.DisplayName;
        public string ShortDisplayName => mWrappedObject?.DisplayName;

        public ICommand SelectCommand { get; }

        private readonly T mWrappedObject;

        public EmbeddedDisplayMenuWrapper(T objectToWrap, Action<T> selectCallback, IDisplayManagerBase info, ConditionLocations location)
        {
            mWrappedObject = objectToWrap;
            // A null callback gives a command that does nothing when run.
            SelectCommand = info.CommandFactory.Create(r =>
            {
                selectCallback?.Invoke(mWrappedObject);
            }, location, HandlerType.DisplayOverlay_Background, true, true);
        }

    }
}
