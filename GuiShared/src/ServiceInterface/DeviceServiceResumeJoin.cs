/*
 * Saves and clears what a device needs to rejoin the service: connection parameters plus a
 * credential type and token, written through DeviceParametersDb. StoreCredentialsForRestart
 * records them so a later join can resume. StoreCredentialsForConnect records only the connection,
 * marks the initial connection as completed and wipes the resume tokens. ClearRestartCredentials
 * wipes both the stored parameters and the in-memory WcfDeviceParameters copy.
 */
using System.Data.Common;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;
using Database.Update;

namespace GuiShared.ServiceInterface
{
	public static class DeviceServiceResumeJoin
	{
		public static void StoreCredentialsForRestart(JoinServiceInfo joinInfo, DbConnection dbConnection)
		{
			var deviceParametersDb = new DeviceParametersDb(dbConnection);
			deviceParametersDb.ServiceConnectionParametersStore(joinInfo.ServiceConnectionParams);
			var credentialType = (int)joinInfo.CredentialType;
			// The value stored is the badge when one is set, otherwise the user name, and the
			// credential type enum is passed as an int.
			deviceParametersDb.UpdateSingleParameter(ParameterNamesDevice.ResumeJoinServiceCredentialType, joinInfo.BadgeCredential ?? joinInfo.UserNameCredential, null, credentialType);
			deviceParametersDb.UpdateSingleParameter(ParameterNamesDevice.ResumeJoinServiceToken2, joinInfo.HashedUserLogin, null);
		}

		public static void StoreCredentialsForConnect(JoinServiceInfo joinInfo, DbConnection dbConnection)
		{
			var deviceParametersDb = new DeviceParametersDb(dbConnection);
			deviceParametersDb.ServiceConnectionParametersStore(joinInfo.ServiceConnectionParams);
			deviceParametersDb.UpdateSingleParameter(ParameterNamesDevice.InitialServiceConnectionCompleted, null, null, null, null, true);
			ClearResumeTokens(deviceParametersDb);
		}

		public static void ClearRestartCredentials(DbConnection dbConnection, WcfDeviceParameters deviceParameters)
		{
			var deviceParametersDb = new DeviceParametersDb(dbConnection);
			// The in-memory copy is cleared as well as the database values, so callers that hold
			// deviceParameters see the same empty state.
			deviceParameters.ServiceConnectionParams.ClearValues();
			deviceParametersDb.ServiceConnectionParametersClear();
			ClearResumeTokens(deviceParametersDb, deviceParameters);
		}

		/// <summary>
		/// With no deviceParameters only the database values are cleared;
		/// StoreCredentialsForConnect uses this path.
		/// </summary>
		static void ClearResumeTokens(DeviceParametersDb parametersDb, WcfDeviceParameters deviceParameters = null)
		{
			if (deviceParameters != null)
			{
				deviceParameters.ResumeJoinServiceToken = null;
				deviceParameters.ResumeJoinServiceCredentialType = null;
			}
			parametersDb.UpdateSingleParameter(ParameterNamesDevice.ResumeJoinServiceCredentialType, null, null, null);

			if (deviceParameters != null)
			{
				deviceParameters.ResumeJoinServiceToken2 = null;
			}
			parametersDb.UpdateSingleParameter(ParameterNamesDevice.ResumeJoinServiceToken2, null, null);
		}
	}
}
