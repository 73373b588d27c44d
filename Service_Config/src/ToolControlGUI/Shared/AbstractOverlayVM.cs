using System;
using GuiShared.ViewModels;
using ToolControlSystem.Enums;

namespace ToolControlGUI.Shared
{
    /// <summary>
    /// Base of the admin tools' overlays, shown through the display manager's overlay host.
    /// </summary>
    public abstract class AbstractOverlayVM : AbstractOverlayBaseVM<IDisplayManagerInfo>
    {
        public DialogSizeEnum DialogSize { get; }

        protected AbstractOverlayVM(IDisplayManagerInfo info, DialogSizeEnum dialogSize) : base(info)
        {
            DialogSize = dialogSize;
        }

        protected AbstractOverlayVM(IDisplayManagerInfo info, int timeoutSeconds, Action<OverlayFinishTypes> onFinishedCallback) : base(info, timeoutSeconds, onFinishedCallback)
        {
        }
    }
}
