/*
 * Implements the admin client callback interface with an empty body for every member, so a
 * connection opened with it can receive service pushes without any of them changing client state.
 * No method reads its argument or stores anything, so instances hold no state and one object can
 * serve any number of calls.
 */
using System.Collections.Generic;
using ToolControlSystem.Interfaces;
using ToolControlSystem.Wcf;

namespace ToolControlGUI.ServiceInterface
{
    /// <summary>
    /// Admin callback handler for connections that only test the service, such as the
    /// diagnostics port test: every update from the service is ignored.
    /// </summary>
    public class ServiceCallbacks : IAdminClientServiceCallback
    {
        /// <summary>
        /// Updates arrive as single objects, lists or arrays depending on the method; since no body
        /// touches its argument, a null argument raises no exception here.
        /// </summary>
        public void OnAuditTypeUpdated(WcfAuditTypeUpdate update) { }
        public void OnAutomationUpdated(WcfAutomation update) { }
        public void OnCategoryUpdated(WcfCategoryUpdate update) { }
        public void OnCertificationUpdated(WcfCertification update) { }
        /// <summary>
        /// List arguments are never enumerated or kept, whatever their length.
        /// </summary>
        public void OnCompartmentUpdated(List<WcfCompartmentUpdate> update) { }
        public void OnDefaultToolsUpdated(List<WcfDefaultTool> updateList) { }
        public void OnDeviceDrawerSyncUpdated(WcfDeviceDrawerSyncInfo update) { }
        public void OnDeviceUpdated(WcfDeviceUpdate update) { }
        public void OnEmployeeUpdated(WcfEmployeeUpdate update) { }
        public void OnEventLogsUpdated(WcfEventLog[] updates) { }
        /// <summary>
        /// A completed file transfer is dropped like any other update.
        /// </summary>
        public void OnFileTransferComplete(WcfFileTransferRequest update) { }
        public void OnGroupUpdated(WcfGroupUpdate update) { }
        public void OnIssueRuleUpdated(WcfIssueRule update) { }
        public void OnLocalFileServerUpdated(WcfLocalFileServer update) { }
        public void OnLocationGenericUpdated(WcfLocationGeneric update) { }
        public void OnLocationTemplateUpdated(WcfTemplateUpdate update) { }
        public void OnLocationUpdated(WcfLocationUpdate update) { }
        public void OnMaintenanceTypeUpdated(WcfMaintenanceType update) { }
        public void OnMasterToolsUpdated(List<WcfMasterToolUpdate> updateList) { }
        public void OnNotificationsUpdated(WcfNotificationUpdate update) { }
        public void OnPocketUpdated(WcfPocket update) { }
        public void OnProfileUpdated(WcfProfile update) { }
        public void OnProfilesGrantingUpdated(WcfProfilesGrantingUpdate update) { }
        public void OnReportUpdated(WcfReport update) { }
        public void OnScheduledReportUpdated(WcfScheduledReport update) { }
        /// <summary>
        /// Changed service parameters are not applied, so this object keeps no copy of them.
        /// </summary>
        public void OnServiceParametersUpdated(WcfServiceParameters update) { }
        public void OnShiftUpdated(WcfShift update) { }
        public void OnStatusTypeUpdated(WcfStatusType update) { }
        /// <summary>
        /// Plain ids instead of an update object; both are ignored.
        /// </summary>
        public void OnToolResponsibilityUpdateComplete(int toolId, int locationId) { }
        public void OnToolUpdated(WcfToolUpdate update) { }
        public void OnUnitUpdated(WcfUnit update) { }
        public void OnUserDefinedFieldUpdated(WcfUserDefinedField update) { }
        public void OnVerificationUpdated(WcfVerificationUpdate update) { }
        /// <summary>
        /// Adding a member to the callback interface needs another empty method here, or this class
        /// no longer compiles.
        /// </summary>
        public void OnWorkOrderWhiteListUpdated(WcfWorkOrderWhiteListUpdate update) { }
    }
}
