/*
 * Checks a device update by requiring its Device and handing it, with the same connection and
 * service flag, to that device's own Validate. A missing Device gives a single error with ID -1.
 */
using Common;
using System.Collections.Generic;
using System.Data.Common;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.LocalizedText;
using ToolControlSystem.Wcf;

namespace Database.Validators
{
	public static class WcfDeviceUpdateValidator
	{
		public static List<ValidationError> Validate(this WcfDeviceUpdate item, DbConnection dbConnection, bool isServiceDb)
		{
			item.CleanUpStringProperties();

			var eList = new List<ValidationError>();

			if( item.Device == null )
			{
				eList.Add(new ValidationError(-1, ValidationErrorTypes.Missing, FieldTypes.General, string.Empty, nameof(item.Device)));
			}
			else
			{
				eList.AddRange(item.Device.Validate(dbConnection, isServiceDb));
			}

			return eList;
		}
	}
}
