/*
 * Checks a pocket's tolerance and its foam file part number. ValidateTolerance is public and is
 * also called by the master tool validator for default tolerances.
 */
using System.Collections.Generic;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.LocalizedText;
using WcfPocket = ToolControlSystem.Wcf.WcfPocket;
using DbConnection = System.Data.Common.DbConnection;

namespace Database.Validators
{
	public static class WcfPocketValidator
	{
        /// <summary>
        /// ValidateTolerance treats both bounds as inclusive: -10 and 10 pass, while -11 and 11
        /// fail.
        /// </summary>
        public const int MIN_POCKET_TOLERANCE = -10;
        public const int MAX_POCKET_TOLERANCE = 10;
        public const int DEFAULT_POCKET_TOLERANCE = 0;
		public const int POCKET_PARTNUMBER_MAX_LENGTH = 255;
		public static List<ValidationError> Validate(this WcfPocket item, DbConnection dbConnection, bool isServiceDb)
		{
			List<ValidationError> errors = new List<ValidationError>();
			if (!ValidateTolerance(item.Tolerance, item.ID, out ValidationError error))
				errors.Add(error);
			// A null part number passes, since its null length fails the comparison.
			if (item.FoamFilePartNumber?.Length > POCKET_PARTNUMBER_MAX_LENGTH) {
				errors.Add(new ValidationError(item.ID, ValidationErrorTypes.StringTooLong, FieldTypes.MasterToolPartNumber, item.FoamFilePartNumber,
					$"{GUIStrings.Max} = {POCKET_PARTNUMBER_MAX_LENGTH}"));
			}
			return errors;
		}

		public static bool ValidateTolerance(int? tolerance, int itemId, out ValidationError error)
		{
			error = null;
			// A null tolerance passes without error.
			if (tolerance.HasValue) {
				if (tolerance.Value < MIN_POCKET_TOLERANCE || tolerance.Value > MAX_POCKET_TOLERANCE) {
					// The error uses FieldTypes.Quantity and gives the allowed range as the text
					// -10 : 10.
					error = new ValidationError(itemId, ValidationErrorTypes.Invalid, FieldTypes.Quantity, tolerance.Value.ToString(), 
						$"{MIN_POCKET_TOLERANCE} : {MAX_POCKET_TOLERANCE}");
					return false;
				}
			}
			return true;
		}
	}
}
