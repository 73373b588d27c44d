/*
 * Builds the event log entries that describe how a location's configuration moved from an old
 * WcfConfig to an updated one, stamping each with the time, employee, location and parent
 * location. A deletion yields at most one removal entry and skips every comparison. Otherwise each
 * setting is compared on its own, and a null old config makes every comparison fire, so a new
 * config is logged as a full snapshot with placeholder old values. The drawer timeout is the one
 * setting with two mutually exclusive outcomes, and the file server check is the one step that
 * reads the database, through info.DbConnection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LocationId = System.Int32;
using ParentId = System.Int32;
using EventLog = ToolControlSystem.EventLog;
using Database.Getters;
using ToolControlSystem.Enums;
using ToolControlSystem.EventLog.DbChange;
using ToolControlSystem.Wcf;

namespace Database.ChangeLogging
{
	/// <summary>
	/// Holds no state; the returned list is the only output, ordered the same as the checks below.
	/// </summary>
	public static class ConfigChangeLogger
	{
		/// <summary>
		/// locationId labels every change entry, while the removal entry uses update.LocationId
		/// instead; old may be null for a config that did not exist before.
		/// </summary>
		public static List<WcfEventLog> LogChanges(this WcfConfig update, WcfConfig old, LogInfo info, LocationId locationId, ParentId parentLocationId)
		{
			List<WcfEventLog> logs = new List<WcfEventLog>();
			// A deleted config returns before any setting is read, so no per-setting entries
			// accompany a removal.
			if (update.Delete)
			{
				// Deleting a config that had no previous version produces an empty list rather
				// than a removal entry.
				if (old != null)
					logs.Add(LocationLogBuilder.ConfigRemoved(info.LogTime, info.EmployeeId, update.LocationId, parentLocationId));
				return logs;
			}

			// Missing Options or a null list count as an empty list, so going from no options to
			// an empty list is not a change.
			List<UserScanSources> newExcludeList = update.Options?.ExcludedFromEmployeeBadgeScan ?? new List<UserScanSources>();
			List<UserScanSources> oldExcludeList = old?.Options?.ExcludedFromEmployeeBadgeScan ?? new List<UserScanSources>();
			// Order is ignored: old [A, B] and new [B, A] have equal counts and an empty Except,
			// so nothing is logged; only a differing count or an element absent from the old list
			// adds the entry, which carries the full new list.
			if (old == null || newExcludeList.Count != oldExcludeList.Count || newExcludeList.Except(oldExcludeList).Any())
				logs.Add(ConfigLogBuilder.ExcludedUserScanSourcesChanged(info.LogTime, info.EmployeeId, locationId, parentLocationId, newExcludeList));

			// Boolean settings log only the new value; when an old config exists, the old value is
			// its opposite.
			if (old == null || update.ArchiveImageCloseSaved != old.ArchiveImageCloseSaved)
				logs.Add(ConfigLogBuilder.ArchiveImageClosedSavedChanged(info.LogTime, info.EmployeeId, locationId, parentLocationId, update.ArchiveImageCloseSaved));
			if (old == null || update.ArchiveImageOpenSaved != old.ArchiveImageOpenSaved)
				logs.Add(ConfigLogBuilder.ArchiveImageOpenSavedChanged(info.LogTime, info.EmployeeId, locationId, parentLocationId, update.ArchiveImageOpenSaved));
			// For settings passed as text, EMPTY_SYMBOL fills the old side when there is no
			// previous config.
			if (old == null || update.ArchiveImageQuality != old.ArchiveImageQuality)
				logs.Add(ConfigLogBuilder.ArchiveImageQualityChanged(info.LogTime, info.EmployeeId, locationId, parentLocationId,
					old == null ? EventLog.EventLog.EMPTY_SYMBOL : old.ArchiveImageQuality.ToString(), update.ArchiveImageQuality.ToString()));
			if (old == null || update.AudioAlertLevel != old.AudioAlertLevel)
				logs.Add(ConfigLogBuilder.AudioAlertLevelChanged(info.LogTime, info.EmployeeId, locationId, parentLocationId,
					old == null ? EventLog.EventLog.EMPTY_SYMBOL : old.AudioAlertLevel.ToString(), update.AudioAlertLevel.ToString()));
			// Numeric timeouts pass 0 as the old value when there is no previous config, so a
			// first-time value of 0 is logged as 0 to 0.
			if (old == null || update.InactivityTimeoutSeconds != old.InactivityTimeoutSeconds)
				logs.Add(ConfigLogBuilder.InactivityTimeoutChanged(info.LogTime, info.EmployeeId, locationId, parentLocationId, old?.InactivityTimeoutSeconds ?? 0, update.InactivityTimeoutSeconds));
			if (old == null || update.KeylessEntryInactivityTimeoutSeconds != old.KeylessEntryInactivityTimeoutSeconds)
				logs.Add(ConfigLogBuilder.KeylessEntryInactivityTimeoutChanged(info.LogTime, info.EmployeeId, locationId, parentLocationId, old?.KeylessEntryInactivityTimeoutSeconds ?? 0, update.KeylessEntryInactivityTimeoutSeconds));
			// GetMode derives the behavior from the timeout seconds and the lock flag; without an
			// old config it falls back to the enum's default value.
			DrawerOpenTimeoutBehavior oldBehavior = old?.DrawerOpenTimeoutSeconds.GetMode(old.LockAtDrawerOpenTimeout) ?? default;
			DrawerOpenTimeoutBehavior newBehavior = update.DrawerOpenTimeoutSeconds.GetMode(update.LockAtDrawerOpenTimeout);
			// A behavior change and a plain timeout change are exclusive: if both the mode and the
			// seconds differ, only the behavior entries are added, carrying the new seconds. A new
			// config whose mode equals the default takes the else branch instead, so a new config
			// always gets exactly one of the two.
			if (oldBehavior != newBehavior)
				logs.AddRange(ConfigLogBuilder.DrawerOpenTimeoutBehaviorChanged(info.LogTime, info.EmployeeId, locationId, parentLocationId, oldBehavior, newBehavior, update.DrawerOpenTimeoutSeconds));
			else if (old == null || old.DrawerOpenTimeoutSeconds != update.DrawerOpenTimeoutSeconds)
				logs.Add(ConfigLogBuilder.DrawerOpenTimeoutChanged(info.LogTime, info.EmployeeId, locationId, parentLocationId, old?.DrawerOpenTimeoutSeconds ?? 0, update.DrawerOpenTimeoutSeconds, newBehavior));
			if (old == null || old.CribSessionTimeoutSeconds != update.CribSessionTimeoutSeconds)
				logs.Add(ConfigLogBuilder.CribSessionTimeoutChanged(info.LogTime, info.EmployeeId, locationId, parentLocationId, old?.CribSessionTimeoutSeconds ?? 0, update.CribSessionTimeoutSeconds));
			if (old == null || old.AdminSessionTimeoutSeconds != update.AdminSessionTimeoutSeconds)
				logs.Add(ConfigLogBuilder.AdminSessionTimeoutChanged(info.LogTime, info.EmployeeId, locationId, parentLocationId, old?.AdminSessionTimeoutSeconds ?? 0, update.AdminSessionTimeoutSeconds));
			if (old == null || old.PortalSessionTimeoutSeconds != update.PortalSessionTimeoutSeconds)
				logs.Add(ConfigLogBuilder.PortalSessionTimeoutChanged(info.LogTime, info.EmployeeId, locationId, parentLocationId, old?.PortalSessionTimeoutSeconds ?? 0, update.PortalSessionTimeoutSeconds));
			if (old == null || old.CompleteDrawerOpenForce != update.CompleteDrawerOpenForce)
				logs.Add(ConfigLogBuilder.CompleteDrawerOpenForceChanged(info.LogTime, info.EmployeeId, locationId, parentLocationId, update.CompleteDrawerOpenForce));
			if (old == null || old.Language != update.Language)
				logs.Add(ConfigLogBuilder.LanguageChanged(info.LogTime, info.EmployeeId, locationId, parentLocationId,
					old?.Language.ToString() ?? EventLog.EventLog.EMPTY_SYMBOL, update.Language.ToString()));
			// The getter is created only when the server id differs, and it looks up each side by
			// primary key so readable paths are logged next to the ids.
			if (old == null || old.LocalFileServerId != update.LocalFileServerId)
			{
				WcfLocalFileServerGetter g = new WcfLocalFileServerGetter(info.DbConnection, null, null);
				var oldFsId = old?.LocalFileServerId;
				// No query runs for a null id.
				var oldServer = oldFsId.HasValue ? g.GetByPrimaryKey(oldFsId.Value) : null;
				var newFsId = update.LocalFileServerId;
				var newServer = newFsId.HasValue ? g.GetByPrimaryKey(newFsId.Value) : null;
				// Either a null id or a null lookup result yields EMPTY_SYMBOL as that side's
				// path.
				logs.Add(ConfigLogBuilder.LocalFileServerChanged(info.LogTime, info.EmployeeId, locationId, parentLocationId, oldFsId, update.LocalFileServerId, oldServer?.ServerPath ?? EventLog.EventLog.EMPTY_SYMBOL, newServer?.ServerPath ?? EventLog.EventLog.EMPTY_SYMBOL));
			}
			if (old == null || old.LogOutAlertWarning != update.LogOutAlertWarning)
				logs.Add(ConfigLogBuilder.LogOutAlertWarningChanged(info.LogTime, info.EmployeeId, locationId, parentLocationId, old?.LogOutAlertWarning ?? 0, update.LogOutAlertWarning));
			if (old == null || old.RequireEmployeeSignature != update.RequireEmployeeSignature)
				logs.Add(ConfigLogBuilder.RequireEmployeeSignatureChanged(info.LogTime, info.EmployeeId, locationId, parentLocationId, update.RequireEmployeeSignature));
			if (old == null || old.ReturnOthersToolPrompt != update.ReturnOthersToolPrompt)
				logs.Add(ConfigLogBuilder.ReturnOthersToolPromptChanged(info.LogTime, info.EmployeeId, locationId, parentLocationId, update.ReturnOthersToolPrompt));
			if (old == null || old.VerifyRequires2ndBadge != update.VerifyRequires2ndBadge)
				logs.Add(ConfigLogBuilder.VerifyRequires2ndBadgeChanged(info.LogTime, info.EmployeeId, locationId, parentLocationId, update.VerifyRequires2ndBadge));
			if (old == null || old.WorkOrderEntryEnabled != update.WorkOrderEntryEnabled)
				logs.Add(ConfigLogBuilder.WorkOrderEntryEnabledChanged(info.LogTime, info.EmployeeId, locationId, parentLocationId, update.WorkOrderEntryEnabled));
			if (old == null || old.IssuedToolLockOut != update.IssuedToolLockOut)
				logs.Add(ConfigLogBuilder.IssuedToolLockOutChanged(info.LogTime, info.EmployeeId, locationId, parentLocationId,
					old?.IssuedToolLockOut.ToString() ?? EventLog.EventLog.EMPTY_SYMBOL, update.IssuedToolLockOut.ToString()));
			if (old == null || old.CompleteCribSessionOnBadgeScan != update.CompleteCribSessionOnBadgeScan)
				logs.Add(ConfigLogBuilder.CompleteCribSessionOnBadgeScanChanged(info.LogTime, info.EmployeeId, locationId, parentLocationId, update.CompleteCribSessionOnBadgeScan));
			if (old == null || old.RequireKitLocationInspection != update.RequireKitLocationInspection)
				logs.Add(ConfigLogBuilder.RequireKitLocationInspectionChanged(info.LogTime, info.EmployeeId, locationId, parentLocationId, update.RequireKitLocationInspection));
			if (old == null || old.WorkLocationPromptOptions != update.WorkLocationPromptOptions)
				logs.Add(ConfigLogBuilder.WorkLocationPromptOptionChanged(info.LogTime, info.EmployeeId, locationId, parentLocationId, old?.WorkLocationPromptOptions.ToString() ?? EventLog.EventLog.EMPTY_SYMBOL, update.WorkLocationPromptOptions.ToString()));
			if (old == null || old.ToolCribNoAttendantSessions != update.ToolCribNoAttendantSessions)
				logs.Add(ConfigLogBuilder.ToolCribNoAttendantSessionsChanged(info.LogTime, info.EmployeeId, locationId, parentLocationId, update.ToolCribNoAttendantSessions));
			if (old == null || old.LockerHubAllowMultiSelectReturn != update.LockerHubAllowMultiSelectReturn)
				logs.Add(ConfigLogBuilder.LockerHubAllowMultiSelectReturnChanged(info.LogTime, info.EmployeeId, locationId, parentLocationId, update.LockerHubAllowMultiSelectReturn));
			// The builder returns several entries, hence AddRange; a missing old value is taken as
			// ToolScanActionOptions.None.
			if (old == null || old.ToolScanActions != update.ToolScanActions)
				logs.AddRange(ConfigLogBuilder.ToolScanActionsChanged(info.LogTime, info.EmployeeId, locationId, parentLocationId, old?.ToolScanActions ?? ToolScanActionOptions.None, update.ToolScanActions));
			// ToolConfirms also expands to several entries, with 0 as the old value when there is
			// no previous config.
			if (old == null || old.ToolConfirms != update.ToolConfirms)
				logs.AddRange(ConfigLogBuilder.ToolConfirmsChanged(info.LogTime, info.EmployeeId, locationId, parentLocationId, old?.ToolConfirms ?? 0, update.ToolConfirms));
			// The old side is null rather than 0 when there is no previous config.
			if (old == null || old.RebootDayTimeMinutes != update.RebootDayTimeMinutes)
				logs.Add(ConfigLogBuilder.RebootDayTimeMinutesChanged(info.LogTime, info.EmployeeId, locationId, parentLocationId, old?.RebootDayTimeMinutes, update.RebootDayTimeMinutes));
			if (old == null || old.WorkOrderUiOption != update.WorkOrderUiOption)
				logs.Add(ConfigLogBuilder.WorkOrderUiOptionChanged(info.LogTime, info.EmployeeId, locationId, parentLocationId, old?.WorkOrderUiOption.ToString() ?? EventLog.EventLog.EMPTY_SYMBOL, update.WorkOrderUiOption.ToString()));
			if (old == null || old.ZoomIdEnabled != update.ZoomIdEnabled)
				logs.Add(ConfigLogBuilder.ZoomIdEnabledChanged(info.LogTime, info.EmployeeId, locationId, parentLocationId, update.ZoomIdEnabled));
			// Without an old config the old side is taken as TambourImageModes.Tambour, so the
			// builder sees a transition from Tambour even for a new config.
			if (old == null || old.TambourImage != update.TambourImage)
				logs.AddRange(ConfigLogBuilder.TambourImageChanged(info.LogTime, info.EmployeeId, locationId, parentLocationId, old?.TambourImage ?? TambourImageModes.Tambour, update.TambourImage));

			// An existing config with no differing setting returns an empty list.
			return logs;
		}
	}
}
