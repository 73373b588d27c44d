using System;
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using ToolControlSystem.Wcf;

namespace ServiceTests
{
    /// <summary>
    /// The faults the service sends, recorded on the service's side: Mono's WCF client cannot read a SOAP 1.2 fault
    /// over NetTcp ("Received an invalid SOAP Fault message": its binary reader resolves no prefix of the fault
    /// code), so the refused call times out on the client and its channel is broken. A test reads the refusal here.
    /// </summary>
    internal sealed class RecordingFaults : IErrorHandler, IServiceBehavior
    {
        public readonly BlockingCollection<CustomFault> Faults = new BlockingCollection<CustomFault>();

        /// <summary>The next fault sent, or null when none comes within the timeout.</summary>
        public CustomFault WaitFor(TimeSpan timeout) => Faults.TryTake(out var fault, timeout) ? fault : null;

        public bool HandleError(Exception error) => false;

        public void ProvideFault(Exception error, MessageVersion version, ref Message fault)
        {
            if (error is FaultException<CustomFault> customFault)
                Faults.Add(customFault.Detail);
        }

        public void AddBindingParameters(ServiceDescription description, ServiceHostBase host, Collection<ServiceEndpoint> endpoints, BindingParameterCollection parameters)
        {
        }

        public void ApplyDispatchBehavior(ServiceDescription description, ServiceHostBase host)
        {
            foreach (ChannelDispatcher dispatcher in host.ChannelDispatchers)
                dispatcher.ErrorHandlers.Add(this);
        }

        public void Validate(ServiceDescription description, ServiceHostBase host)
        {
        }
    }
}
