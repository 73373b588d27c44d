/*
 * Declares the operations a drop-off device calls. These cover looking up tags, logging an
 * employee in, moving tools and personal tools through drop off, pick up, confirmation, delivery,
 * receipt and completion, and reading bags, employees and tools in process. It names no callback
 * contract, and IDeviceService inherits all of its operations. Several operations take tools and
 * personal tools as two separate id lists. Every operation except LogOut declares CustomFault.
 */
using System.Collections.Generic;
using System.ServiceModel;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace ToolControlSystem.Interfaces
{
    /// <summary>
    /// Service operations of the drop-off devices: employee log in and the tools in process.
    /// </summary>
    [ServiceContract]
    public interface IDropOffDeviceService
    {
        /// <summary>
        /// Returns the interface ITagLookupResult, so the serializer can send only the concrete
        /// types listed as ServiceKnownType, WcfTrackingBag and WcfToolDisplay. Returning any other
        /// implementation fails to serialize.
        /// </summary>
        [OperationContract]
        [ServiceKnownType(typeof(WcfTrackingBag))]
        [ServiceKnownType(typeof(WcfToolDisplay))]
        [FaultContract(typeof(CustomFault))]
        ITagLookupResult TagLookup(string tag);

        /// <summary>
        /// The null default of credential2 is a C# call-site default for callers compiled against
        /// this interface, not part of the service contract.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        WcfDropOffDeviceLogInInfo LogIn(AuthenticationCredentialTypes credentialType, string credential1, string credential2 = null);

        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        WcfPersonalTool[] GetPersonalToolDropOffCandidatesList(int employeeId);

        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        WcfTrackingBag[] TrackingBagPickupListGet();

        /// <summary>
        /// Each element is an unnamed three-part value tuple. ToolsInProcessFilterByDestLocationId
        /// returns the same shape.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        List<(WcfToolInProcess, WcfToolDisplay, WcfPersonalTool)> ToolsInProcessWithToolFilterByLocationId(int locationId);

        /// <summary>
        /// Returns WcfToolInProcess items. PickUpTools, ConfirmTools and ToolsWaitingToBeReceived
        /// then take process ids rather than tool ids.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        List<WcfToolInProcess> DropOffTools(List<int> toolIds, List<int> personalToolIds, int compartment, List<WcfToolStatusUpdate> statusUpdates, string bagTag);

        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        void PickUpTools(List<int> processIds, List<WcfToolStatusUpdate> statusUpdates);

        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        void ConfirmTools(List<int> confirmedProcessIds, List<int> notInBagProcessIds, List<WcfToolStatusUpdate> statusUpdates);

        /// <summary>
        /// isFromDevice is also taken by CompleteToolProcesses. Both operations receive tool and
        /// personal tool ids, not process ids.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        List<WcfToolInProcess> DeliveringTools(List<int> toolIds, List<int> personalToolIds, int courierId, int destinationEmpId, int destinationLocationId, bool isFromDevice);

        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        void ToolsWaitingToBeReceived(int compartment, int destinationEmployeeId, List<int> processIds);

        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        void ReceiveTools(List<int> toolIds, List<int> personalToolIds);

        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        void CompleteToolProcesses(List<int> toolIds, List<int> personalToolIds, bool isFromDevice);

        /// <summary>
        /// Declares no CustomFault, unlike every other operation of this contract.
        /// </summary>
        [OperationContract]
        void LogOut();

        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        WcfToolDisplay[] GetToolsByTrackingId(int id);

        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        WcfPersonalTool[] PersonalToolsGetByTrackingId(int trackingId);

        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        WcfEmployee[] GetEmployeesWithIssuedTools();

        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        WcfTrackingBag TrackingBagGet(string tag);

        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        List<WcfToolInProcess> ToolsInProcessFilterByLocationIdOrDestLocationId(int locationId);

        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        List<(WcfToolInProcess, WcfToolDisplay, WcfPersonalTool)> ToolsInProcessFilterByDestLocationId(int destLocationId);

        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        bool ValidateAvailableTag(string tag);
    }
}
