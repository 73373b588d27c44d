/*
 * Declares the calls the service makes back on an admin client's duplex channel, one for each kind
 * of change. Each takes the changed item, a list of items, or ids. IDeviceServiceCallback inherits
 * every one of them, so a device's callback class must implement these as well as its own.
 */
using System.Collections.Generic;
using System.ServiceModel;
using ToolControlSystem.Wcf;

namespace ToolControlSystem.Interfaces
{
    /// <summary>
    /// Updates the service sends to the connected admin clients. The client answers each call and
    /// reports a failure as a CustomFault.
    /// </summary>
    // A contract of its own, so that IDeviceServiceCallback takes in its operations under Mono too (Mono's callback
    // channel of IDeviceService knows only the operations of inherited interfaces that are service contracts).
    [ServiceContract]
    public interface IAdminClientServiceCallback
    {
        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        void OnAuditTypeUpdated(WcfAuditTypeUpdate update);

        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        void OnAutomationUpdated(WcfAutomation update);

        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        void OnCategoryUpdated(WcfCategoryUpdate update);

        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        void OnCertificationUpdated(WcfCertification update);

        /// <summary>
        /// Takes a list, as OnDefaultToolsUpdated, OnMasterToolsUpdated and the event-log array do.
        /// The other callbacks here take one item or ids.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        void OnCompartmentUpdated(List<WcfCompartmentUpdate> update);

        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        void OnDefaultToolsUpdated(List<WcfDefaultTool> updateList);

        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        void OnDeviceDrawerSyncUpdated(WcfDeviceDrawerSyncInfo update);

        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        void OnDeviceUpdated(WcfDeviceUpdate update);

        /// <summary>
        /// Takes one WcfEmployeeUpdate, though EmployeeUpdates on IAdminClientService takes and
        /// returns a list. Groups, locations, categories, automations, issue rules and user-defined
        /// fields have the same split between a list operation and a single-item callback.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        void OnEmployeeUpdated(WcfEmployeeUpdate update);

        /// <summary>
        /// Takes an array where ReportEventLog on IDeviceService takes a List of the same type. The
        /// data contract serializer writes both as the same collection on the wire.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        void OnEventLogsUpdated(WcfEventLog[] updates);

        /// <summary>
        /// Carries the same WcfFileTransferRequest type that devices pass to FileTransferComplete
        /// on IDeviceService.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        void OnFileTransferComplete(WcfFileTransferRequest update);

        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        void OnGroupUpdated(WcfGroupUpdate update);

        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        void OnIssueRuleUpdated(WcfIssueRule update);

        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        void OnLocalFileServerUpdated(WcfLocalFileServer update);

        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        void OnLocationGenericUpdated(WcfLocationGeneric update);

        /// <summary>
        /// Its argument is the WcfTemplateUpdate type that TemplateUpdate on IAdminClientService
        /// takes and returns.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        void OnLocationTemplateUpdated(WcfTemplateUpdate update);

        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        void OnLocationUpdated(WcfLocationUpdate update);

        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        void OnMaintenanceTypeUpdated(WcfMaintenanceType update);

        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        void OnMasterToolsUpdated(List<WcfMasterToolUpdate> updateList);

        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        void OnNotificationsUpdated(WcfNotificationUpdate update);

        /// <summary>
        /// Takes only the pocket. IDeviceServiceCallback also has OnPocketChangeUpdate, which adds
        /// a respEmpId.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        void OnPocketUpdated(WcfPocket update);

        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        void OnProfileUpdated(WcfProfile update);

        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        void OnProfilesGrantingUpdated(WcfProfilesGrantingUpdate update);

        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        void OnReportUpdated(WcfReport update);

        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        void OnScheduledReportUpdated(WcfScheduledReport update);

        /// <summary>
        /// Takes WcfServiceParameters alone. ParametersUpdate sends the SMTP password as a separate
        /// argument, and this callback has no such argument.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        void OnServiceParametersUpdated(WcfServiceParameters update);

        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        void OnShiftUpdated(WcfShift update);

        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        void OnStatusTypeUpdated(WcfStatusType update);

        /// <summary>
        /// Takes a tool id and a location id, while ToolResponsibilityUpdateComplete on
        /// IDeviceService takes the tool id alone.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        void OnToolResponsibilityUpdateComplete(int toolId, int locationId);

        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        void OnToolUpdated(WcfToolUpdate update);

        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        void OnUnitUpdated(WcfUnit update);

        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        void OnUserDefinedFieldUpdated(WcfUserDefinedField update);

        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        void OnVerificationUpdated(WcfVerificationUpdate update);

        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        void OnWorkOrderWhiteListUpdated(WcfWorkOrderWhiteListUpdate update);
    }
}
