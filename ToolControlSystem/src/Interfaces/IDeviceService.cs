/*
 * Declares what a device calls beyond the operations it inherits. That covers connecting by serial
 * number or token, JWT requests, the join steps, syncing of drawers, pockets, part numbers and
 * sub-locations, and reports of logs, sessions, batteries and parameters. The inherited
 * IAdminClientService names IAdminClientServiceCallback, so WCF requires the callback named here
 * to derive from it, which IDeviceServiceCallback does. Every operation declared here lists
 * CustomFault.
 */
using System.Collections.Generic;
using System.ServiceModel;
using ToolControlSystem.Wcf;

namespace ToolControlSystem.Interfaces
{
    /// <summary>
    /// Service operations of the devices: connect, join, sync and the reports of the device's data.
    /// It takes in the admin and drop-off operations too; the service's endpoints expose this contract.
    /// </summary>
    [ServiceContract(CallbackContract = typeof(IDeviceServiceCallback))]
    public interface IDeviceService : IAdminClientService, IDropOffDeviceService
    {
        /// <summary>
        /// The only operation declared in this contract that takes no argument, so it needs no
        /// serial number or token.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        WcfServiceInfo GetServiceInfo();

        /// <summary>
        /// Differs from Connect only by the leading token argument, and both return
        /// WcfBasicConnectionInfo.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        WcfBasicConnectionInfo TokenConnect(string token, string serialNumber, string softwareVersion);

        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        WcfBasicConnectionInfo Connect(string serialNumber, string softwareVersion);

        /// <summary>
        /// credentialType is a plain int here, while LogIn on IDropOffDeviceService takes the
        /// AuthenticationCredentialTypes enum. JoinServiceStart uses the same int and two
        /// credential strings.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        string JwtTokenRequest(string serialNumber, int credentialType, string credential1, string credential2);

        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        bool JwtTokenAuthenticate(string token);

        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        void ReportEventLog(List<WcfEventLog> eventLogs);

        /// <summary>
        /// Sends the device's part info as WcfNewToolMasterInfo items and gets back a list of a
        /// different type, WcfDevicePartNumberSyncInfo.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        List<WcfDevicePartNumberSyncInfo> SyncDevicePartNumbers(List<WcfNewToolMasterInfo> devicePartInfo);

        /// <summary>
        /// Takes the responsible employee's id beside the drawer info. UpdateDrawerRois takes the
        /// same WcfDeviceDrawerSyncInfo type, and OnDeviceDrawerSyncUpdated passes that type to
        /// clients.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        List<WcfPocketSyncData> SyncDeviceDrawer(WcfDeviceDrawerSyncInfo drawerInfo, int responsibleEmployeeId);

        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        void UpdatePocketSignatures(List<WcfPocketSignature> pocketSignatures);

        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        void UpdateDrawerData(WcfDrawerData drawerData);

        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        WcfDeviceSubLocationSyncInfo SyncSubLocations(WcfDeviceSubLocationSyncInfo deviceSubLocationInfo);

        /// <summary>
        /// Takes serial number, version and credentials. JoinServiceMerge carries only a
        /// deactivateTools flag, so what it acts on is not among its arguments.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        WcfDeviceJoinServiceInfo JoinServiceStart(string serialNumber, string versionNumber, int credentialType, string credential1, string credential2);

        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        void BackupDeviceParameters(List<WcfParameter> parameters);

        /// <summary>
        /// Takes and returns a list of WcfToolUpdate, while GetToolUpdate reads a single one by
        /// tool id.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        List<WcfToolUpdate> UpdateTools(List<WcfToolUpdate> updates);

        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        void JoinServiceMerge(bool deactivateTools);

        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        void ReportBatteryStatus(List<WcfBattery> statuses);

        /// <summary>
        /// Adds one default tool, while DefaultToolsUpdate on IAdminClientService takes a list;
        /// both use WcfDefaultTool.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        WcfDefaultTool AddDefaultTool(WcfDefaultTool defaultTool);

        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        void FileTransferComplete(WcfFileTransferRequest request);

        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        void ReportSession(WcfSession session);

        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        WcfToolUpdate GetToolUpdate(int toolId);

        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        void ToolResponsibilityUpdateComplete(int toolId);

        /// <summary>
        /// Takes only the pocket, while PocketChangeUpdate on IAdminClientService adds a
        /// deviceLocationId.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        WcfPocket UpdatePocket(WcfPocket update);

        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        List<WcfCompartmentUpdate> UpdateCompartment(List<WcfCompartmentUpdate> update);

        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        void UpdateDrawerRois(WcfDeviceDrawerSyncInfo update);

        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        WcfDeviceUpdate DeviceUpdate(WcfDeviceUpdate update);

        /// <summary>
        /// This operation and GetEmployeeAvailableAssignedToolInfo both take an employee id and
        /// return lists of WcfIssueRuleStat.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        List<WcfIssueRuleStat> GetEmployeeIssuedInfo(int employeeId);

        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        List<WcfIssueRuleStat> GetEmployeeAvailableAssignedToolInfo(int employeeId);
    }
}
