/*
 * Supplies the platform overlays for new-device setup, service join and network setup, launching
 * each at once and passing the caller's callback through.
 */
using System;
using GuiShared;
using GuiShared.Device.NewDeviceSetup;
using GuiShared.ServiceInterface;
using GuiShared.ViewModels;
using KeylessEntry.Menus;
using KeylessEntry.ServiceInterface;

namespace KeylessEntry
{
	internal class NewDeviceSetupNetBuilder : INewDeviceSetupPlatformBuilder
	{
		private readonly IDeviceInfoBase mInfo;

		public NewDeviceSetupNetBuilder(IDeviceInfoBase info)
		{
			mInfo = info;
		}
		public void JoinServiceProcess(JoinServiceInfo joinInfo, Action<object> callback)
		{
			// The join overlay takes the serial number from the device parameters.
			new JoinServiceOverlayNetVM(mInfo, mInfo.DeviceParameters.SerialNumber, joinInfo,  callback, true).Launch();
		}

		public void NetworkSetupMenu(string title, Action finishedCallback)
		{
			new NetworkSetupMenuKeylessEntryVM(mInfo, finishedCallback, true, title).Launch();
		}
	}
}
