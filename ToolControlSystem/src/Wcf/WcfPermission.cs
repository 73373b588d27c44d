using System;
using System.Runtime.Serialization;
using ToolControlSystem.Enums;

namespace ToolControlSystem.Wcf
{
    /// <summary>
    /// Represents a permission setting relating to some operation the software can perform,
    /// used to enable/disable UI elements.
    /// </summary>
    [Serializable, DataContract]
    public class WcfPermission
    {
        /// <summary>
        /// There is no parameterless constructor. DataContractSerializer does not need one, because
        /// it does not run constructors when it reads an object.
        /// </summary>
        public WcfPermission(Permissions task, bool allowed)
        {
            Task = task;
            Allowed = allowed;
        }

        /// <summary>
        /// The operation the setting applies to.
        /// </summary>
        [DataMember]
        public Permissions Task { get; set; }

        /// <summary>
        /// True to permit the operation false to disable it.
        /// </summary>
        [DataMember]
        public bool Allowed { get; set; }

        /// <summary>
        /// Concise format for logging.
        /// </summary>
        public override string ToString()
        {
            // Unlike the other contracts, this one is logged through ToString, for example "Task
            // Edit True".
            return $"{nameof(Task)} {Task} {Allowed}";
        }
    }
}
