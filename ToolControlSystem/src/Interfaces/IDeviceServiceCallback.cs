/*
 * Declares the calls the service makes only to devices, on top of the admin callbacks. They cover
 * customization, file transfer requests, tool and pocket changes, location tree and contact
 * changes, tool quantity monitors and the seat requests. Several carry a respEmpId beside the
 * change. None is marked IsOneWay, so the service waits for each device's reply.
 */
using System;
using System.Collections.Generic;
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

        /// <summary>
        /// Only the tool id and respEmpId always have a value. employeeId, locationId,
        /// locationIdToClear and issuedTime are nullable, so a receiver must handle each of them
        /// being absent.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        void OnIssuedToolChangeUpdate(int toolId, int? employeeId, int? locationId, int? locationIdToClear, DateTime? issuedTime, int respEmpId);

        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        void OnLocationContactUpdated(WcfIdRelation update);

        /// <summary>
        /// Takes an array of WcfIdRelation, while OnLocationContactUpdated takes a single one.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        void OnLocationTreeUpdated(WcfIdRelation[] update);

        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        void OnPocketChangeUpdate(WcfPocket update, int respEmpId);

        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        void OnSeatAttendantLoginRequest(int respEmpId);

        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        void OnSeatAttendantLogoutRequest(int respEmpId);

        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        void OnSeatSessionCompleteRequest(EventLogInfo eventInfo, int sessionEmpId);

        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        void OnSeatSessionStartRequest(EventLogInfo eventInfo, int sessionEmpId);

        /// <summary>
        /// Takes the same list type that ToolChangeUpdate on IAdminClientService takes. It adds a
        /// respEmpId and an EventLogInfo in place of the device location id.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        void OnToolChangeUpdate(List<WcfToolChangeUpdate> updates, int respEmpId, EventLogInfo eventInfo);

        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        void OnToolInstanceMasterUpdate(int toolId, int newMasterToolId, int respEmpId);

        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        void OnToolQuantityMonitorUpdated(WcfToolQuantityMonitor update);

        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        void OnToolResponsibilityUpdate(WcfToolResponsibilityUpdate update, int respEmpId);
    }
}
