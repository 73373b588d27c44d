/*
 * Defines the data contract objects exchanged over WCF: server and database connection settings,
 * battery readings, tool categories, certifications, compartments and compartment event histories.
 * Most types offer a LogInfo method that flattens their values into "name = value; " text for
 * logging. A compartment number is either a flex hub door number from 1 to 127 or a bit-packed
 * tambour address, and static helpers on WcfCompartment encode, decode, classify and format it.
 * Compartment events travel as one JSON string that is turned back into objects on first access.
 * Update types add delete flags or sentinel values so one object can carry an add, change or
 * removal.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Text;
using ToolControlSystem.Enums;
using ToolControlSystem.Interfaces;
using Common;
using System.Runtime.Serialization;
using Newtonsoft.Json;

namespace ToolControlSystem.Wcf
{
	#region WCF structures

	//The public WCF definition of the structures we will be using.

	#region ConnectionInfo
	[DataContract]
	public class WcfBasicConnectionInfo
	{
		/// <summary>
		/// No parameterless constructor is declared; DataContractSerializer creates instances
		/// without running constructors, so a received object gets its values only from the
		/// DataMember properties.
		/// </summary>
		public WcfBasicConnectionInfo(string softwareVersion, int streamingPort)
		{
			SoftwareVersion = softwareVersion;
			StreamingPort = streamingPort;
		}

        /// <summary>
        /// Software version of the server
        /// </summary>
        [DataMember] public string SoftwareVersion { get; set; }

        /// <summary>
        /// Port used for transferring large amount of data
        /// </summary>
        [DataMember] public int StreamingPort { get; set; }

		/// <summary>
		/// Produces text such as "SoftwareVersion: 2.1; StreamingPort: 8001; ".
		/// </summary>
		public string LogInfo()
		{
			return string.Format("{0}: {1}; {2}: {3}; ", nameof(SoftwareVersion), SoftwareVersion, nameof(StreamingPort), StreamingPort);
		}
	}

	[DataContract]
	public class WcfDbConnectionInfo
	{
		public WcfDbConnectionInfo(bool useService, string server, string database, string account, string credentials)
		{
			UseServiceForDbCalls = useService;
			Server = server;
			Database = database;
			Account = account;
			Credentials = credentials;
		}

        /// <summary>
        /// If true then client is using WCF instead of making direct calls to the database
        /// </summary>
        [DataMember] public bool UseServiceForDbCalls { get; set; }
        /// <summary>
        /// Name of the machine containing the ToolControlSystem database
        /// </summary>
        [DataMember] public string Server { get; set; }
        /// <summary>
        /// Name of database on the server containing tools
        /// </summary>
        [DataMember] public string Database { get; set; }
        /// <summary>
        /// Account for logging into the database on the server
        /// </summary>
        [DataMember] public string Account { get; set; }
        /// <summary>
        /// Password for account logging into database
        /// </summary>
        [DataMember] public string Credentials { get; set; }

		/// <summary>
		/// Writes four of the five members; Credentials is never put in the log string.
		/// </summary>
		public string LogInfo()
		{
			return string.Format("{0}: {1}; {2}: {3}; {4}: {5}; {6}: {7}; ", nameof(UseServiceForDbCalls), UseServiceForDbCalls, nameof(Server), Server, nameof(Database), Database, nameof(Account), Account);
		}
	}

	[DataContract]
	public class WcfServiceInfo
	{
		/// <summary>
		/// ConnectionURL is not set here; it is not a DataMember, so a copy received over WCF has
		/// it null until the receiving side assigns it.
		/// </summary>
		public WcfServiceInfo(string serviceName, string computerName, int port, int streamingPort, string fileServerPath, bool disableAttachments, bool disableGZipStreaming, bool disableBinaryFormatterStreaming, int dashboardRefreshDelaySeconds)
		{
			ServiceName = serviceName;
			ComputerName = computerName;
			Port = port;

			StreamingPort = streamingPort;
			FileServerPath = fileServerPath;
			DisableAttachments = disableAttachments;
            DisableGZipStreaming = disableGZipStreaming;
            DisableBinaryFormatterStreaming = disableBinaryFormatterStreaming;
			DashboardRefreshDelaySeconds = dashboardRefreshDelaySeconds;
		}

        /// <summary>
        /// Name of the computer running ToolControlSystemWcfService
        /// </summary>
        [DataMember] public string ServiceName { get; set; }

        /// <summary>
        /// Name of the computer we are currently making connection to
        /// </summary>
        [DataMember] public string ComputerName { get; set; }

        /// <summary>
        /// Port service is listening on.
        /// Must be open in firewall
        /// </summary>
        [DataMember] public int Port { get; set; }

        /// <summary>
        /// Port on ToolControlSystemWcfService
        /// Used for transferring large amounts of data
        /// Must be open in firewall.
        /// </summary>
        [DataMember] public int StreamingPort { get; set; }

        /// <summary>
        /// Path to the ATTACHMENT folder
        /// </summary>
        [DataMember] public string FileServerPath { get; set; }
        /// <summary>
        /// True if this server cannot store image attachments
        /// </summary>
        [DataMember] public bool DisableAttachments { get; set; }

        /// <summary>
        /// True if binary formatter streaming is disabled.
        /// </summary>
        [DataMember] public bool DisableBinaryFormatterStreaming { get; set; }

        /// <summary>
        /// True if compression is disabled.  Compression is also specifiable
        /// on a per-request basis
        /// </summary>
        [DataMember] public bool DisableGZipStreaming { get; set; }

		/// <summary>
		/// The amount of time the dashboard waits before refreshing its data.  Zero disable refreshing.
		/// </summary>
		[DataMember] public int DashboardRefreshDelaySeconds { get; set; }

        /// <summary>
        /// Set at run time
        /// </summary>
        public string ConnectionURL { get; set; }

		public string ComputerNameAndConnectionURL
		{
			get
			{
				if(!string.IsNullOrEmpty(ConnectionURL) && !string.IsNullOrEmpty(ComputerName))
				{
					return ConnectionURL + " (" + ComputerName + ")";
				}
				else if(!string.IsNullOrEmpty(ComputerName))
				{
					return ComputerName;
				}
				else
				{
					return ConnectionURL;
				}
			}
		}

		/// <summary>
		/// Null strings show up as empty text after their label rather than throwing.
		/// </summary>
		public string LogInfo()
		{
			StringBuilder sb = new StringBuilder();

			sb.Append("ServiceName: " + ServiceName + "; ");
			sb.Append("ComputerName: " + ComputerName + "; ");
			sb.Append("ConnectionURL: " + ConnectionURL + "; ");

			sb.Append($"{nameof(Port)}: {Port}; ");
			sb.Append($"{nameof(StreamingPort)}: {StreamingPort}; ");
			sb.Append("FileServerPath: " + FileServerPath + "; ");
			sb.Append($"{nameof(DisableAttachments)}: {DisableAttachments}; ");
			sb.Append($"{nameof(DisableBinaryFormatterStreaming)}: {DisableBinaryFormatterStreaming}; ");
            sb.Append($"{nameof(DisableGZipStreaming)}: {DisableGZipStreaming}; ");
			sb.Append($"{nameof(DashboardRefreshDelaySeconds)}: {DashboardRefreshDelaySeconds}; ");
			return sb.ToString();
		}
	}

	[DataContract]
	public class WcfAdminConnectionInfo
	{
		/// <summary>
		/// AuthenticationType is not a constructor argument and keeps its enum default until
		/// assigned.
		/// </summary>
		public WcfAdminConnectionInfo(WcfBasicConnectionInfo connectionInfo, WcfDbConnectionInfo dbInfo, WcfServiceInfo serviceInfo)
		{
			ConnectionInfo = connectionInfo;
			DbInfo = dbInfo;
			ServiceInfo = serviceInfo;
		}

        /// <summary>
        /// Version of the server and server parameters
        /// </summary>
        [DataMember] public WcfBasicConnectionInfo ConnectionInfo { get; set; }

        /// <summary>
        /// Additional info about how to communicate with the server
        /// </summary>
        [DataMember] public WcfDbConnectionInfo DbInfo { get; set; }

        /// <summary>
        /// Additional info about how to communicate with the WCF service
        /// </summary>
        [DataMember] public WcfServiceInfo ServiceInfo { get; set; }

        /// <summary>
        /// Current authentication mode
        /// </summary>
        [DataMember] public AuthenticationMode AuthenticationType { get; set; }

		public string LogInfo()
		{
			// Each null part is replaced by a "... null" marker, so a partly filled object can
			// still be logged.
			return $"{ConnectionInfo?.LogInfo() ?? "ConnectionInfo null"} {DbInfo?.LogInfo() ?? "DbInfo null"}; {ServiceInfo?.LogInfo() ?? "ServiceInfo null"}; {nameof(AuthenticationType)}: {AuthenticationType} ";
		}
	}
	#endregion

	#region Battery

	//This stores low frequency static data
	[Serializable]
	[DataContract]
	public class WcfBattery : ILoggable
	{
		/// <summary>
		/// The public parameterless constructor lets WcfBattery itself satisfy the new() constraint
		/// of Clone&lt;T&gt;.
		/// </summary>
		public WcfBattery()
		{
        }

		[ExcludeFromUpdateTest]
        [DataMember]
		public string SerialNumber { get; set; }

		[DataMember]
		public Int32 Slot { get; set; }

		[DataMember]
		public bool UpsSlot { get; set; }

		[DataMember]
		[IsDbForeignKey]
		public int LocationId { get; set; }

		[DataMember]
		public int ChargeLevel { get; set; }

		[DataMember]
		public int ChargeCapacity { get; set; }

		/// <summary>
		/// Backing field, so the setter can compare old and new state before running the change
		/// hook.
		/// </summary>
		private BatteryState mBatteryState;
		[DataMember]
		public BatteryState BatteryState { get => mBatteryState;
			set
			{

				// Assigning the same state again is ignored and the hook does not run.
				if(mBatteryState != value)
				{
					// The field is updated before the hook is called, so an override reading
					// BatteryState already sees newState.
					mBatteryState = value; OnBatteryStateChanged(mBatteryState);

				}
			}
		}

		/// <summary>
		/// Empty here; derived classes override it to react to state changes.
		/// </summary>
		protected virtual void OnBatteryStateChanged(BatteryState newState)
		{

		}


		[DataMember]
		public DateTime LastUpdatedTime { get; set; }

		[DataMember]
		public DateTime ManufacturingDate { get; set; }

		[DataMember]
		public double TemperatureDegF { get; set; }


		[DataMember]
		public int? ChargingStatus { get; set; }

		[DataMember]
		public int? SafetyStatus { get; set; }

		/// <summary>
		/// Converts with (F - 32) * 5 / 9 in double arithmetic: 77.0 gives "77.0°F (25.0°C)".
		/// </summary>
		public string TemperatureDisplay { get { return $"{TemperatureDegF:0.0}°F ({(TemperatureDegF - 32) * 5 / 9:0.0}°C)"; } }

		public int ChargePercentage
		{
			get
			{
				// Returns 0 both when capacity is zero, which avoids division by zero, and when
				// the state extension reports no battery present.
				if((0 == ChargeCapacity) || (false == BatteryState.IsBatteryPresent()))
				{
					return 0;
				}

				// Integer division truncates: ChargeLevel 2500 and ChargeCapacity 4000 give 250000
				// / 4000 = 62.
				return ((int)(ChargeLevel * 100 / ChargeCapacity));
			}
		}

		[ExcludeFromUpdateTest]
		[ExcludeFromMatchTest]
		public int Voltage { get; set; }

		[ExcludeFromUpdateTest]
		[ExcludeFromMatchTest]
		public int Current { get; set; }

		/// <summary>
		/// Current's sign is dropped, so charging and discharging both give a positive value;
		/// |Current| * Voltage is multiplied as int before dividing by 1000d. With the mA and mV
		/// units that LogInfo uses, -1500 and 12000 give 18000.
		/// </summary>
		[ExcludeFromUpdateTest]
		[ExcludeFromMatchTest]
		public double Power { get => (Math.Abs(Current) * Voltage) / 1000d; }

		//This helper method asssumes SerialNumbers are in YYYYMMDDXXXXXXXX format.  
		//NOTE that this is assumed to be true on all of our battery packs.  
		public DateTime? ExtractManufacturingDateFromSerialNumber()
		{
			return ExtractManufacturingDateFromSerialNumber(SerialNumber);
		}

		/// <summary>
		/// Reads the first eight characters as year, month and day: "20190315..." gives 15 March
		/// 2019.
		/// </summary>
		public static DateTime? ExtractManufacturingDateFromSerialNumber(string serialNumber)
		{
			// A null serial number returns null without logging.
			if(null != serialNumber)
			{
				try
				{
					// A string shorter than eight characters makes Substring throw, non-digits
					// make Parse throw, and an impossible date such as month 13 makes the DateTime
					// constructor throw; all land in the catch below.
					int year = Int32.Parse(serialNumber.Substring(0, 4));
					int month = Int32.Parse(serialNumber.Substring(4, 2));
					int day = Int32.Parse(serialNumber.Substring(6, 2));
					return new DateTime(year, month, day);
				}
				catch(Exception ex)
				{
					// Every parse failure is logged and swallowed, so callers see only a null
					// result.
					Log.Write($"Unable to parse date from serial number ({serialNumber}): {ex}");
				}
			}

			return default(DateTime?);
		}

		public virtual string LogInfo()
		{
			StringBuilder sb = new StringBuilder();

			sb.Append("SerialNumber = " + SerialNumber + "; ");
			sb.Append($"{nameof(Slot)} = {Slot}; ");
			sb.Append($"{nameof(UpsSlot)} = {UpsSlot}; ");
			sb.Append($"{nameof(LocationId)} = {LocationId}; ");
			sb.Append($"{nameof(ChargeLevel)} = {ChargeLevel}; ");
			sb.Append($"{nameof(ChargeCapacity)} = {ChargeCapacity}; ");
			sb.Append($"{nameof(BatteryState)} = {BatteryState}; ");
			sb.Append($"{nameof(LastUpdatedTime)} = {LastUpdatedTime}; ");
			// Invariant culture keeps the date text the same on every machine, for example
			// "03/15/2019".
			sb.Append("ManufacturingDate = " + ManufacturingDate.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture) + "; ");
			sb.Append($"{nameof(TemperatureDegF)} = {TemperatureDegF:0.0}; ");
			// Status words are written in hexadecimal; a null value leaves only the label.
			sb.Append("SafetyStatus = " + SafetyStatus?.ToString("X") + "; ");
			sb.Append("ChargingStatus = " + ChargingStatus?.ToString("X") + "; ");
			sb.Append($"{nameof(Voltage)} = {Voltage} mV; ");
			sb.Append($"{nameof(Current)} = {Current} mA; ");
			sb.Append($"Watts = {Power:0.0} mW; ");

			return sb.ToString();
		}

		/// <summary>
		/// Copies every settable member into a new T, so a derived battery type can be produced
		/// from a base one; fields only a subclass defines keep T's defaults.
		/// </summary>
		public T Clone<T>() where T : WcfBattery, new()
		{
			T copy = new T();

			// This goes through the BatteryState setter, so on the copy OnBatteryStateChanged runs
			// whenever the state differs from T's initial value.
			copy.BatteryState = BatteryState;
			copy.TemperatureDegF = TemperatureDegF;
			copy.ChargeLevel = ChargeLevel;
			copy.ChargeCapacity = ChargeCapacity;
			copy.ManufacturingDate = ManufacturingDate;
			copy.SerialNumber = SerialNumber;
			copy.LastUpdatedTime = LastUpdatedTime;
			copy.Slot = Slot;
			copy.UpsSlot = UpsSlot;
			copy.LocationId = LocationId;
			copy.ChargingStatus = ChargingStatus;
			copy.SafetyStatus = SafetyStatus;
			copy.Voltage = Voltage;
			copy.Current = Current;
			return copy;
		}
	}
	#endregion

	#region Category

	[Serializable]
	[DataContract]
	public class WcfCategory : ILoggable, IScreenObject, I_IdObject
	{
		/// <summary>
		/// Fills both members; the protected constructor below is left for subclasses.
		/// </summary>
		public WcfCategory(int id, string name)
		{
			Id = id;
			Name = name;
		}

		protected WcfCategory()
		{
        }

		//This will be the unique Id in the database
		[ExcludeFromUpdateTest]
		[DataMember]
		public int Id { get; set; }

		[DataMember]
		public string Name { get; set; }

		#region IScreenObject

		/// <summary>
		/// The screen text is simply the category name.
		/// </summary>
		public string DisplayName { get => Name; }

		#endregion IScreenObject

		public string LogInfo()
		{
			StringBuilder sb = new StringBuilder();

			sb.Append($"{nameof(Id)} = {Id}; ");
			sb.Append("Name = " + Name + "; ");

			return sb.ToString();
		}

	}
	#endregion

	#region CategoryUpdate
	[Serializable]
	[DataContract]
	public class WcfCategoryUpdate : ILoggable
	{
		/// <summary>
		/// Builds a non-delete update carrying the category and the master tool ids linked to it.
		/// </summary>
		public WcfCategoryUpdate(int categoryId, string categoryName, List<int> masterToolIds)
		{
			Category = new WcfCategory(categoryId, categoryName);
			Delete = false;
			MasterToolIds = masterToolIds;
		}

		/// <summary>
		/// Builds a delete request: only the id matters, with an empty name and a null id list.
		/// </summary>
		public WcfCategoryUpdate(int categoryId)
		{
			Category = new WcfCategory(categoryId, string.Empty);
			Delete = true;
			MasterToolIds = null;
		}

		protected WcfCategoryUpdate()
		{
		}

		[DataMember]
		public WcfCategory Category { get; set; }

		[DataMember]
		public List<int> MasterToolIds { get; set; }

		[DataMember]
		public bool Delete { get; set; }

		public string LogInfo()
		{
			StringBuilder sb = new StringBuilder();

			if(null != Category)
			{
				sb.Append(Category.LogInfo());
			}

			sb.Append($"{nameof(Delete)}: {Delete}; ");

			// The id list is null for delete requests, so its count is logged only when a list is
			// present.
			if(null != MasterToolIds)
			{
				sb.Append($"{nameof(MasterToolIds)} count {MasterToolIds.Count()}; ");
			}

			return sb.ToString();
		}
	}

	#endregion

	#region Certification

	//A certification implies that a given user is certified in a technical arena.

	[Serializable]
	[DataContract]
	public class WcfCertification : NotifyPropertyChangedBase, ILoggable, IScreenObject, I_IdObject
	{
		[ExcludeFromUpdateTest]
		[DataMember]
		public int Id { get; set; }

		/// <summary>
		/// Backing field so change notification fires only when the value really changes.
		/// </summary>
		private bool mDelete;
		[ExcludeFromUpdateTest]
		[DataMember]
		public bool Delete
		{
			get => mDelete;
			set
			{
				if(mDelete != value)
				{
					mDelete = value;
                    // Raises the change event through the NotifyPropertyChangedBase base class
                    // after the new value is stored.
                    OnPropertyChanged(nameof(Delete));
                }
			}
		}

		// Cert name.  This can be added to the TEXT_CUSTOM table
		[DataMember]
		public WcfCustomText CustomText { get; set; }


		// True if the 'want access PIN' flag is set for this certification
		[DataMember]
		public bool PinRequired { get; set; }

		//IScreenObject
		public string DisplayName { get => CustomText.ToString(); }

		public string LogInfo()
		{
			StringBuilder sb = new StringBuilder();

			sb.Append($"{nameof(Id)} = {Id}; ");
			sb.Append($"{nameof(Delete)} = {Delete}; ");
			// Guards against a null CustomText, which DisplayName does not do; DisplayName throws
			// if CustomText is null.
			if(null != CustomText)
			{
				sb.Append("CustomText = " + CustomText.LogInfo() + "; ");
			}
			sb.Append($"{nameof(PinRequired)} = {PinRequired}; ");

			return sb.ToString();
		}

		public WcfCertification() : base()
		{
        }
	}
	#endregion

	#region Compartment

	[Serializable]
	[DataContract]
	public class WcfCompartment : ILoggable
	{
	
		/// <summary>
		/// Protected so only subclasses such as WcfCompartmentUpdate, and serializers, can build an
		/// empty compartment.
		/// </summary>
		protected WcfCompartment()
		{
		}

		/// <summary>
		/// compartmentNumber holds either a flex hub door number or an encoded tambour address;
		/// ToolID null means the compartment is empty.
		/// </summary>
		public WcfCompartment(int id, int locationId, CompartmentTypes type, int compartmentNumber, int? toolId = null)
		{
			ID = id;
			LocationID = locationId;
			Type = type;
			CompartmentNumber = compartmentNumber;
			ToolID = toolId;
		}

		[ExcludeFromUpdateTest]
		[DataMember]
		public int ID { get; set; }

		[DataMember]
		[IsDbForeignKey]
		public int LocationID { get; set; }

		[DataMember]
		public CompartmentTypes Type { get; set; }

		//For compartments with more than one tool, compartment 1 is the nearest spot (top/left/etc)
		[ExcludeFromUpdateTest]
		[DataMember]
		public int CompartmentNumber { get; set; }

		[DataMember]
		[IsDbForeignKey]
		public int? ToolID { get; set; }

		public virtual string LogInfo()
		{
			StringBuilder sb = new StringBuilder();

			sb.Append($"{nameof(ID)} = {ID}; ");
			sb.Append($"{nameof(LocationID)} = {LocationID}; ");
			// Builds the same "name = value; " pattern as the other lines by joining three pieces.
			sb.Append($"{nameof(CompartmentNumber)}"+" = "+$"{CompartmentNumber}"
				+ "; ");
			sb.Append($"{nameof(Type)}"+ " = " +$"{Type}"
				+ "; ");

			if(ToolID.HasValue)
			{
				sb.Append($"{nameof(ToolID)} = {ToolID.Value}; ");
			}

			return sb.ToString();
		}

		/// <summary>
		/// Screen text depends on how the number is encoded; see CompartmentNumberToString.
		/// </summary>
		public override string ToString()
		{
			return CompartmentNumberToString(CompartmentNumber);
		}

        /// <summary>
        /// Flex hub door range; MAX also serves as the 7-bit mask for the tambour column field.
        /// </summary>
        public const int COMPARTMENT_NUMBER_MIN = 1;
        public const int COMPARTMENT_NUMBER_MAX = 127;

        /// <summary>
        /// Sits outside the 1 to 127 door range; WcfCompartmentUpdate uses it to mean "clear every
        /// compartment of the location".
        /// </summary>
        public const int DELETE_ALL_COMPARTMENT_NUMBER_SENTINEL = -2;

        /// <summary>
        /// Bit 23, the top bit of the column byte; column decoding masks with 127, so this flag
        /// never changes the decoded column.
        /// </summary>
        private const int EXTRA_LARGE_BIN_BIT_MASK = 0x800000;
        /// <summary>
        /// Door numbers become localized "Door N" text; anything else is decoded as a tambour
        /// address.
        /// </summary>
        public static string CompartmentNumberToString(int compartmentNumber)
		{
			if(IsCompartmentNumberFlexHub(compartmentNumber))
			{
				return $"{ToolControlSystem.LocalizedText.GUIStrings.Door} {compartmentNumber}";
			}

			var (stack, column, shelfHeight, binHeight, deviceIndex) = DecodeTambourAddress(compartmentNumber);
			// stack 2, column 10, shelf 12, bin 4 on device 0 gives "Bin 12A:12.4"; device index 1
			// adds a "2" prefix, giving "2Bin 12A:12.4". Device 0 gets no prefix.
			return $"{(deviceIndex > 0 ? (deviceIndex + 1).ToString() : string.Empty)}Bin 1{stack}{column:X}:{shelfHeight}.{binHeight}";
		}

		/// <summary>
		/// Classification is by numeric range only, so any value from 1 to 127 is treated as a door
		/// number.
		/// </summary>
		public static bool IsCompartmentNumberFlexHub(int compartmentNumber)
		{
			// Flex hub compartment numbers are 1-based, so 1-127
			// Tambour compartment numbers are LARGER than 127
			// Tambour compartment numbers are encoded so as to be unique for the Tambour device types and per device themselves WRT their various "shelf" (row) and column HW addresses; so their numbering is per Tambour device itself only.
			return (compartmentNumber >= COMPARTMENT_NUMBER_MIN) && compartmentNumber <= COMPARTMENT_NUMBER_MAX;
		}

		/// <summary>
		/// Unpacks fields: deviceIndex from bits 26 to 31, stack from bits 24 to 25, column from
		/// bits 16 to 22, shelfHeight from bits 8 to 15 and binHeight from bits 0 to 7. The shift
		/// is arithmetic, but the masks still recover a deviceIndex stored in the sign bit.
		/// </summary>
		public static (int stack, int column, int shelfHeight, int binHeight, int deviceIndex) DecodeTambourAddress(int address)
			=> ((address >> 24) & 0x03, (address >> 16) & COMPARTMENT_NUMBER_MAX, (address >> 8) & 0xff, address & 0xff, (address >> 26) & 0x3f);

		/// <summary>
		/// Reads five bits starting at bit 26.
		/// </summary>
		public static int GetTambourDeviceNumber(int address)
			=> (address >> 26) & 0x1f;

		/// <summary>
		/// Inverse of DecodeTambourAddress, plus the optional extra large flag.
		/// </summary>
		public static int EncodeTambourAddress(int stack, int column, int shelfHeight, int binHeight, bool isExtraLargeBin, int deviceIndex)
		{
			// Each field must fit its bit width: stack 0 to 3, column 0 to 127, shelf and bin
			// heights 0 to 255, device index 0 to 63. Out-of-range values throw instead of
			// bleeding into the neighbouring fields.
			if(binHeight > 0xff || binHeight < 0 || shelfHeight > 0xff || shelfHeight < 0 || column > COMPARTMENT_NUMBER_MAX || column < 0 || stack > 0x03 || stack < 0 || deviceIndex > 63 || deviceIndex < 0)
			{
				throw new ToolControlException(new ConditionInfo(ConditionCodes.InvalidArgument, ConditionLocations.EncodeTambourAddress, $"s:{stack} c:{column} sh:{shelfHeight} bh: {binHeight} dn: {deviceIndex}"), null);
			}

			// Shifts bind tighter than |. For example, stack 1, column 5, shelf 20 and bin 6 give
			// 16777216 + 327680 + 5120 + 6 = 17110022. A deviceIndex of 32 or more sets the sign
			// bit and makes the address negative.
			int address = deviceIndex << 26 | stack << 24 | column << 16 | shelfHeight << 8 | binHeight;
			if(isExtraLargeBin)
			{
				// With the flag, the example above becomes 17110022 + 8388608 = 25498630, which
				// still decodes to column 5.
				address |= EXTRA_LARGE_BIN_BIT_MASK;
			}

			return address;
		}

		/// <summary>
		/// Values in the door range are never reported as extra large, even if bit 23 were set.
		/// </summary>
		public static bool IsExtraLargeTambourBin(int address)
			=> !IsCompartmentNumberFlexHub(address) && ((address & EXTRA_LARGE_BIN_BIT_MASK) != 0);

		/// <summary>
		/// Same column text as CompartmentNumberToString uses: stack 2, column 10 gives "12A".
		/// </summary>
		public static string FormatTambourColumnLikeSticker(int stackAddress, int columnAddress)
			=> $"1{stackAddress}{columnAddress:X1}";

		public const double ROTARY_TAMBOUR_HEIGHT_INCHES_DOUBLE = 60.0;
        /// <summary>
        /// Integer copy of the double height, 60.
        /// </summary>
        public const int ROTARY_TAMBOUR_HEIGHT_INCHES = (int)ROTARY_TAMBOUR_HEIGHT_INCHES_DOUBLE;

        public const int ROTARY_TAMBOUR_MOTOR_HOUSING_RESERVED_START = 0;

        public const int ROTARY_TAMBOUR_MOTOR_HOUSING_RESERVED_HEIGHT = 4;

        public const int ROTARY_TAMBOUR_MOTOR_HOUSING_STACK_ADDRESS = 0;

        public const int ROTARY_TAMBOUR_MOTOR_HOUSING_COLUMN_ADDRESS = 3;

        public const int ROTARY_TAMBOUR_MINIMUM_BIN_HEIGHT_INCHES = 2;
	}

	public static class CompartmentTypesExtensions
	{
		/// <summary>
		/// Each switch in this class lists every handled enum value and throws
		/// NotImplementedException for any other, so a new CompartmentTypes member must be added to
		/// each switch.
		/// </summary>
		public static bool SupportsToolInventory(this CompartmentTypes cType)
		{
			switch(cType)
			{
				case CompartmentTypes.FlexHub_Inventory:
				case CompartmentTypes.RotaryTambour_Inventory:
					return true;

				case CompartmentTypes.FlexHub_DropOff:
					return false;

				default:
					throw new NotImplementedException(cType.ToString());
			}
		}

		public static bool SupportsToolsInProcess(this CompartmentTypes cType)
		{
			switch(cType)
			{
				case CompartmentTypes.FlexHub_DropOff:
					return true;

				case CompartmentTypes.FlexHub_Inventory:
				case CompartmentTypes.RotaryTambour_Inventory:
					return false;

				default:
					throw new NotImplementedException(cType.ToString());
			}
		}

		public static bool IsFlexHubCompartment(this CompartmentTypes cType)
		{
			switch(cType)
			{
				case CompartmentTypes.FlexHub_Inventory:
				case CompartmentTypes.FlexHub_DropOff:
					return true;

				case CompartmentTypes.RotaryTambour_Inventory:
					return false;

				default:
					throw new NotImplementedException(cType.ToString());
			}
		}

		public static bool SupportsCompartmentDelete(this CompartmentTypes cType)
		{
			switch(cType)
			{
				case CompartmentTypes.FlexHub_Inventory:
				case CompartmentTypes.FlexHub_DropOff:
					return false;

				case CompartmentTypes.RotaryTambour_Inventory:
					return true;

				default:
					throw new NotImplementedException(cType.ToString());
			}
		}
	}

	[Serializable]
	[DataContract]
	public class WcfCompartmentEvent : ILoggable
	{
		/// <summary>
		/// Cache of the parsed events; it is not a DataMember and is NonSerialized, so a received
		/// copy starts with null and rebuilds it from DataSerialized.
		/// </summary>
		[NonSerialized]
		private CompartmentEventsData mEventData = null;

		/// <summary>
		/// Takes already serialized JSON; the events are parsed only when EventData is first read.
		/// </summary>
		public WcfCompartmentEvent(int compartmentID, string dataSerialized)
		{
			CompartmentID = compartmentID;
			DataSerialized = dataSerialized;
		}

		/// <summary>
		/// A null DataSerialized makes this object a delete request, as the Delete property
		/// reports.
		/// </summary>
		public WcfCompartmentEvent(int compartmentID)
		{
			CompartmentID = compartmentID;
			DataSerialized = null;
		}

		/// <summary>
		/// Serializes the list at once and keeps the object form cached, so EventData needs no
		/// parse on this instance.
		/// </summary>
		public WcfCompartmentEvent(int compartmentID, List<CompartmentEvent> events)
		{
			CompartmentID = compartmentID;
			mEventData = new CompartmentEventsData() { Events = events };
			DataSerialized = JsonConvert.SerializeObject(mEventData);
		}

		protected WcfCompartmentEvent()
		{
        }

		[ExcludeFromUpdateTest]
		[IsDbForeignKey]
		[DataMember]
		public int CompartmentID { get; set; }

		[DataMember]
		[ExcludeFromStringCleanup]
		public string DataSerialized { get; set; }

		public string LogInfo()
		{
			StringBuilder sb = new StringBuilder();

			sb.Append($"{nameof(CompartmentID)} = {CompartmentID}; ");
			sb.Append("DataSerialized = " + DataSerialized + "; ");

			return sb.ToString();
		}

		[ExcludeFromUpdateTest]
		[ExcludeFromMatchTest]
		public CompartmentEventsData EventData
		{
			get
			{
				// Parses on first read only; once cached, the result is not refreshed if
				// DataSerialized is later replaced.
				if(mEventData == null && null != DataSerialized)
				{
					mEventData = DeserializeCompartmentEvents(DataSerialized);
				}
				return mEventData;
			}
		}

		/// <summary>
		/// Parse failures from Json.NET are not caught here and reach the caller.
		/// </summary>
		public static CompartmentEventsData DeserializeCompartmentEvents(string serialized) => JsonConvert.DeserializeObject<CompartmentEventsData>(serialized);

		[ExcludeFromUpdateTest]
		[ExcludeFromMatchTest]
		public bool Delete => DataSerialized == null;
	}

	public class CompartmentEventsData
	{
		/// <summary>
		/// The JSON keys come from these attributes, not from the property names, so renaming a
		/// property is harmless but changing a key breaks reading text already stored.
		/// </summary>
		[JsonProperty("E")]
		public List<CompartmentEvent> Events { get; set; }
	}

	public class CompartmentEvent
	{
		[JsonProperty("EA")]
		public int EventAction { get; set; }

		[JsonProperty("SI")]
		public int SecondaryId { get; set; }

		[JsonProperty("TS")]
		public DateTime TimeStamp { get; set; }
	}

	public static class WcfCompartmentEventExtensions
	{
		/// <summary>
		/// Only these three log actions are recorded as compartment events; every other action
		/// returns false.
		/// </summary>
		public static bool IsCompartmentEvent(this LogActions action)
		{
			switch(action)
			{
				case LogActions.ToolAddedToInventory:
				case LogActions.ToolRemovedFromInventory:
				case LogActions.ToolReturned:
					return true;
			}

			return false;
		}

		/// <summary>
		/// Add and remove entries use the log's DataIDIs, or -1 when it is null; ToolReturned and
		/// every other action give -1.
		/// </summary>
		public static int GetCompartmentEventSecondaryId(this WcfEventLog eventLog)
		{
			switch(eventLog.Action)
			{
				case LogActions.ToolAddedToInventory:
				case LogActions.ToolRemovedFromInventory:
					return eventLog.DataIDIs ?? -1;

				case LogActions.ToolReturned:
					return -1;
			}
			return -1;
		}

		/// <summary>
		/// Among compartment events only ToolReturned counts as an access event.
		/// </summary>
		public static bool IsAccessEvent(this LogActions action)
		{
			switch(action)
			{
				case LogActions.ToolReturned:
					return true;
			}

			return false;
		}
	}

	[DataContract]
	public class WcfCompartmentSyncData
	{
		/// <summary>
		/// Private, so only the serializer can create an empty instance.
		/// </summary>
		private WcfCompartmentSyncData()
		{
		}

		/// <summary>
		/// Pairs a compartment with its id on the local side.
		/// </summary>
		public WcfCompartmentSyncData(WcfCompartment compartment, int localCompartmentID)
		{
			this.Compartment = compartment;
			this.LocalCompartmentID = localCompartmentID;
		}

		[DataMember]
		public WcfCompartment Compartment { get; set; }

		[DataMember]
		public int LocalCompartmentID { get; set; }

		public string LogInfo()
		{
			StringBuilder sb = new StringBuilder();

			// AppendLine ends the text with a newline, unlike the other LogInfo methods; a null
			// compartment leaves the value empty.
			sb.AppendLine($"{nameof(Compartment)} (LocalID {LocalCompartmentID}) = {Compartment?.LogInfo()}; ");

			return sb.ToString();
		}

	}

	[Serializable]
	[DataContract]
	public class WcfCompartmentUpdate : WcfCompartment
	{
		private WcfCompartmentUpdate()
			: base()
		{
		}

		/// <summary>
		/// Adds IsDeleting to the plain compartment fields.
		/// </summary>
		public WcfCompartmentUpdate(int id, int locationId, CompartmentTypes type, int compartmentNumber, int? toolId = null, bool isDeleting = false)
			: base(id, locationId, type, compartmentNumber, toolId)
		{
			IsDeleting = isDeleting;
		}

		/// <summary>
		/// Copies the fields of an existing compartment; a null compartment throws when its members
		/// are read.
		/// </summary>
		public WcfCompartmentUpdate(WcfCompartment compartment, bool isDeleting = false) : this(compartment.ID, compartment.LocationID, compartment.Type, compartment.CompartmentNumber, compartment.ToolID, isDeleting)
		{
		}

		/// <summary>
		/// Builds a "clear all" request for one location: id -1, the sentinel compartment number
		/// and IsDeleting true. The FlexHub_Inventory type only fills the field.
		/// </summary>
		public WcfCompartmentUpdate(int locationId) : this(-1, locationId, CompartmentTypes.FlexHub_Inventory, DELETE_ALL_COMPARTMENT_NUMBER_SENTINEL, null, true)
		{
		}

		/// <summary>
		/// Copies every field, including IsDeleting, through the full constructor.
		/// </summary>
		public WcfCompartmentUpdate Clone()
		{
			return new WcfCompartmentUpdate(ID, LocationID, Type, CompartmentNumber, ToolID, IsDeleting);
		}

        [DataMember]
        [ExcludeFromMatchTest]
        public bool IsDeleting { get; set; }

        /// <summary>
        /// Recognizes requests built by the location-only constructor, or any update carrying the
        /// sentinel number.
        /// </summary>
        [ExcludeFromMatchTest]
        public bool ClearAllPreviousItems => CompartmentNumber == DELETE_ALL_COMPARTMENT_NUMBER_SENTINEL;

        public override string LogInfo()
		{
			// Appends IsDeleting to the base compartment text.
			StringBuilder sb = new StringBuilder(base.LogInfo());

			sb.Append($"{nameof(IsDeleting)} = {IsDeleting}; ");

			return sb.ToString();
		}
	}
	#endregion

	#endregion
}
