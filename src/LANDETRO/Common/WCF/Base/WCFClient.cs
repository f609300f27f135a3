using System;
using System.Security.Principal;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;

namespace LANDETRO.Common.WCF.Base
{
    /// <summary>
    /// Base class of the suite's WCF services
    /// </summary>
    public abstract class WCFServiceBase
    {
    }

    /// <summary>
    /// A channel to the client endpoint that the configuration names for the contract, each
    /// request passing through the inspector
    /// </summary>
    public class WCFClient<TContract, TInspector> : IDisposable, IEndpointBehavior
        where TInspector : IClientMessageInspector, new()
    {
        private readonly ChannelFactory<TContract> factory;

        public WCFClient()
        {
            factory = new ChannelFactory<TContract>("*");
            factory.Endpoint.Behaviors.Add(this);
            Client = factory.CreateChannel();
        }

        public TContract Client { get; private set; }

        public void Dispose()
        {
            try
            {
                factory.Close();
            }
            catch (Exception)
            {
                factory.Abort();
            }
        }

        void IEndpointBehavior.ApplyClientBehavior(ServiceEndpoint endpoint, ClientRuntime clientRuntime)
        {
            clientRuntime.MessageInspectors.Add(new TInspector());
        }

        void IEndpointBehavior.AddBindingParameters(ServiceEndpoint endpoint, BindingParameterCollection bindingParameters) { }
        void IEndpointBehavior.ApplyDispatchBehavior(ServiceEndpoint endpoint, EndpointDispatcher endpointDispatcher) { }
        void IEndpointBehavior.Validate(ServiceEndpoint endpoint) { }
    }

    /// <summary>
    /// Puts the caller's Windows identity into a header of each request
    /// </summary>
    public class WindowsClientMessageInspector : IClientMessageInspector
    {
        public object BeforeSendRequest(ref Message request, IClientChannel channel)
        {
            request.Headers.Add(MessageHeader.CreateHeader("WindowsIdentity", "urn:LANDETRO", WindowsIdentity.GetCurrent().Name));
            return null;
        }

        public void AfterReceiveReply(ref Message reply, object correlationState)
        {
        }
    }
}
