/*
 * Holds the on/off state of the front LEDs, rear LEDs, LED power and illuminator power. Each is
 * applied through an injected Action<bool> and then cached for its getter. Every setter does
 * nothing once bypass is on, and turning either LED group on first enables LED power if the cached
 * state says it is off. Initialize either powers everything down or enables illuminator power, and
 * it sets the bypass flag only afterwards, so the power-down it performs in bypass mode still
 * reaches the hardware.
 */
using System;
using ToolControlHardware.Communication.Commands;

namespace ToolControlHardware.LockBoardPi.IlluminationSystem
{
	public class IlluminationManager
	{
		#region Props

		public bool FrontLeds
		{
			get { return mFrontLeds; }
			set
			{
				if (!mBypassAllOperations)
				{
					// Only turning LEDs on touches LedEnable. Turning them off never disables LED
					// power.
					if (value && !LedEnable)
					{
						//Ensure Illuminator wakes up on its own
						LedEnable = true;
					}

					// The controller runs before the cache is updated, so if it throws, the getter
					// keeps reporting the previous state.
					mFrontLedController(value);
					mFrontLeds = value;
				}
			}
		}

		public bool RearLeds
		{
			get { return mRearLeds; }
			set
			{
				if (!mBypassAllOperations)
				{
					if (value && !LedEnable)
					{
						//Ensure Illuminator wakes up on its own
						LedEnable = true;
					}

					//Action to turn on Rear Leds
					mRearLedController(value);
					mRearLeds = value;
				}
			}
		}

		public bool LedEnable
		{
			get { return mLedEnable; }
			set
			{
				if (!mBypassAllOperations)
				{
					//Action to Turn on Power for LEDs
					mLedEnableController(value);
					mLedEnable = value;
				}
			}
		}

		public bool PowerEnable
		{
			get { return mPowerEnable; }
			set
			{
				if (!mBypassAllOperations)
				{
					//Action to Turn on Power for Illuminator
					mPowerEnableController(value);
					mPowerEnable = value;
				}
			}
		}

		#endregion Props

		#region Fields

		private readonly Action<bool> mFrontLedController;
		private readonly Action<bool> mRearLedController;
		private readonly Action<bool> mLedEnableController;
		private readonly Action<bool> mPowerEnableController;

		private bool mBypassAllOperations;
		private bool mFrontLeds;
		private bool mRearLeds;
		private bool mLedEnable;
		private bool mPowerEnable;

		#endregion Fields

		#region Constructors

		public IlluminationManager(Action<bool> frontLedController, Action<bool> rearLedController, Action<bool> ledEnableController, Action<bool> powerEnableController)
		{
			mFrontLedController = frontLedController;
			mRearLedController = rearLedController;
			mLedEnableController = ledEnableController;
			mPowerEnableController = powerEnableController;
		}

		#endregion Constructors

		#region Methods

		public void Initialize(bool powerDownBypassMode)
		{
			if (powerDownBypassMode)
			{
				FullPowerDown();
			}
			else
			{
				PowerEnable = true;
			}
			// The flag is set after the step above so that FullPowerDown is not suppressed by its
			// own bypass check.
			mBypassAllOperations = powerDownBypassMode;
		}

		public void AllOff(Action<HardwareResponseCodes> callback)
		{
			if (!mBypassAllOperations)
			{
				FrontLeds = false;
				RearLeds = false;
			}

			// The callback gets Success every time, including in bypass mode where nothing was
			// changed.
			callback?.Invoke(HardwareResponseCodes.Success);
		}

		public void RearOnly(Action<HardwareResponseCodes> callback)
		{
			if (!mBypassAllOperations)
			{
				FrontLeds = false;
				RearLeds = true;
			}

			callback?.Invoke(HardwareResponseCodes.Success);
		}

		public void FullPowerDown()
		{
			if (!mBypassAllOperations)
			{
				// Both LED groups are switched off before illuminator power is removed. The cached
				// LedEnable is left as it was.
				AllOff(null);
				PowerEnable = false;
			}
		}

		#endregion Methods
	}
}
