using System;

namespace GuiShared.ViewModels
{
    /// <summary>
    /// An on-screen card that shows the selected item.
    /// </summary>
    public interface IAbstractIdCard<T> : IDisposable
    {
        void ChangeSelection(T selection);
    }
}
