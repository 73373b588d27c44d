/*
 * Disposable card interface whose selection is changed by location id.
 */
using System;

namespace GuiShared.ViewModels
{
    public interface IDeviceIdCard : IDisposable
    {
        void ChangeSelectionId(int locationId);
    }
}
