/*
 * New-device setup for this platform, built on the database-backed base with
 * NewDeviceSetupNetBuilder, and starting directly with the serial-number prompt.
 */
using GuiShared;
using GuiShared.Device.NewDeviceSetup;
using GuiShared.ServiceInterface;

namespace KeylessEntry
{
	internal class NewDeviceSetupKeylessEntry : AbstractNewDeviceSetupDb
	{
		public NewDeviceSetupKeylessEntry(IDeviceInfoBase info) : base(info,
				new NewDeviceSetupNetBuilder(info))
		{
			
		}

		protected override void PromptUserToStartNewDeviceProcess()
		{
			base.PromptUserToEnterNewSerialNumber();
		}


	}
}
