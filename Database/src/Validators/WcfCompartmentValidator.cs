/*
 * Checks a batch of compartment updates and the row layout of rotary tambour bins. Validate looks
 * at each item on its own: the tool link, the flex hub number range, or, for tambour compartments,
 * the decoded stack, column, rows and XL size against tables built by the address helpers.
 * ValidateRotaryTambourNoOverlap works across bins, grouping them per tower and comparing
 * neighbouring bins in each stack and column. Failed checks are appended to a list rather than
 * stopping the pass, so one call reports every problem found.
 */
using Common;
using System;
using System.Collections.Generic;
using System.Linq;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.EventLog;
using ToolControlSystem.Wcf;

namespace Database.Validators
{
	public static class WcfCompartmentValidator
	{
		public const int XL_COLUMN_ADDRESS = 1;
		/// <summary>
		/// Back side column paired with XL_COLUMN_ADDRESS: the overlap check copies each XL bin
		/// into this column at the same rows, so another bin across those rows there is reported.
		/// </summary>
		public const int XL_COLUMN_BACK_SIDE_ADDRESS = 5;

		/// <summary>
		/// Each item is cleaned, then may add several errors, one per failed check, all carrying
		/// the item's ID.
		/// </summary>
		public static List<ValidationError> Validate(this List<WcfCompartment> updates)
		{
			List<ValidationError> eList = new List<ValidationError>();

			// Built on the first tambour item and reused for the rest of the batch; a batch of
			// only flex hub items never builds it.
			Dictionary<int, List<int>> rotaryTambourValidAddress = null; // Lazy load to avoid wasting time

			foreach (var item in updates)
			{
				item.CleanUpStringProperties();

				// Cannot associate non-tool-tracking compartments with a tool
				if (!item.Type.SupportsToolInventory() && item.ToolID.HasValue)
				{
					eList.Add(new ValidationError(item.ID, ValidationErrorTypes.Invalid, FieldTypes.ToolID, item.ToolID.Value.ToString(), $"Compartment type {item.Type} cannot be associated with tool"));
				}

				if (item.Type.IsFlexHubCompartment())
				{
					// Flex hub compartments use the number directly, bounded to 1..127 inclusive,
					// so 0 and 128 both fail.
					if (item.CompartmentNumber < 1 || 127 < item.CompartmentNumber)
					{
						eList.Add(new ValidationError(item.ID, ValidationErrorTypes.Invalid, FieldTypes.CompartmentNumber, item.CompartmentNumber.ToString(), $"Valid compartment numbers include 1 to 127"));
					}
				}
				else
				{
					// Lazy init in case it's not used
					if (rotaryTambourValidAddress == null)
					{
						rotaryTambourValidAddress = GetRotaryTambourValidAddressDictionary();
					}

					(int stackAddress, int column, int startRow, int binHeight, int downloadPort) = WcfCompartment.DecodeTambourAddress(item.CompartmentNumber);

					// Ensure combination of rotation/column is valid
					if (!rotaryTambourValidAddress.TryGetValue(stackAddress, out List<int> validColumns) || !validColumns.Contains(column))
					{
						// Fails when the stack is outside 0–3 or the column is not in that stack's
						// list, e.g. stack 0 column 5 or stack 2 column 9.
						eList.Add(new ValidationError(item.ID, ValidationErrorTypes.Invalid, FieldTypes.CompartmentNumber, item.CompartmentNumber.ToString(), $"Stack {stackAddress} col {column} invalid combination"));
					}

					// Column start row+rowSpan should not exceed physical tambour height
					if (!((0 <= startRow) && (2 <= binHeight)) || (startRow + binHeight > 60))
					{
						// Start must be non-negative, height at least 2 and start + height at most
						// 60: start 58 height 2 ends at 60 and passes, start 59 height 2 gives 61
						// and fails.
						eList.Add(new ValidationError(item.ID, ValidationErrorTypes.Invalid, FieldTypes.CompartmentNumber, item.CompartmentNumber.ToString(), $"Invalid start {startRow} height {binHeight} combination"));
					}

					// XL bins pass only in column XL_COLUMN_ADDRESS of stacks 1–3, so stack 0
					// column 1 fails here even though it passes the column check above.
					if (WcfCompartment.IsExtraLargeTambourBin(item.CompartmentNumber))
					{
						if (!(RotaryTambourStackAddressSupportsExtraLargeBins(stackAddress) && (column == XL_COLUMN_ADDRESS)))
						{
							// Add validation error if stack/column does not support XL bin
							eList.Add(new ValidationError(item.ID, ValidationErrorTypes.Invalid, FieldTypes.CompartmentNumber, item.CompartmentNumber.ToString(), $"Stack {stackAddress} col {column} does not support XL size bin"));
						}
					}
				}
			}

			return eList;
		}
		
		/// <summary>
		/// Builds a new dictionary and new column lists on every call, keyed by the stacks from
		/// GetValidStackAddressesForRotaryTambour.
		/// </summary>
		public static Dictionary<int, List<int>> GetRotaryTambourValidAddressDictionary()
		{
			Dictionary<int, List<int>> validAddressDictionary = new Dictionary<int, List<int>>();

			foreach (var stackAddress in GetValidStackAddressesForRotaryTambour())
			{
				validAddressDictionary.Add(stackAddress, GetValidColumnsForRotaryTambourStackAddress(stackAddress));
			}

			return validAddressDictionary;
		}

		public static List<int> GetValidStackAddressesForRotaryTambour()
		{
			return new List<int>() { 0, 1, 2, 3 };
		}

		public static List<int> GetValidColumnsForRotaryTambourStackAddress(int stackAddress)
		{
			// Stack 0 has columns 1–3 and 10–15; stacks 1–3 share columns 1–8.
			if (stackAddress == 0)
			{
				return new List<int>() { 1, 2, 3, 10, 11, 12, 13, 14, 15 };
			}
			else if ((0 < stackAddress) && (stackAddress <= 3))
			{
				return new List<int>() { 1, 2, 3, 4, 5, 6, 7, 8 };
			}

			// Only addresses outside 0–3 reach this, which GetRotaryTambourValidAddressDictionary
			// never passes.
			throw new ArgumentException($"Stack address {stackAddress} is invalid");
		}

		public static bool RotaryTambourStackAddressSupportsExtraLargeBins(int stackAddress)
		{
			return (stackAddress >= 1) && (stackAddress <= 3);
		}

		/// <summary>
		/// Each group is checked on its own copy from ToList, so the helper entries added by the
		/// overload stay out of the caller's list.
		/// </summary>
		public static void ValidateRotaryTambourNoOverlap(List<WcfCompartment> bins, List<ValidationError> eList)
		{
			foreach (var group in bins.GroupBy(b => WcfCompartment.GetTambourDeviceNumber(b.CompartmentNumber)))
			{
				ValidateRotaryTambourNoOverlap(group.ToList(), eList, group.Key);
			}
		}

		/// <summary>
		/// Adds helper entries to bins itself, so a caller passing its own list here sees them
		/// afterwards; each overlapping neighbour pair adds one Duplicate error with ID -1.
		/// </summary>
		public static void ValidateRotaryTambourNoOverlap(List<WcfCompartment> bins, List<ValidationError> eList, int towerIndex)
		{
			var xlBins = bins.Where(b => WcfCompartment.IsExtraLargeTambourBin(b.CompartmentNumber)).ToList();

			// XL bins also occupy the same rows in the back side column for purpose of overlap checks
			foreach (var xlBin in xlBins)
			{
				(int stack, int column, int row, int height, int port) = WcfCompartment.DecodeTambourAddress(xlBin.CompartmentNumber);

				column = XL_COLUMN_BACK_SIDE_ADDRESS;

				// Helper entries use ID -1 and copy stack, rows and port, changing only the
				// column.
				bins.Add(new WcfCompartment(id: -1, locationId: -1, type: CompartmentTypes.IxmevanMedium, compartmentNumber: WcfCompartment.EncodeTambourAddress(stack, column, row, height, false, port)));
			}

			// Adds a fixed bin at stack 0, column 3, start row 0, height 4 for this tower, so any
			// bin in that column starting before row 4 is reported as overlapping.
			bins.Add(new WcfCompartment(id: -1, locationId: -1, type: CompartmentTypes.IxmevanLarge, compartmentNumber: WcfCompartment.EncodeTambourAddress(0, 3, 0, 4, false, towerIndex)));

			// The tower is not part of the key, so bins from different towers passed in one call
			// are compared as if they shared one tower.
			var colAddresses = bins.Select(b => WcfCompartment.DecodeTambourAddress(b.CompartmentNumber)).Select(col => (col.Item1, col.Item2)).Distinct();

			foreach (var col in colAddresses)
			{
				var binsInCol = bins.Select(b => WcfCompartment.DecodeTambourAddress(b.CompartmentNumber)).Where(c => (c.Item1 == col.Item1) && (c.Item2 == col.Item2)).OrderBy(c => c.Item3).ToList();

				for (int i = 0; i < binsInCol.Count - 1; i++)
				{
					// Only neighbours after sorting by start row are compared: start 2 height 3
					// covers rows 2–4, so a next bin starting at 4 gives 5 > 4 and is reported,
					// while one starting at 5 is not.
					if (binsInCol[i].Item3 + binsInCol[i].Item4 > binsInCol[i + 1].Item3) // Top row in lower bin + height rows > top of upper bin
					{
						// The tower prefix appears only when towerIndex is above 0 and is shown
						// one-based, so towerIndex 1 prints T2.
						eList.Add(new ValidationError(-1, ValidationErrorTypes.Duplicate, FieldTypes.CompartmentNumber, "", $"Bin overlap in {(towerIndex > 0 ? $"T{towerIndex + 1} " : string.Empty)}{WcfCompartment.FormatTambourColumnLikeSticker(col.Item1, col.Item2)}"));
					}
				}
			}
		}
	}
}
