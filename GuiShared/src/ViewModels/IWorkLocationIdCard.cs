/*
 * Disposable card selected by work location, optional generic location id and work order.
 */
using System;

namespace GuiShared.ViewModels
{
    public interface IWorkLocationIdCard : IDisposable
    {
        void ChangeSelection(int workLocationId, int? locationGenericId, string workOrder);
    }
}
