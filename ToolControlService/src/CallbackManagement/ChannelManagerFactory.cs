/*
 * Builds channel managers for the client of the current WCF operation and registers each one with
 * the given list manager before returning it. Admin channels get an AdminCallbackRetriever. Device
 * channels get a DeviceCallbackRetriever built from the database and location settings.
 */
using System.Data.Common;
using System.ServiceModel;
using ToolControlSystem;
using ToolControlSystem.Interfaces;
using ToolControlSystem.Wcf;

namespace ToolControlService.CallbackManagement
{
    public static class ChannelManagerFactory
    {
        #region Public Methods

        public static ChannelManager CreateAdminChannelManager(IChannelListManager listManager)
        {
            // Needs OperationContext.Current, so it must be called while a service operation is
            // running.
            var channel = (ICommunicationObject)OperationContext.Current.GetCallbackChannel<IAdminClientServiceCallback>();
            var callbackRetriever = new AdminCallbackRetriever();
            var channelManager = new ChannelManager(channel, listManager, callbackRetriever, false);
            listManager.AddChannel(channelManager);
            return channelManager;
        }

        public static ChannelManagerDevice CreateDeviceChannelManager(IChannelListManager listManager, 
            DbConnectionStringBuilder dbConnectionString, WcfDevice device, WcfLocation deviceLocation, 
            IUserDefinedFieldCacheProvider udfCache, ServicePreferences deviceCallbackPreferences, bool isTestChannel = false)
        {
            var callbackRetriever = new DeviceCallbackRetriever(dbConnectionString, deviceLocation, udfCache, isTestChannel, deviceCallbackPreferences);
            // A test channel gets no communication object and does not touch OperationContext, so
            // it can be created outside an operation.
            var channel = isTestChannel ? null : (ICommunicationObject)OperationContext.Current.GetCallbackChannel<IDeviceServiceCallback>();
            var channelManager = new ChannelManagerDevice(channel, listManager, 
                callbackRetriever, device.SerialNumber, deviceLocation.Id);
            // Registration happens after construction, so the list never holds a manager whose
            // retriever is not yet linked.
            listManager.AddChannel(channelManager);
            return channelManager;
        }

        #endregion Public Methods
    }
}
