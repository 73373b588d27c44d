/*
 * Extension methods on DeviceParametersDb that clear or store the three service-connection rows.
 * Each write goes through UpdateSingleParameter, so it is validated and may queue a device backup.
 */
using ToolControlSystem.Wcf;
using ToolControlSystem.Enums;

namespace Database.Update
{
    public static class DeviceServiceConnectionParametersExtensions
    {
        /// <summary>
        /// The HTTPS flag is not passed, so it is cleared to null, not false. The port stays null
        /// unless clearedPortValue is given.
        /// </summary>
        public static void ServiceConnectionParametersClear(this DeviceParametersDb paramsDb, int? clearedPortValue = null)
        {
            paramsDb.UpdateSingleParameter(ParameterNamesDevice.ServiceConnectionComputerName, valueText: null, valueLong: clearedPortValue);
            paramsDb.UpdateSingleParameter(ParameterNamesDevice.ServiceConnectionHttpsServicePath, valueText: null, valueLong: null);
            paramsDb.UpdateSingleParameter(ParameterNamesDevice.ServiceConnectionHttpsStreamingPath, valueText: null, valueLong: null);
        }

        /// <summary>
        /// Host, port and HTTPS flag share one row, and the two paths each have their own row.
        /// </summary>
        public static void ServiceConnectionParametersStore(this DeviceParametersDb paramsDb, ServiceConnectionParameters serviceConnectionParams)
        {
            paramsDb.UpdateSingleParameter(ParameterNamesDevice.ServiceConnectionComputerName, valueText: serviceConnectionParams.ComputerName, valueLong: serviceConnectionParams.Port, valueBoolean: serviceConnectionParams.UseHttps);
            paramsDb.UpdateSingleParameter(ParameterNamesDevice.ServiceConnectionHttpsServicePath, valueText: serviceConnectionParams.HttpsServicePath);
            paramsDb.UpdateSingleParameter(ParameterNamesDevice.ServiceConnectionHttpsStreamingPath, valueText: serviceConnectionParams.HttpsStreamingPath);
        }
    }
}
