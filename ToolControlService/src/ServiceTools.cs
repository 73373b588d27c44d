using System;
using System.Security.Claims;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Web.Http;
using System.Web.Http.SelfHost;
using Common;
using Database.Update;
using Newtonsoft.Json;
using ToolControlOperations;
using ToolControlReports;
using ToolControlSystem;
using ToolControlSystem.Wcf;

namespace ToolControlService {
    public static class ServiceTools {
        /// <summary>
        /// Get IP and port of client connecting to service
        /// </summary>
        /// <returns>RemoteAddress related to the Connection</returns>
        public static String GetClientIpAddress() {
            // This only works inside a WCF operation, because it relies on
            // OperationContext.Current and the remote endpoint message property.
            RemoteEndpointMessageProperty endpoint = OperationContext.Current.IncomingMessageProperties[RemoteEndpointMessageProperty.Name]
                    as RemoteEndpointMessageProperty;
            // This returns the address only. The port is in endpoint.Port. Mono's WCF sets no such property: null there.
            return endpoint?.Address;
        }
    }
}
