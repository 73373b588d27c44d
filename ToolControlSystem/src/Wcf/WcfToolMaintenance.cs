/*
 * Holds one tool's maintenance state against a master maintenance definition and raises change
 * notifications whenever a tracked value actually changes. MaintenanceNow records a maintenance
 * event: it bumps the cycle count, stamps today's date, and rebases the due date and counters from
 * the master's thresholds. LogInfo writes the non-null values as one line.
 */
using System;
using System.Runtime.Serialization;
using System.Text;
using Common;
using ToolControlSystem.Interfaces;

namespace ToolControlSystem.Wcf
{
	[Serializable]
	[DataContract]
	public class WcfToolMaintenance : NotifyPropertyChangedBase, ILoggable
	{
		#region Fields
		private DateTime? mDateLastMaintenance;
		private uint? mCycles;
		private uint? mUses;
		private uint? mIssues;
		private DateTime? mDueDate;
		private DateTime? mWarningDate;
		#endregion Fields




		#region Properties
		[ExcludeFromUpdateTest]
		[DataMember]
		public int ToolId { get; set; }
		[ExcludeFromUpdateTest]
		[DataMember]
		public int MasterMaintenanceId { get; set; }
		[ExcludeFromUpdateTest]
		public int? DaysSinceLastMaintenance
		{
			get
			{
				// Subtracting from a null date gives a null TimeSpan, so this stays null until a
				// maintenance date is set. Days truncates, so a date stamped at today's midnight
				// reads 0 for the whole day.
				TimeSpan? timeSpan = DateTime.Now - DateLastMaintenance;
				return timeSpan?.Days;
			}
		}
		[DataMember]
		public DateTime? DateLastMaintenance
		{
			get { return mDateLastMaintenance; }
			set
			{
				// The equality check stops repeated assignments from raising notifications. The
				// day count is notified too because it is derived from this value.
				if (mDateLastMaintenance == value) return;
				mDateLastMaintenance = value;
				OnPropertyChanged(nameof(DateLastMaintenance));
				OnPropertyChanged(nameof(DaysSinceLastMaintenance));
			}
		}
		[DataMember]
		public uint? Cycles
		{
			get { return mCycles; }
			set
			{
				if (mCycles == value) return;
				mCycles = value;
				OnPropertyChanged(nameof(Cycles));
			}
		}
		[DataMember]
		public uint? Uses
		{
			get { return mUses; }
			set
			{
				if (mUses == value) return;
				mUses = value;
				OnPropertyChanged(nameof(Uses));
			}
		}
		[DataMember]
		public uint? Issues
		{
			get { return mIssues; }
			set
			{
				if (mIssues == value) return;
				mIssues = value;
				OnPropertyChanged(nameof(Issues));
			}
		}
		[DataMember]
		public DateTime? DueDate
		{
			get { return mDueDate; }
			set
			{
				if (mDueDate == value) return;
				mDueDate = value;
				OnPropertyChanged(nameof(DueDate));
			}
		}
		[DataMember]
		public DateTime? WarningDate
		{
			get { return mWarningDate; }
			set
			{
				if (mWarningDate == value) return;
				mWarningDate = value;
				OnPropertyChanged(nameof(WarningDate));
			}
		}
		#endregion Properties




		#region Methods
		public bool IdMatch(WcfToolMaintenance other)
		{
			if (other == null) return false;
			// Only the key pair is compared, so the counters and dates may differ.
			bool match = ToolId == other.ToolId && MasterMaintenanceId == other.MasterMaintenanceId;
			return match;
		}
		public void MaintenanceNow(WcfMasterMaintenance masterMaintenance)
		{
			// Lifted arithmetic keeps a null count null instead of starting it at 1.
			Cycles = Cycles + 1;
			// Only the date part is stored. With OverdueDays 30, DueDate lands exactly 30 days
			// after today's midnight, and a null OverdueDays keeps the old DueDate. A null
			// masterMaintenance throws on the next line, after Cycles and this date have already
			// changed.
			DateLastMaintenance = DateTime.Now.Date;
			if (masterMaintenance.OverdueDays != null)
				DueDate = DateLastMaintenance?.AddDays(masterMaintenance.OverdueDays.Value);
			// A counter is reset to 0 when the master tracks it or it already holds a value;
			// otherwise it stays null. WarningDate is not touched here.
			if (masterMaintenance.OverdueIssues != null || masterMaintenance.WarningIssues != null || Issues != null)
				Issues = 0;
			if (masterMaintenance.OverdueUses != null || masterMaintenance.WarningUses != null || Uses != null)
				Uses = 0;
		}

		public string LogInfo()
		{
			var log = new StringBuilder();
			log.Append($"{nameof(ToolId)} = {ToolId}; ");
			log.Append($"{nameof(MasterMaintenanceId)} = {MasterMaintenanceId}; ");
			if (DateLastMaintenance != null)
			{
				// The "d" format prints the current culture's short date without the time.
				log.Append($"{nameof(DateLastMaintenance)} = {DateLastMaintenance.Value:d}; ");
			}
			if (Cycles != null)
			{
				log.Append($"{nameof(Cycles)} = {Cycles.Value}; ");
			}
			if (Uses != null)
			{
				log.Append($"{nameof(Uses)} = {Uses.Value}; ");
			}
			if (Issues != null)
			{
				log.Append($"{nameof(Issues)} = {Issues.Value}; ");
			}
			if (DueDate != null)
			{
				log.Append($"{nameof(DueDate)} = {DueDate.Value:d}; ");
			}
			if (WarningDate != null)
			{
				log.Append($"{nameof(WarningDate)} = {WarningDate.Value:d}; ");
			}
			return log.ToString();
		}
		#endregion Methods
	}
}
