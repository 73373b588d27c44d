/*
 * Keeps the base field cache in step with the UI. Each UserDefinedFieldUpdateEvent, delivered on
 * the UI thread, reloads the whole cache whatever the id. Each reload then publishes a
 * cache-refresh event carrying -1.
 */
using Database.UserDefinedFields;
using Common;
using Common.EventAggregator.Events;
using GuiShared.Events;
using ToolControlSystem.Enums;

namespace GuiShared
{
	public class UserDefinedFieldCacheManager : UdfCacheManager
	{
		private readonly IDisplayManagerBase mInfo;

		public UserDefinedFieldCacheManager(IDisplayManagerBase info, bool delayInitialRefresh = false) : base(info.DbConnectionString, delayInitialRefresh)
		{
			mInfo = info;
			mInfo.EventManager.GetEvent<UserDefinedFieldUpdateEvent>().Subscribe(OnUserDefinedFieldUpdated, ThreadOption.UIThread, true);
		}

		public override void Dispose()
		{
			// Unsubscribing before the base disposal stops later update events from refreshing a
			// disposed cache.
			mInfo.EventManager.GetEvent<UserDefinedFieldUpdateEvent>().Unsubscribe(OnUserDefinedFieldUpdated);
			base.Dispose();
		}

		private void OnUserDefinedFieldUpdated(int id)
		{
			RefreshCache();
		}

		public override void RefreshCache()
		{
			base.RefreshCache();

			// If the base constructor calls this override, mInfo is still unassigned, and the null
			// check covers that case.
			mInfo?.EventManager.GetEvent<UserDefinedFieldCacheRefreshEvent>().Publish(-1);
		}
	}
}
