using System;
using System.ComponentModel;
using System.Text;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using Common;
using ToolControlSystem.Interfaces;
using ToolControlSystem.DisplayClasses;
using ToolControlSystem.Enums;
using ToolControlSystem;

namespace ToolControlSystem.Wcf
{
    /// <summary>
    /// Contract for employee
    /// </summary>
    [Serializable]
    [DataContract]
    public class WcfEmployee : NotifyPropertyChangedBase, ILoggable, IActiveScreenObject, I_IdObject, IActiveObject, IHotLinkListProvider, IImagePusherInfo
    {
        #region private members
        private string mLastName;
        private string mFirstName;
        private string mMiddleInitial;
        private string mTitle;
        private string mCustomerId;
        private string mUserName;
        private int mHomeLocationId;
        private DateTime? mImageUpdated;
        private string mEmail;
        private string mCellPhone;
        private int? mCarrier;
        private string mBadge;
        private WcfTemporaryBadge mTemporaryBadge;
        private Languages? mLanguage;
        #endregion

        #region public members

        /// <summary>
        /// Gets or sets Id
        /// </summary>
        [ExcludeFromUpdateTest]
        [DataMember]
        public int Id { get; set; }

        /// <summary>
        /// Gets or sets Deactivated
        /// </summary>
        [DataMember]
        public bool Deactivated { get; set; }

        /// <summary>
        /// Gets or sets Last Name
        /// </summary>
        [DataMember]
        public string LastName
        {
            get { return mLastName; }
            set
            {
                // The change check skips the notification when an equal value is assigned,
                // including null over null.
                if (mLastName != value)
                {
                    mLastName = value;
                    OnPropertyChanged(nameof(LastName));
                }
            }
        }

        /// <summary>
        /// Gets or sets First Name
        /// </summary>
        [DataMember]
        public string FirstName
        {
            get { return mFirstName; }
            set
            {
                if (mFirstName != value)
                {
                    mFirstName = value;
                    OnPropertyChanged(nameof(FirstName));
                }
            }
        }

        /// <summary>
        /// Gets or sets Middle Initial
        /// </summary>
        [DataMember]
        public string MiddleInitial
        {
            get { return mMiddleInitial; }
            set
            {
                if (mMiddleInitial != value)
                {
                    mMiddleInitial = value;
                    OnPropertyChanged(nameof(MiddleInitial));
                }
            }
        }

        /// <summary>
        /// Gets or sets Title
        /// </summary>
        [DataMember]
        public string Title
        {
            get { return mTitle; }
            set
            {
                if (mTitle != value)
                {
                    mTitle = value;
                    OnPropertyChanged(nameof(Title));
                }
            }
        }

        /// <summary>
        /// Gets Display for Name
        /// </summary>
        [DataMember]
        public string DisplayName { get; set; }

        /// <summary>
        /// Gets or sets CustomerId
        /// </summary>
        [DataMember]
        [IsDbNullable]
        public string CustomerId
        {
            get { return mCustomerId; }

            set
            {
                if (mCustomerId != value)
                {
                    mCustomerId = value;
                    OnPropertyChanged(nameof(CustomerId));
                }
            }
        }

        /// <summary>
        /// Gets or sets User Name
        /// </summary>
        [DataMember]
        [IsDbNullable]
        public string UserName
        {
            get { return mUserName; }

            set
            {
                if (mUserName != value)
                {
                    mUserName = value;
                    OnPropertyChanged(nameof(UserName));
                }
            }
        }

        ///<summary>
        ///Gets or sets HomeLocationId
        ///</summary>
        [DataMember]
        [IsDbForeignKey]
        public int HomeLocationId
        {
            get { return mHomeLocationId; }
            set
            {
                // Unlike the name setters, this setter raises PropertyChanged even when the value
                // is unchanged; Email, CellPhone, Carrier, Badge, TemporaryBadge and Language
                // behave the same way.
                mHomeLocationId = value;
                OnPropertyChanged(nameof(HomeLocationId));
            }
        }

        ///<summary>
        ///Gets or sets ShiftId
        ///</summary>
        [DataMember]
        [IsDbNullable]
        public int? ShiftId { get; set; }


        ///<summary>
        ///Gets or sets ImageUpdated
        ///</summary>
        [DataMember]
        [IsDbNullable]
        public DateTime? ImageUpdated
        {
            get { return mImageUpdated; }

            set
            {
                if (mImageUpdated != value)
                {
                    mImageUpdated = value;
                   OnPropertyChanged(nameof(ImageUpdated));
                }
            }
        }

        ///<summary>
        /// Gets or sets employee's email address
        /// </summary>
        [DataMember]
        [IsDbNullable]
        public string Email
        {
            get { return mEmail; }
            set
            {
                mEmail = value;
                OnPropertyChanged(nameof(Email));                
            }
        }
        ///<summary>
        /// Gets or sets employee's cellphone number
        /// </summary>
        [DataMember]
        [IsDbNullable]
        public string CellPhone
        {
            get { return mCellPhone; }
            set
            {
                mCellPhone = value;
                OnPropertyChanged(nameof(CellPhone));
            }
        }

        ///<summary>
        /// Gets or sets phone number Carrier
        /// </summary>
        [DataMember]
        [IsDbNullable]
        public int? Carrier
        {
            get { return mCarrier; }
            set
            {
                mCarrier = value;
                OnPropertyChanged(nameof(Carrier));
            }
        }

        /// <summary>
        /// Gets or sets Badge number
        /// </summary>
        [DataMember]
        [IsDbNullable]
        public string Badge
        {
            get { return mBadge; }
            set
            {
                mBadge = value;
                OnPropertyChanged(nameof(Badge));
            }
        }

        /// <summary>
        /// Returns the badge number, checking if there is a temp one
        /// </summary>
        /// <returns></returns>
        public string GetBadge()
        {
            // The permanent badge wins whenever it is non-empty; otherwise the temporary badge is
            // used, and the result is null if there is none.
            return !string.IsNullOrEmpty(Badge) ? Badge : TemporaryBadge?.Badge;
        }

        /// <summary>
        /// Temporary badge information
        /// </summary>
        [DataMember]
        [IsDbNullable]
        public WcfTemporaryBadge TemporaryBadge
        {
            get { return mTemporaryBadge; }
            set
            {
                mTemporaryBadge = value;
                OnPropertyChanged(nameof(TemporaryBadge));
            }
        }
        
        /// <summary>
        /// Language preference
        /// </summary>
        [DataMember]
        [IsDbNullable]
        public Languages? Language
        {
            get { return mLanguage; }
            set
            {
                mLanguage = value;
                OnPropertyChanged(nameof(Language));
            }
        }

        #endregion

        #region public methods

        /// <summary>
        /// Refreshes Display names
        /// </summary>
        public void DisplayNameRefresh()
        {
            // DisplayName is a stored value, not computed, so it goes stale after a name part
            // changes until this method is called.
            DisplayName = EmployeeNameFormatter.FormatEmployeeName(FirstName, MiddleInitial, LastName, Title);
            OnPropertyChanged("DisplayName");
        }

        /// <summary>
        /// Represents as strings
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            // Returns null until DisplayName has been set or refreshed.
            return DisplayName;
        }

        /// <summary>
        /// Clone this object
        /// </summary>
        /// <returns></returns>
        public WcfEmployee Clone()
        {
            // TemporaryBadge is shared by reference with the original instead of copied, so
            // changes made to it through either copy show in both.
            return new WcfEmployee
            {
                Id = Id,
                Deactivated = Deactivated,
                LastName = this.LastName,
                FirstName = this.FirstName,
                MiddleInitial = this.MiddleInitial,
                Title = this.Title,
                DisplayName = this.DisplayName,
                CustomerId = this.CustomerId,
                UserName = this.UserName,
                HomeLocationId = this.HomeLocationId,
                ShiftId = this.ShiftId,
                ImageUpdated = this.ImageUpdated,
                Email = this.Email,
                CellPhone = this.CellPhone,
                Carrier = this.Carrier,
                Badge = this.Badge,
                TemporaryBadge = TemporaryBadge,
                Language = this.Language
            };
        }

        #endregion

        /// <summary>
        /// Log information
        /// </summary>
        /// <returns>Log information string</returns>
        public string LogInfo()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append($"{nameof(Id)} = {Id}; ");
            sb.Append($"{nameof(Deactivated)} = {Deactivated}; ");
            sb.Append($"LastName = {LastName}; ");
            sb.Append($"FirstName = {FirstName}; ");
            sb.Append($"MiddleInitial = {MiddleInitial}; ");
            sb.Append($"Title = {Title}; ");
            sb.Append($"{nameof(HomeLocationId)} = {HomeLocationId}; ");
            sb.Append($"CustomerId = {CustomerId}; ");
            sb.Append($"UserName = {UserName}; ");
            // Nullable parts are written only when they have a value, so a missing field is left
            // out of the log rather than logged as blank.
            if (Language.HasValue)
            {
                sb.Append($"{nameof(Language)} = {Language.Value}; ");
            }
            if (ImageUpdated.HasValue)
            {
                sb.Append($"{nameof(ImageUpdated)} = {ImageUpdated}; ");
            }
            sb.Append($"Email = {Email}; ");
            sb.Append($"CellPhone = {CellPhone}; ");
            if (Carrier.HasValue)
            {
                sb.Append($"{nameof(Carrier)} = {Carrier.Value}; ");
            }
            sb.Append($"Badge = {Badge}; ");
            if (TemporaryBadge != null)
            {
                sb.Append($"TemporaryBadge = {TemporaryBadge.LogInfo()}; ");
            }
            return sb.ToString();
        }

        #region I_Image_Pusher_Members

        /// <summary>
        /// Gets the file transfer request contract
        /// </summary>
        public WcfFileTransferRequest GetImageFileTransferInfo()
        {
            // ImageUpdated.Value throws when the employee has no image timestamp, so callers must
            // check ImageUpdated first.
            return new WcfFileTransferRequest
            {
                Type = FileTypes.EmployeeImage,
                TypeIndex = Id,
                TimeStampTicks = ImageUpdated.Value.Ticks
            };
        }

        #endregion

        /// <summary>
        /// Only a single selection gets a jump link; a multi-selection returns an empty list, never
        /// null.
        /// </summary>
        public List<HotLinkOption> GetHotLinkOptions(bool isSingleSelection)
        {
            List<HotLinkOption> returnValue = new List<HotLinkOption>();
            if (isSingleSelection)
            {
                returnValue.Add(new HotLinkOption(HotLinkMenuGroupTypes.JumpLink, HotLinkObjectTypes.Employee,
                    this.Id, this.HomeLocationId));
            }
            return returnValue;
        }
    }

    /// <summary>
    /// Contract for employee access
    /// </summary>
    [Serializable]
    [DataContract]
    public class WcfEmployeeAccess
    {
        ///<summary>
        /// Employee ID
        ///</summary>
        [DataMember]
        public int EmployeeId { get; set; }

        ///<summary>
        /// Password Hash
        ///</summary>
        [DataMember]
        public string PwHash { get; set; }

        ///<summary>
        /// Password Salt
        ///</summary>
        [DataMember]
        public string PwSalt { get; set; }

        ///<summary>
        /// Number of Failed Login attempts
        ///</summary>
        [DataMember]
        public int NumFailedLogins { get; set; }

        ///<summary>
        /// Last Login Time
        ///</summary>
        [DataMember]
        public DateTime? LastLogin { get; set; }

        ///<summary>
        /// Last Password Change
        ///</summary>
        [DataMember]
        public DateTime? LastPwChange { get; set; }

        ///<summary>
        /// Force Password Change
        ///</summary>
        [DataMember]
        public bool ForcePwChange { get; set; }

        /// <summary>
        /// Flag for deletion
        /// </summary>
        [DataMember]
        public bool Delete { get; set; }

        /// <summary>
        /// Log information
        /// </summary>
        /// <returns>Log information string</returns>
        public string LogInfo()
        {
            // The password hash and salt are never written to the log; only counters, dates and
            // flags are logged.
            StringBuilder sb = new StringBuilder();
            sb.Append($"{nameof(EmployeeId)} = {EmployeeId}; ");
            sb.Append($"{nameof(NumFailedLogins)} = {NumFailedLogins}; ");
            if (LastLogin.HasValue)
            {
                sb.Append($"{nameof(LastLogin)} = {LastLogin.Value}; ");
            }
            // Unlike LastLogin, this date is logged even when it is null, which produces an empty
            // value.
            sb.Append($"{nameof(LastPwChange)} = {LastPwChange}; ");
            sb.Append($"{nameof(ForcePwChange)} = {ForcePwChange}; ");
            sb.Append($"{nameof(Delete)} = {Delete}; ");
            return sb.ToString();
        }
    }


    /// <summary>
    /// Contract for an employee PIN/role
    /// </summary>
    [Serializable]
    [DataContract]
    public class WcfEmployeePin : ILoggable
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public WcfEmployeePin(int employeeId, string hash, string salt)
            : this(employeeId, hash, salt, null)
        {
        }

        /// <summary>
        /// Constructor
        /// </summary>
        public WcfEmployeePin(int employeeId, string pin)
            : this(employeeId, null, null, pin)
        {
        }

        /// <summary>
        /// Constructor
        /// </summary>
        private WcfEmployeePin(int employeeId, string hash, string salt, string pin)
        {
            // Either the plain PIN or the hash and salt are set, never both: the public
            // constructors pass null for the other side.
            EmployeeId = employeeId;
            Hash = hash;
            Salt = salt;
            Pin = pin;
        }

        /// <summary>
        /// Some Serialization calls that call this default constructor need to be here.
        /// </summary>
        private WcfEmployeePin()
        {
        }

        /// <summary>
        /// Employee id
        /// </summary>
        [DataMember]
        [ExcludeFromUpdateTest]
        public int EmployeeId { get; private set; }

        /// <summary>
        /// PIN hash
        /// </summary>
        [DataMember]
        public string Hash { get; private set; }

        /// <summary>
        /// PIN salt
        /// </summary>
        [DataMember]
        public string Salt { get; private set; }

        /// <summary>
        /// PIN value
        /// </summary>
        [DataMember]
        [ExcludeFromUpdateTest]
        [ExcludeFromMatchTest]
        public string Pin { get; private set; }

        /// <summary>
        /// Flag for deletion
        /// </summary>
        [DataMember]
        [ExcludeFromUpdateTest]
        [ExcludeFromMatchTest]
        public bool Delete { get; set; }

        /// <summary>
        /// Duplicate the wcf employee PIN
        /// </summary>
        /// <returns></returns>
        public WcfEmployeePin Copy()
        {
            // A copy keeps the plain PIN if one is present, but it does not carry over the Delete
            // flag.
            return new WcfEmployeePin(EmployeeId, Hash, Salt, Pin);
        }

        /// <summary>
        /// Data to update the salt and hash
        /// </summary>
        /// <param name="salt"></param>
        /// <param name="hash"></param>
        /// <param name="employeeIdOverride"></param>
        public void UpdateSaltAndHash(string salt, string hash, int? employeeIdOverride = null)
        {
            // Clearing the PIN once a hash exists means NeedsServiceUpdate turns false unless the
            // object is marked for deletion.
            Pin = null;
            Salt = salt;
            Hash = hash;
            // When no override is given, the current employee id is kept.
            EmployeeId = employeeIdOverride ?? EmployeeId;
        }

        /// <summary>
        /// Indicates that this contract needs to be sent to the service
        /// is not crypto protected so always sends null as the pin,
        /// unless it needs deletion
        /// </summary>
        [ExcludeFromUpdateTest]
        [ExcludeFromMatchTest]
        public bool NeedsServiceUpdate
        {
            // A plain PIN present means the value has not yet been hashed and sent to the service;
            // deletion also needs the service.
            get { return Pin != null || Delete; }
        }

        /// <summary>
        /// Log information
        /// </summary>
        /// <returns>Log information string</returns>
        public string LogInfo()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append($"{nameof(EmployeeId)} = {EmployeeId}; ");
            // Only the presence of the PIN, hash and salt is logged, never their values.
            if (Pin != null)
            {
                sb.Append("Pin; ");
            }
            if (Hash != null)
            {
                sb.Append("Hash; ");
            }
            if (Salt != null)
            {
                sb.Append("Salt; ");
            }
            sb.Append($"{nameof(Delete)} = {Delete}; ");
            return sb.ToString();
        }

        /// <summary>
        /// Create delete instance default
        /// </summary>
        public static WcfEmployeePin CreateDeleteDefault(int employeeId)
        {
            // Create Default Instance of PIN/Role obj for delete
            return new WcfEmployeePin(employeeId, "delete", "delete") { Delete = true };
        }
    }


    /// <summary>
    /// Specialized Token for Employee
    /// </summary>
    [Serializable]
    [DataContract]
    public class WcfEmployeeToken : BaseWcfToken
    {
        /// <summary>
        /// The employee id doubles as the token's base identifier, written in string form.
        /// </summary>
        public WcfEmployeeToken(int employeeId, long issuedAt, long notBefore, long expires)
            : base(employeeId.ToString(), issuedAt, notBefore, expires)
        {
            EmployeeId = employeeId;
        }

        ///<summary>
        /// Employee ID
        ///</summary>
        [DataMember]
        public int EmployeeId { get; set; }

        /// <summary>
        /// Employee Name
        /// </summary>
        [DataMember]
        public string EmployeeName { get; set; }

        public override string LogInfo()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append($"{nameof(EmployeeId)} = {EmployeeId}; ");
            // The employee fields come first, then the base token's own log text.
            sb.Append(base.LogInfo());
            return sb.ToString();
        }
    }

    /// <summary>
    /// Contract for Employee Full Update
    /// </summary>
    [Serializable]
    [DataContract]
    public class WcfEmployeeUpdate : ILoggable
    {
        /// <summary>
        /// Employee
        /// </summary>
        [DataMember]
        public WcfEmployee Employee { get; set; }

        /// <summary>
        /// Employee Access
        /// </summary>
        [DataMember]
        public WcfEmployeeAccess EmployeeAccess { get; set; }

        /// <summary>
        /// Employee Pin
        /// </summary>
        [DataMember]
        public WcfEmployeePin EmployeePin { get; set; }

        ///<summary>
        /// Location Profiles
        ///</summary>
        [DataMember]
        public List<WcfProfileRelation> LocationProfiles { get; set; }

        ///<summary>
        /// Employee Groups
        ///</summary>
        [DataMember]
        public List<int> Groups { get; set; }

        ///<summary>
        /// Employee Certifications
        ///</summary>
        [DataMember]
        public List<int> Certifications { get; set; }


        /// <summary>
        /// Log information
        /// </summary>
        /// <returns>Log information string</returns>
        public string LogInfo()
        {
            StringBuilder sb = new StringBuilder();
            // Each part is optional; null parts are skipped, and lists are logged only as counts.
            if (Employee != null)
            {
                sb.Append(Employee.LogInfo());
            }
            if (EmployeeAccess != null)
            {
                sb.Append(EmployeeAccess.LogInfo());
            }
            if (EmployeePin != null)
            {
                sb.Append(EmployeePin.LogInfo());
            }
            if (LocationProfiles != null)
            {
                sb.Append($"{nameof(LocationProfiles)} count {LocationProfiles.Count()}; ");
            }
            if (Groups != null)
            {
                sb.Append($"{nameof(Groups)} count {Groups.Count()}; ");
            }
            if (Certifications != null)
            {
                sb.Append($"{nameof(Certifications)} count {Certifications.Count()}; ");
            }
            return sb.ToString();
        }
    }
}
