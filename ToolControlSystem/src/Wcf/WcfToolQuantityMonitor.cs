/*
 * Holds the stock limits for one master tool at one location, alongside text fields that carry no
 * DataMember attribute. Delete clears all four limits and flags the record as changed. IsDeleted
 * reads that state back from the limits, so the limits themselves are the only deletion marker.
 */
using System;
using System.Text;
using ToolControlSystem.Interfaces;

namespace ToolControlSystem.Wcf
{
	[Serializable]
	public class WcfToolQuantityMonitor : ILoggable
	{
		[ExcludeFromUpdateTest]
		[System.Runtime.Serialization.DataMember]
		public int LocationID { get; set; }

		[ExcludeFromUpdateTest]
		[System.Runtime.Serialization.DataMember]
		public int MasterToolID { get; set; }

		[System.Runtime.Serialization.DataMember]
		[IsDbNullable]
		public decimal? Minimum { get; set; }

		[System.Runtime.Serialization.DataMember]
		[IsDbNullable]
		public decimal? Maximum { get; set; }

		[System.Runtime.Serialization.DataMember]
		[IsDbNullable]
		public decimal? ReorderPoint { get; set; }

		[System.Runtime.Serialization.DataMember]
		[IsDbNullable]
		public decimal? ReorderQuantity { get; set; }

		[ExcludeFromUpdateTest]
		public string LocationPath { get; set; }

		[ExcludeFromUpdateTest]
		public string PartNumber { get; set; }

		[ExcludeFromUpdateTest]
		public string Description { get; set; }

		[ExcludeFromUpdateTest]
		public string Units { get; set; }

		[ExcludeFromUpdateTest]
		public bool IsChanged { get; set; }

		public void Delete()
		{
			Minimum = null;
			Maximum = null;
			ReorderPoint = null;
			ReorderQuantity = null;
			// Within this class IsChanged is set only here, so other edits must set it themselves.
			IsChanged = true;
		}

		[ExcludeFromUpdateTest]
		public bool IsDeleted => Minimum == null && Maximum == null && ReorderPoint == null && ReorderQuantity == null;

		public string LogInfo()
		{
			var log = new StringBuilder();
			log.Append($"{nameof(LocationID)} = {LocationID}; ");
			log.Append($"{nameof(MasterToolID)} = {MasterToolID}; ");
			// Null limits are skipped, so a deleted record logs only its two ids.
			if (Minimum != null)
			{
				log.Append($"{nameof(Minimum)} = {Minimum.Value}; ");
			}
			if (Maximum != null)
			{
				log.Append($"{nameof(Maximum)} = {Maximum.Value}; ");
			}
			if (ReorderPoint != null)
			{
				log.Append($"{nameof(ReorderPoint)} = {ReorderPoint.Value}; ");
			}
			if (ReorderQuantity != null)
			{
				log.Append($"{nameof(ReorderQuantity)} = {ReorderQuantity.Value}; ");
			}
			return log.ToString();
		}
	}
}
