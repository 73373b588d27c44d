/*
 * Base class for device menus. It picks a button grid from the display orientation and runs an
 * optional callback after the base finish handling.
 */
using System;
using Common;
using ToolControlSystem.Enums;
using Timer = System.Timers.Timer;
using System.Threading;


namespace GuiShared.ViewModels
{
	public abstract class AbstractDeviceMenuVM<T> : AbstractMenuVM where T : IDeviceInfoBase
	{
		protected T mDeviceInfo;
		protected Action mFinishedCallback;

		public int NumButtonRows { get; }

		public int NumButtonCols { get; }

		protected AbstractDeviceMenuVM(T info, string title, Action finishedCallback = null) : base(info, title, false)
		{
			this.mDeviceInfo = info;
			mFinishedCallback = finishedCallback;

			// Portrait uses 8 rows by 2 columns and landscape uses 4 by 4, so both give 16 button
			// slots.
			if (info.GuiType.DisplayIsPortraitMode())
			{
				NumButtonRows = 8;
				NumButtonCols = 2;
			}
			else
			{
				NumButtonRows = 4;
				NumButtonCols = 4;
			}
		}

		protected override void OnFinished()
		{
			base.OnFinished();

			mFinishedCallback?.Invoke();
		}
	}
}
