using System;
using System.ServiceModel;
using ToolControlSystem.Wcf;

namespace ToolControlSystem.Interfaces
{
    /// <summary>
    /// Updates the service sends to the connected devices. It takes in the admin callbacks, as
    /// IDeviceService takes in IAdminClientService.
    /// </summary>
    public interface IDeviceServiceCallback : IAdminClientServiceCallback
    {
        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        void OnCustomizationUpdated(WcfCustomizationUpdate update);

        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        void OnFileTransferRequest(WcfFileTransferRequest update);

        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        void OnIssuedToolChangeUpdate(int toolId, int? employeeId, int? locationId, int? locationIdToClear, DateTime? issuedTime, int respEmpId);

        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        void OnPocketChangeUpdate(WcfPocket update, int respEmpId);

        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        void OnSeatAttendantLoginRequest(int respEmpId);
    }
}
