/*
 * Runs a database operation and turns any failure into a ToolControlException tagged with the
 * caller's location. SQL errors are logged with every nested error, then mapped by number to a
 * condition code. Only number 1205 re-runs the operation, with no delay. Other exceptions become
 * out-of-memory or memory-corruption conditions.
 */
using System;
using System.Data.SqlClient;
using System.Text;
using Common;
using ToolControlSystem;
using ToolControlSystem.Enums;

namespace Database
{
	public static class SqlErrorCatcher
	{
		public static void SqlToToolControlWrapper(Action operation, ConditionLocations location)
		{
			// The post-decrement test fails at 3, 2 and 1, so the operation runs at most four
			// times and the fourth 1205 throws.
			int deadlockRetries = 3;
			bool done = false;
			while (!done)
			{
				try
				{
					// A null operation does nothing and counts as success.
					operation?.Invoke();
					done = true;
				}
				catch (SqlException ex)
				{
					Log.Write($@"@{location}: {ex.Message}");
					if (ex.Errors != null)
					{
						StringBuilder errors = new StringBuilder("Errors:\n");
						foreach (SqlError error in ex.Errors)
							errors.AppendLine($"#:{error.Number} {error.Message}");
						Log.Write(errors.ToString());
					}
					switch (ex.Number)
					{
						case 1205:
							if (deadlockRetries-- <= 0)
								throw new ToolControlException(new ConditionInfo(ConditionCodes.DataBaseDeadlock, location, null), null);
							// Leaving the switch keeps done false, so the loop calls the operation
							// again.
							break;
						case -2:
							throw new ToolControlException(new ConditionInfo(ConditionCodes.DataBaseTimeout, location, null), null);
						case -1:
							throw new ToolControlException(new ConditionInfo(ConditionCodes.DataBaseFail, location, null), null);
						case 18456:
							throw new ToolControlException(new ConditionInfo(ConditionCodes.DataBaseLoginFailed, location, null), null);
						case 4060:
							throw new ToolControlException(new ConditionInfo(ConditionCodes.DataBaseOpenFail, location, null), null);
						case 229:
						case 262:
							throw new ToolControlException(new ConditionInfo(ConditionCodes.DataBasePermissionDenied, location, null), null);
						case 15116:
							throw new ToolControlException(new ConditionInfo(ConditionCodes.DataBasePasswordPolicyFailed, location, null), null);
						case 3201:
							throw new ToolControlException(new ConditionInfo(ConditionCodes.DataBasePermissionDenied, location, ex.Message), null);
						case 547:
							throw new ToolControlException(new ConditionInfo(ConditionCodes.DataBaseFKConstraintError, location, ex.Message), null);
						default:
							Log.Write(Log.Type.Debug, $"New database failure number {ex.Number}");
							// The number goes into the condition as text, so it is not lost.
							throw new ToolControlException(new ConditionInfo(ConditionCodes.DataBaseGeneric, location, ex.Number.ToString()), null);
					}
				}
				catch (ToolControlException)
				{
					// A ToolControlException from the operation is rethrown unchanged, so the
					// general handler below cannot re-wrap it as memory corruption.
					throw;
				}
				catch (OutOfMemoryException ex)
				{
					Log.Write(ex);
					throw new ToolControlException(new ConditionInfo(ConditionCodes.OutOfMemoryDataBase, location, null), null);
				}
				catch (Exception ex)
				{
					Log.Write(ex);
					throw new ToolControlException(new ConditionInfo(ConditionCodes.MemoryCorruption, location, ex.Message), null);
				}
			}
		}
	}
}
