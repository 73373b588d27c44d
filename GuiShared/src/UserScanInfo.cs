/*
 * Maps where a user scan came from to the value shown for it, and holds the data of one scan. The
 * GUI type picks the table. Portal has its own table that keeps the internal and external readers
 * apart. The other listed GUI types share a table that merges them. ServiceConfig is refused, and
 * any GUI type not listed throws. UserScanData keeps the scanned value, its source, a source id
 * and a repeat flag, and formats itself for the log.
 */
using System;
using ToolControlSystem.Enums;
using Common;

namespace GuiShared
{
	public static class UserScanSourceExtensions
	{
		public static UserScanSourceDisplay GetDataIdValueForScanSource(this UserScanSources scanSource, GuiTypes guiType)
		{
			switch (guiType)
			{
				case GuiTypes.AdminClient:
				case GuiTypes.Device:
				case GuiTypes.ToolCrib:
				case GuiTypes.LockerHub:
				case GuiTypes.KeylessEntry:
				case GuiTypes.RotaryTambour:
					return scanSource.GetDataIdValueStandardTypes();
				case GuiTypes.Portal:
					return scanSource.GetDataIdValuePortal();
				case GuiTypes.ServiceConfig:
					// ServiceConfig throws NotSupportedException, which keeps it distinct from the
					// NotImplementedException thrown for GUI types that are not listed.
					throw new NotSupportedException(guiType.ToString());
				default:
					throw new NotImplementedException(guiType.ToString());
			}
		}

		public static UserScanSourceDisplay GetDataIdValueStandardTypes(this UserScanSources scanSource)
		{
			switch (scanSource)
			{
				case UserScanSources.InternalReader:
				case UserScanSources.ExternalReader:
					return UserScanSourceDisplay.Lzatm;
				case UserScanSources.OnScreenKeypad:
					return UserScanSourceDisplay.OnScreenKeypad;
				case UserScanSources.MagStripeReader:
					return UserScanSourceDisplay.MagStripe;
				default:
					throw new NotImplementedException(scanSource.ToString());
			}
		}

		public static UserScanSourceDisplay GetDataIdValuePortal(this UserScanSources scanSource)
		{
			switch (scanSource)
			{
				case UserScanSources.InternalReader:
					return UserScanSourceDisplay.InternalLzatm;
				case UserScanSources.ExternalReader:
					return UserScanSourceDisplay.ExternalLzatm;
				case UserScanSources.OnScreenKeypad:
					return UserScanSourceDisplay.OnScreenKeypad;
				case UserScanSources.MagStripeReader:
					return UserScanSourceDisplay.MagStripe;
				default:
					throw new NotImplementedException(scanSource.ToString());
			}
		}
	}

	public class UserScanData
	{
		public string ScanValue { get; }

		public UserScanSources ScanSource { get; }

		public bool RepeatedScan { get; }

		public int SourceId { get; }

		public UserScanData(string scanValue, UserScanSources scanSource, int sourceId = 0, bool repeatedScan = false)
		{
			ScanValue = scanValue;
			ScanSource = scanSource;
			RepeatedScan = repeatedScan;
			SourceId = sourceId;
		}

		public string LogInfo()
		{
			// Magnetic-stripe values are replaced by a fixed placeholder, and other sources log
			// the raw value. For example, keypad entry 1234 with source id 3 logs "Scan: 1234 from
			// OnScreenKeypad (3)".
			string scanValueLog = ScanSource == UserScanSources.MagStripeReader ? "CENSORED" : ScanValue;
			return $"Scan: {scanValueLog} from {ScanSource} ({SourceId})";
		}
	}
}
