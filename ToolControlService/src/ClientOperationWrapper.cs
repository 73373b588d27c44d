/*
 * Runs a client request's work and turns any exception into a FaultException<CustomFault>, logging
 * it first.
 */
using Common;
using System;
using System.ServiceModel;
using System.Threading;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace ToolControlService 
{ 
	/// <summary>
	/// provide common behavior for all client requests.
	/// </summary>
	public static class ClientOperationWrapper
	{

		public static void TryClientRequest(ConditionLocations location, Action action)
		{
			// Wrapping the Action in a Func returning null lets both overloads share one catch
			// chain.
			TryClientRequest(location, () => 
			{ 
				action(); 
				return (object)null; 
			});
		}

		public static T TryClientRequest<T>(ConditionLocations location, Func<T> function)
		{
			try
			{
				return function();
			}
			catch (FaultException<CustomFault>)
			{
				// Faults that are already built pass through unchanged; without this, the general
				// catch below would rewrap them.
				throw;
			}
			catch (ToolControlValidationException e)
			{
				Log.Write(e.Message);
				throw new FaultException<CustomFault>(new CustomFault(e.Condition, e.ValidationErrors.ToArray()));
			}
			catch (ToolControlException e)
			{
				Log.Write(e);
				if (e.Condition.Condition == ConditionCodes.ModifyFailTableScanFailure || e.Condition.Condition == ConditionCodes.GroupDetailDBReadFailure || e.Condition.Location == ConditionLocations.DeviceClockManagementEditTime)
				{
					// Only these two condition codes or the clock edit location delay the fault by
					// five seconds.
					Thread.Sleep(5_000);
				}
				throw new FaultException<CustomFault>(new CustomFault(e.Condition));
			}
			catch (Exception e)
			{
				Log.Write(e);
				// Other exceptions become GeneralExceptionCaught with the caller's location and
				// the exception message.
				throw new FaultException<CustomFault>(new CustomFault(new ConditionInfo(ConditionCodes.GeneralExceptionCaught, location, e.Message)));
			}
		}
	}
}
