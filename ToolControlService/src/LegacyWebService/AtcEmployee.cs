/*
 * Serializable employee record for the legacy web service contract; its members are data contract
 * properties with no logic.
 */
using System.Runtime.Serialization;

namespace ToolControlService.LegacyWebService {
    /// <summary>
    /// Legacy wire contract for an employee; EmployeeNumber is the customer id.
    /// </summary>
    [DataContract]
    public class AtcEmployee : IExtensibleDataObject {
        /// <summary>
        /// The data contract serializer fills this with members it does not recognize, so they
        /// survive reading a record and writing it back.
        /// </summary>
        public ExtensionDataObject ExtensionData { get; set; }

        [DataMember]
        public int EmployeeId { get; set; }

        [DataMember]
        public string EmployeeNumber { get; set; }

        [DataMember]
        public string UserName { get; set; }

        [DataMember]
        public string Password { get; set; }

        /// <summary>
        /// Bool members that are missing from an incoming message stay false.
        /// </summary>
        [DataMember]
        public bool ForcePasswordChange { get; set; }

        [DataMember]
        public string BadgeNumber { get; set; }

        [DataMember]
        public string Title { get; set; }

        [DataMember]
        public string FirstName { get; set; }

        [DataMember]
        public string MiddleInitial { get; set; }

        [DataMember]
        public string LastName { get; set; }

        [DataMember]
        public bool Deactivated { get; set; }

        /// <summary>
        /// The admin profile is carried as text rather than as an id.
        /// </summary>
        [DataMember]
        public string AdminProfile { get; set; }

        [DataMember]
        public string Email { get; set; }
    }
}
