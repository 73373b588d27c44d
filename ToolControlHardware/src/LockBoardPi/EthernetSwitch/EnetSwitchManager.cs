/*
 * Manages two KSZ8895 Ethernet switch controllers. Each one gets its own power-down and reset
 * callbacks and its own SPI HAL, and the provider getter is called once per switch to supply it.
 * Initialize works in one of two ways: with the bypass flag set it powers both switches off, and
 * otherwise it connects switch 0 and then switch 1, blocking until both finish, and then starts
 * both. Only the second switch can be slept and woken at runtime. In bypass mode those calls
 * report Success without touching hardware.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using ToolControlHardware.Communication.Commands;

namespace ToolControlHardware.LockBoardPi.EthernetSwitch
{
	public class EnetSwitchManager : IDisposable
	{
		private const string LOG_PREFIX = "ETH";

		#region Fields

		private readonly bool mBypassAllSwitchOperations;
		private KSZ8895 mSwitch1;
		private KSZ8895 mSwitch2;

		#endregion Fields

		#region Constructors

		public EnetSwitchManager(Action<bool> powerDownCallback0, Action<bool> resetCallback0,
			Action<bool> powerDownCallback1, Action<bool> resetCallback1, bool bypassAllSwitchOperations,
			Func<ISpiHal> spiHalProviderGetter)
		{
			mBypassAllSwitchOperations = bypassAllSwitchOperations;
			mSwitch1 = new KSZ8895(0, powerDownCallback0, resetCallback0, spiHalProviderGetter());
			mSwitch2 = new KSZ8895(1, powerDownCallback1, resetCallback1, spiHalProviderGetter());
		}

		#endregion Constructors

		#region Methods

		#region IDisposable

		public void Dispose()
		{
			if (mSwitch1 != null)
			{
				mSwitch1.Dispose();
				mSwitch1 = null;
			}

			if (mSwitch2 != null)
			{
				mSwitch2.Dispose();
				mSwitch2 = null;
			}
		}

		#endregion IDisposable

		#region Commands

		public void Initialize()
		{
			if (mBypassAllSwitchOperations)
			{
				PowerOffSwitches();
			}
			else
			{
				// Wait blocks the caller until both connections finish in order, so StartSwitches
				// never runs against an unconnected switch. A failure in either connect comes out
				// of Wait as an AggregateException.
				Connect().Wait();
				StartSwitches();
			}
		}

		private async Task Connect()
		{
			await mSwitch1.Connect();
			await mSwitch2.Connect();
		}

		private void StartSwitches()
		{
			mSwitch1.StartSwitch();
			mSwitch2.StartSwitch();
		}

		private void PowerOffSwitches()
		{
			DisplayLogHelper.Add(LOG_PREFIX, $"Powering off switches", "-");

			mSwitch1.IsPowerOn = false;
			mSwitch2.IsPowerOn = false;
		}

		public string Status1FromAllPorts()
		{
			// Every call throws NotSupportedException, so callers get no port status from this
			// manager.
			throw new NotSupportedException
				("Enet Switch read not supported due to switches not being populated on some boards due to shortages.");
		}

		public void SleepSwitch2(Action<HardwareResponseCodes> callback)
		{
			if (mBypassAllSwitchOperations)
			{
				callback?.Invoke(HardwareResponseCodes.Success);
				return;
			}

			try
			{
				mSwitch2.IsPowerOn = false;
				DisplayLogHelper.Add(LOG_PREFIX, $"Switch2 Power OFF", "-");
				callback?.Invoke(HardwareResponseCodes.Success);
			}
			catch (Exception e)
			{
				DisplayLogHelper.Add(LOG_PREFIX, "SleepSwitch2: " + e.Message, "-");
				// A failure while cutting power is logged and reported through the callback as
				// SwitchSleepFailed instead of being thrown to the caller.
				callback?.Invoke(HardwareResponseCodes.SwitchSleepFailed);
			}
		}

		public void WakeSwitch2(Action<HardwareResponseCodes> callback)
		{
			if (mBypassAllSwitchOperations)
			{
				callback?.Invoke(HardwareResponseCodes.Success);
				return;
			}

			try
			{
				// The previous state is kept so that the 1000 ms wait and StartSwitch only happen
				// when the switch was actually off. Waking a switch that is already powered just
				// reports Success.
				var wasPwrOn = mSwitch2.IsPowerOn;
				mSwitch2.IsPowerOn = true;
				if (!wasPwrOn)
				{
					// The switch is given 1000 ms after power is restored before StartSwitch runs
					// on it again.
					Thread.Sleep(1000);
					mSwitch2.StartSwitch();
					DisplayLogHelper.Add(LOG_PREFIX, $"Switch2 Power ON", "-");
				}

				callback?.Invoke(HardwareResponseCodes.Success);
			}
			catch (Exception e)
			{
				DisplayLogHelper.Add(LOG_PREFIX, $"WakeSwitch2: " + e.Message, "-");
				callback?.Invoke(HardwareResponseCodes.SwitchWakeFailed);
			}
		}

		#endregion Commands

		#endregion Methods
	}
}
