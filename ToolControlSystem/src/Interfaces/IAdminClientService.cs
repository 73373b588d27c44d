/*
 * Declares the request-reply operations an admin client calls over WCF: connecting, logging in and
 * out, reads of single records, and update operations for the kinds of stored object. The contract
 * names IAdminClientServiceCallback as its callback, so an endpoint for it needs a duplex binding.
 * IDeviceService inherits it, so WCF requires the callback that IDeviceService names to derive
 * from this one. Most update operations return an object or list of the same type they take. Every
 * operation except AdminLogOut declares CustomFault, so a client can catch a typed fault from it.
 */
using System.Collections.Generic;
using System.ServiceModel;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace ToolControlSystem.Interfaces
{
    /// <summary>
    /// Service operations of the admin clients: log in, reads and the updates of the system's objects.
    /// Updates are sent on to the other clients through IAdminClientServiceCallback.
    /// </summary>
    [ServiceContract(CallbackContract = typeof(IAdminClientServiceCallback))]
    public interface IAdminClientService
    {
        /// <summary>
        /// Sends the client's id and software version and gets back WcfAdminConnectionInfo. Logging
        /// in is a separate call, AdminLogIn.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        WcfAdminConnectionInfo AdminConnect(string id, string softwareVersion);

        /// <summary>
        /// The new password goes in the same call as the current one, so a password change and a
        /// log in are one request. The outcome comes back as an AuthenticationResult value, and
        /// errors can still arrive as CustomFault.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        AuthenticationResult AdminLogIn(string userName, string password, string newPassword);

        /// <summary>
        /// Takes no argument and returns an int, so whatever it checks is not passed in as a
        /// parameter.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        int AdminLogInCheck();

        /// <summary>
        /// The only operation here without a FaultContract, so it declares no CustomFault to its
        /// callers. It is still two-way, so the caller waits for its reply.
        /// </summary>
        [OperationContract]
        void AdminLogOut();

        /// <summary>
        /// Returns a string. DbStream and PullSectionReportData on IFileStreamService each take a
        /// streamToken string argument.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        string StreamTokenRequest();

        /// <summary>
        /// Looks a session up by both a location id and a session id, not by the session id alone.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        WcfSession GetSessionInfo(int locationID, int sessionID);

        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        WcfRoi GetRoiInfo(int roiID);

        /// <summary>
        /// Takes a WcfEmployeeToken and returns a string. EmployeeTokenUpdate takes the same type
        /// and returns nothing.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        string GetEmployeeToken(WcfEmployeeToken token);

        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        WcfPersonalTool GetPersonalTool(int id);

        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        WcfToolInProcess GetToolInProcessByPersonalToolId(int id);

        /// <summary>
        /// Attachments are keyed by a pair: an object type from
        /// WcfAttachmentInfoTransferRequest.ObjectTypes plus that object's id. DeleteAttachment and
        /// AddAttachmentLink use the same pair and add the file info.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        List<WcfAttachmentFileInfo> GetAttachmentInfo(WcfAttachmentInfoTransferRequest.ObjectTypes objectType, int objectId);

        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        void SendEmail(string subject, string body, string[] emailAddresses);

        /// <summary>
        /// The four seat operations return nothing. IDeviceServiceCallback has a callback with each
        /// of their names prefixed by On; each of those takes an employee id, and the two session
        /// callbacks also take an EventLogInfo.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        void SeatAttendantLoginRequest(int deviceLocationId);

        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        void SeatAttendantLogoutRequest();

        /// <summary>
        /// workLocationParentId is nullable, so a start can be sent with no parent location id.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        void SeatSessionStartRequest(int sessionEmpId, WcfLocation workLocation, int? workLocationParentId, WcfLocationGeneric locationGeneric, string workOrder);

        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        void SeatSessionCompleteRequest(string sigString);

        /// <summary>
        /// The callback with the matching name, OnCustomizationUpdated, is declared only on
        /// IDeviceServiceCallback. A client bound to IAdminClientServiceCallback alone has no
        /// operation to receive it.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        WcfCustomizationUpdate CustomizationUpdate(WcfCustomizationUpdate update);

        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        List<WcfUserDefinedField> UserDefinedFieldUpdates(List<WcfUserDefinedField> updates);

        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        WcfCertification CertificationUpdate(WcfCertification update);

        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        List<WcfEmployeeUpdate> EmployeeUpdates(List<WcfEmployeeUpdate> updates);

        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        void EmployeeTokenUpdate(WcfEmployeeToken update);

        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        List<WcfGroupUpdate> GroupUpdates(List<WcfGroupUpdate> updates);

        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        WcfLocalFileServer LocalFileServerUpdate(WcfLocalFileServer update);

        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        WcfLocationGeneric LocationGenericUpdate(WcfLocationGeneric update);

        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        List<WcfLocationUpdate> LocationUpdates(List<WcfLocationUpdate> updates);

        /// <summary>
        /// Like SeatAttendantLoginRequest, ToolChangeUpdate, ToolInstanceChangeMasterToolUpdate,
        /// ToolResponsibilityUpdate and PocketChangeUpdate, this operation takes a deviceLocationId
        /// beside its request.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        WcfFileTransferRequest DeviceFileTransferRequest(WcfFileTransferRequest request, int deviceLocationId);

        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        WcfMaintenanceType MaintenanceTypeUpdate(WcfMaintenanceType update);

        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        List<WcfMasterToolUpdate> MasterToolsUpdate(List<WcfMasterToolUpdate> updateList);

        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        WcfNotificationUpdate NotificationUpdate(WcfNotificationUpdate update);

        /// <summary>
        /// The SMTP password goes as a string argument of its own rather than inside
        /// WcfServiceParameters. The null default of the employee id override is a C# call-site
        /// default and applies only to callers compiled against this interface.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        WcfServiceParameters ParametersUpdate(WcfServiceParameters update, string smtpPassword, int? deviceLoggedInEmployeeIdOverride = null);

        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        WcfProfile ProfileUpdate(WcfProfile update);

        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        WcfScheduledReport ScheduledReportUpdate(WcfScheduledReport update);

        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        WcfShift ShiftUpdate(WcfShift update);

        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        WcfStatusType StatusTypeUpdate(WcfStatusType update);

        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        List<WcfToolChangeUpdate> ToolChangeUpdate(List<WcfToolChangeUpdate> update, int deviceLocationId);

        /// <summary>
        /// Returns a bool rather than an updated object. OnToolInstanceMasterUpdate takes the same
        /// tool id and master tool id, with a respEmpId in place of the device location.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        bool ToolInstanceChangeMasterToolUpdate(int toolId, int newMasterToolId, int deviceLocationId);

        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        WcfToolResponsibilityUpdate ToolResponsibilityUpdate(WcfToolResponsibilityUpdate update, int deviceLocationId);

        /// <summary>
        /// Takes only tool ids, not update objects, and answers with WcfToolUpdate items.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        List<WcfToolUpdate> ToolScrapAtOrgLoc(List<int> ids);

        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        WcfUnit UnitUpdate(WcfUnit update);

        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        WcfVerificationUpdate VerificationUpdate(WcfVerificationUpdate update);

        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        WcfProfilesGrantingUpdate ProfilesGrantingUpdate(WcfProfilesGrantingUpdate update);

        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        WcfTemplateUpdate TemplateUpdate(WcfTemplateUpdate update);

        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        List<WcfDefaultTool> DefaultToolsUpdate(List<WcfDefaultTool> updateList);

        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        WcfAuditTypeUpdate AuditTypeUpdate(WcfAuditTypeUpdate update);

        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        WcfPocket PocketChangeUpdate(WcfPocket update, int deviceLocationId);

        /// <summary>
        /// The isDeleting flag selects the kind of change within one operation, both here and in
        /// PersonalToolUpdate. This operation returns an int rather than a bag object.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        int TrackingBagUpdate(string bagTag, bool isDeleting, int? deviceLoggedInEmployeeIdOverride = null);

        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        List<WcfPersonalTool> PersonalToolUpdate(List<WcfPersonalTool> updates, bool isDeleting, int? deviceLoggedInEmployeeIdOverride = null);

        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        WcfReport ReportUpdate(WcfReport update);

        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        void DeleteAttachment(WcfAttachmentInfoTransferRequest.ObjectTypes objectType, int objectId, WcfAttachmentFileInfo attachmentInfo);

        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        void AddAttachmentLink(WcfAttachmentInfoTransferRequest.ObjectTypes objectType, int objectId, WcfAttachmentFileInfo attachmentInfo);

        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        WcfWorkOrderWhiteListUpdate WorkOrderWhiteListUpdate(WcfWorkOrderWhiteListUpdate update);

        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        List<WcfAutomation> AutomationUpdate(List<WcfAutomation> updates);

        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        List<WcfIssueRule> IssueRuleUpdate(List<WcfIssueRule> updates);

        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        List<WcfCategoryUpdate> CategoryUpdates(List<WcfCategoryUpdate> updates);
    }
}
