using System;
using System.Linq;
using System.Runtime.Serialization;
using System.Text;
using Common;
using ToolControlSystem.Enums;
using ToolControlSystem.Interfaces;

namespace ToolControlSystem.Wcf
{
    /// <summary>
    /// Represents a PersonalTool in the database as a serializable DataContract.
    /// </summary>
    [Serializable, DataContract]
    public class WcfPersonalTool : NotifyPropertyChangedBase, ILoggable
    {
        private string mPartNumber;
        private string mDescription;
        private string mNotes;

        /// <summary>
        /// mStatuses is a cache derived from mStatusFlags; it is null whenever it has to be
        /// rebuilt.
        /// </summary>
        private ToolStatuses[] mStatuses;
        private ulong mStatusFlags;

        /// <summary>
        /// The primary key to the Tool table. (ToolID field)
        /// </summary>
        [ExcludeFromUpdateTest]
        [DataMember]
        public int Id { get; set; }

        /// <summary>
        /// Part of the pseudo foreign key for the Employee table.
        /// </summary>
        [DataMember]
        public int OwnerId { get; set; }

        /// <summary>
        /// The Tool's part number
        /// </summary>
        [DataMember]
        public string PartNumber
        {
            get { return mPartNumber; }
            set { if (mPartNumber != value) { mPartNumber = value; OnPropertyChanged(nameof(PartNumber)); } }
        }

        /// <summary>
        /// A shortened version of what the Tool is
        /// </summary>
        [DataMember]
        public string Description
        {
            get { return mDescription; }
            set { if (mDescription != value) { mDescription = value; OnPropertyChanged(nameof(Description)); } }
        }

        /// <summary>
        /// Free-form notes about the Tool
        /// </summary>
        [DataMember]
        public string Notes
        {
            get { return mNotes; }
            set { if (mNotes != value) { mNotes = value; OnPropertyChanged(nameof(Notes)); } }
        }

        /// <summary>
        /// Bit field of the Tool's statuses.
        /// </summary>
        [DataMember]
        public ulong StatusFlags
        {
            get
            {
                return mStatusFlags;
            }
            set
            {
                if (mStatusFlags != value)
                {
                    mStatusFlags = value;
                    // Clearing the cache makes the next read of Statuses rebuild it from the new
                    // bits. Unlike the string properties, this setter raises no change
                    // notification.
                    mStatuses = null; // invalidate Statuses
                }
            }
        }

        /// <summary>
        /// The statuses set in the StatusFlags bit field, as an array of enum values.
        /// </summary>
        [ExcludeFromMatchTest]
        [ExcludeFromUpdateTest]
        public ToolStatuses[] Statuses
        {
            get
            {
                if (mStatuses == null)
                {
                    // Bit i of the flags becomes ToolStatuses value i. For example, flags 5
                    // (binary 101) gives statuses 0 and 2. The bits are read from the bytes
                    // GetBytes returns, so the order is low bit first on little-endian hosts.
                    mStatuses =
                        (
                            from pair in new System.Collections.BitArray(BitConverter.GetBytes(StatusFlags))
                                .Cast<bool>()
                                .Select((isSet, idx) => new { isSet = isSet, idx = idx })
                            where pair.isSet
                            select (ToolStatuses)pair.idx
                        )
                        .ToArray<ToolStatuses>();
                }
                return mStatuses;
            }
            set
            {
                // Setting this caches the array the caller passed in as it is, so later edits to
                // that array show through Statuses but do not update StatusFlags.
                mStatuses = value;
                if (value == null)
                {
                    mStatusFlags = 0;
                }
                else
                {
                    // Each status adds 2^n, so a status listed twice adds its bit twice and
                    // carries into the next bit. The conversion through Math.Pow and double is
                    // exact only up to bit 52.
                    ulong tempSum = 0;
                    (
                        from ToolStatuses ts in value
                        select (ulong)Math.Pow(2, (int)ts)
                        ).ToList<ulong>().ForEach((v) => tempSum += v);
                    mStatusFlags = tempSum;
                }
            }
        }

        /// <summary>
        /// Display String for OwnerDisplayName (not a member of the Tool Table)
        /// </summary>
        [DataMember]
        [ExcludeFromMatchTest]
        [ExcludeFromUpdateTest]
        public string OwnerDisplayName
        {
            get; set;
        }

        /// <summary>
        /// Writes key information into a string for purposes of the activity log.
        /// </summary>
        /// <returns></returns>
        public string LogInfo()
        {
            var info = new StringBuilder();
            info.Append($"{nameof(Id)} = {Id};");
            info.Append($"{nameof(OwnerId)} = {OwnerId};");
            if (OwnerDisplayName != null)
            {
                info.Append($"{nameof(OwnerDisplayName)} = {OwnerDisplayName};");
            }
            info.Append($"{nameof(PartNumber)} = {PartNumber};");
            info.Append($"{nameof(Description)} = {Description};");
            info.Append($"{nameof(Notes)} = {Notes};");

            // the use of an enum type for ToolStatuses allows the next bit of string code to do this kind of nice
            // formatting directly
            if (Statuses.Length > 0)
            {
                // Both the raw number and the names are logged, for example "(5) A, C".
                info.Append($"{nameof(Statuses)}: ({StatusFlags}) {string.Join(", ", Statuses)}");
            }
            return info.ToString();
        }
    }
}
