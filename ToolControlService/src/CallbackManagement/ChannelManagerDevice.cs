/*
 * A channel manager that always sends device updates and records which device and location the
 * channel serves.
 */
using System.ServiceModel;

namespace ToolControlService.CallbackManagement
{
    public class ChannelManagerDevice : ChannelManager
    {
        #region Public Constructors

        /// <summary>
        /// Passes true to the base, so SendCallback always invokes the device update delegate.
        /// </summary>
        public ChannelManagerDevice(ICommunicationObject callbackChannel, IChannelListManager listManager,
            ICallbackRetriever callbackRetriever, string serialNumber, int locationId)
            : base(callbackChannel, listManager, callbackRetriever, true)
        {
            LocationId = locationId;
            SerialNumber = serialNumber;
        }

        #endregion Public Constructors

        #region Public Properties

        public string SerialNumber { get; }

        public int LocationId { get; }

        #endregion Public Properties
    }
}
