/*
 * Defines an audit type as a bindable WCF data contract. It holds the name, the confirmation and
 * tool settings, dual-user and assume-confirm flags, and options kept as JSON text in
 * OptionsSerialized. The Options property lazily deserializes that text and caches the result.
 * CanAssumeConfirm, AssumeConfirmActive and IsIndividualToolConfirmation interpret the settings
 * for a given device type, and throw for location types that do not run audits this way.
 */
using System;
using System.Text;
using Common;
using Newtonsoft.Json;
using System.Runtime.Serialization;
using ToolControlSystem.Interfaces;
using System.Xml.Serialization;
using ToolControlSystem.Wcf;
using ToolControlSystem.Enums;

namespace ToolControlSystem.Wcf
{
    [DataContract]
    [System.Serializable]
    public class WcfAuditType : NotifyPropertyChangedBase, ILoggable, IScreenObject, I_IdObject
    {
        private String mName;
        private WcfCustomText mCustomText;
        private AuditConfirmationTypes mConfirmationType;
        private Boolean mDualUser;
        private Boolean mAssumeConfirm;
        private AuditToolTypes mToolType;

        /// <summary>
        /// Caches the deserialized options. It is excluded from binary serialization and has no
        /// DataMember, so a copied or received instance rebuilds it from OptionsSerialized on first
        /// access.
        /// </summary>
        [NonSerialized]
        private AuditOptions mOptions;

        protected WcfAuditType() { }

        public WcfAuditType(Int32 id, String name, AuditConfirmationTypes confirmationType, AuditToolTypes toolType, Boolean dualUser, Boolean assumeConfirm, WcfCustomText customText, String optionsSerialized)
        {
            this.Id = id;
            this.mName = name;
            this.mConfirmationType = confirmationType;
            this.mToolType = toolType;
            this.mDualUser = dualUser;
            this.mAssumeConfirm = assumeConfirm;
            this.mCustomText = customText;
            // A null or empty string is replaced by the JSON of AuditOptions(false). This makes
            // OptionsSerialized non-empty for any instance built through this constructor.
            if (String.IsNullOrEmpty(optionsSerialized))
            {
                this.OptionsSerialized = JsonConvert.SerializeObject(new AuditOptions(false));
            }
            else
            {
                this.OptionsSerialized = optionsSerialized;
            }
        }
        /// <summary>
        /// A null options object is treated as AuditOptions(false). The object is serialized and
        /// passed to the string constructor.
        /// </summary>
        public WcfAuditType(Int32 id, String name, AuditConfirmationTypes confirmationType, AuditToolTypes toolType, Boolean dualUser, Boolean assumeConfirm, WcfCustomText customText, AuditOptions options) : this(id, name, confirmationType, toolType, dualUser, assumeConfirm, customText, JsonConvert.SerializeObject(options ?? new AuditOptions(false))) { }

        /// <summary>
        /// Sets only the id. OptionsSerialized stays null here, and the Options getter copes with
        /// that by returning defaults.
        /// </summary>
        public WcfAuditType(Int32 id)
        {
            this.Id = id;
        }

        [DataMember]
        [ExcludeFromUpdateTest]
        public Int32 Id { get; set; }

        [DataMember]
        public String Name
        {
            get { return mName; }
            set
            {
                if (this.mName != value)
                {
                    this.mName = value;
                    this.OnPropertyChanged(nameof(this.Name));
                }
            }
        }

        [DataMember]
        public WcfCustomText CustomText
        {
            get { return this.mCustomText; }
            // Unlike Name, this setter raises the change notification even when the value is
            // unchanged. ConfirmationType and ToolType behave the same way.
            set
            {
                this.mCustomText = value;
                this.OnPropertyChanged(nameof(this.CustomText));
            }
        }

        [DataMember]
        public AuditConfirmationTypes ConfirmationType
        {
            get { return this.mConfirmationType; }
            set
            {
                this.mConfirmationType = value;
                this.OnPropertyChanged(nameof(this.ConfirmationType));
            }
        }

        [DataMember]
        public Boolean DualUser
        {
            get { return this.mDualUser; }
            set
            {
                if(this.mDualUser != value)
                {
                    this.mDualUser = value;
                    this.OnPropertyChanged(nameof(this.DualUser));
                }
            }
        }

        [DataMember]
        public Boolean AssumeConfirm
        {
            get { return this.mAssumeConfirm; }
            set
            {
                if(this.mAssumeConfirm != value)
                {
                    this.mAssumeConfirm = value;
                    this.OnPropertyChanged(nameof(this.AssumeConfirm));
                }
            }
        }

        /// <summary>
        /// True only when the flag is set and the device type permits it. Unsupported device types
        /// throw from CanAssumeConfirm.
        /// </summary>
        public Boolean AssumeConfirmActive(LocationTypes deviceType)
        {
            return this.AssumeConfirm && this.CanAssumeConfirm(deviceType);
        }

        /// <summary>
        /// Example: on an OpticalToolBox, a non-master tool type whose ConfirmationType lacks the
        /// Drawer flag gives false, while a MasterTool gives true. RfidCabinet is always false.
        /// LockerHub and RotaryTambour give true unless LockerHubGroupedConfirm is set.
        /// </summary>
        public Boolean CanAssumeConfirm(LocationTypes deviceType)
        {
            switch (deviceType)
            {
                case LocationTypes.OpticalToolBox:
                    if (ToolType == AuditToolTypes.MasterTool || ConfirmationType.HasFlag(AuditConfirmationTypes.Drawer))
                    {
                        return true;
                    }
                    else
                    {
                        return false;
                    }
                case LocationTypes.RfidCabinet:
                    return false;
                case LocationTypes.LockerHub:
                case LocationTypes.RotaryTambour:
                    if (ConfirmationType.HasFlag(AuditConfirmationTypes.LockerHubGroupedConfirm))
                    {
                        return false;
                    }
                    else
                    {
                        return true;
                    }
                case LocationTypes.OrgLocation:
                case LocationTypes.WorkLocation:
                case LocationTypes.ToolCrib:
                case LocationTypes.ToolCribSub:
                case LocationTypes.Portal:
                case LocationTypes.KeylessEntry:
                    throw new NotSupportedException(deviceType.ToString());
                default:
                    throw new NotImplementedException(deviceType.ToString());
            }
        }

        /// <summary>
        /// Optical and RFID devices count as individual confirmation only when ConfirmationType is
        /// exactly Tool, with no other flags, and the tool type is not MasterTool. Locker hubs and
        /// tambours count as individual unless grouped confirmation is flagged.
        /// </summary>
        public Boolean IsIndividualToolConfirmation(LocationTypes deviceType)
        {
            switch (deviceType)
            {
                case LocationTypes.OpticalToolBox:
                case LocationTypes.RfidCabinet:
                    return this.ToolType != AuditToolTypes.MasterTool && this.ConfirmationType == AuditConfirmationTypes.Tool;
                case LocationTypes.LockerHub:
                case LocationTypes.RotaryTambour:
                    return !this.ConfirmationType.HasFlag(AuditConfirmationTypes.LockerHubGroupedConfirm);
                case LocationTypes.OrgLocation:
                case LocationTypes.WorkLocation:
                case LocationTypes.ToolCrib:
                case LocationTypes.ToolCribSub:
                case LocationTypes.Portal:
                case LocationTypes.KeylessEntry:
                    throw new NotSupportedException(deviceType.ToString());
                default:
                    throw new NotImplementedException(deviceType.ToString());
            }
        }

        [DataMember]
        public AuditToolTypes ToolType
        {
            get { return this.mToolType; }
            set
            {
                this.mToolType = value;
                this.OnPropertyChanged(nameof(this.ToolType));
                // Also raises a notification under the CanAssumeConfirm name, because that
                // method's result depends on ToolType.
                this.OnPropertyChanged(nameof(this.CanAssumeConfirm));
            }
        }

        [DataMember]
        [ExcludeFromStringCleanup]
        public String OptionsSerialized { get; set; }

        [ExcludeFromUpdateTest]
        [ExcludeFromMatchTest]
        public AuditOptions Options
        {
            // Deserializes at most once per instance, while mOptions is still null. Reassigning
            // OptionsSerialized afterwards does not change what Options returns. Null or
            // whitespace text yields AuditOptions(false).
            get
            {
                if(this.mOptions == null)
                {
                    if(string.IsNullOrWhiteSpace(this.OptionsSerialized))
                    {
                        mOptions = new AuditOptions(false);
                    }
                    else
                    {
                        mOptions = DeserializeOptions(this.OptionsSerialized);
                    }
                }
                return mOptions;
            }
        }

        public static AuditOptions DeserializeOptions(String serialized) => JsonConvert.DeserializeObject<AuditOptions>(serialized);

        public string DisplayName
        {
            get
            {
                return this.Name;
            }
        }

        /// <summary>
        /// Includes CustomText only when it is set, by calling its own LogInfo, and writes
        /// OptionsSerialized as raw JSON text.
        /// </summary>
        public String LogInfo()
        {
            var strBuilder = new StringBuilder();
            strBuilder.Append(String.Format("{0} = {1}; ", nameof(this.Id), this.Id));
            strBuilder.Append("Name = " + this.Name + "; ");
            if(this.CustomText != null)
            {
                strBuilder.Append("CustomText = " + this.CustomText.LogInfo() + "; ");
            }
            strBuilder.Append(String.Format("{0} = {1}; ", nameof(this.ConfirmationType), this.ConfirmationType));
            strBuilder.Append(String.Format("{0} = {1}; ", nameof(this.ToolType), this.ToolType));
            strBuilder.Append(String.Format("{0} = {1}; ", nameof(this.DualUser), this.DualUser));
            strBuilder.Append(String.Format("{0} = {1}; ", nameof(this.AssumeConfirm), this.AssumeConfirm));
            strBuilder.Append("OptionsSerialized = " + this.OptionsSerialized + "; ");
            return strBuilder.ToString();
        }
    }
}
