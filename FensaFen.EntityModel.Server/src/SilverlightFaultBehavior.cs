using System.Net;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;

namespace FensaFen.EntityModel.Server {
  /// <summary>
  /// Endpoint behavior of the "/sl" endpoints: a Silverlight client's browser stack hides the body of
  /// an HTTP 500 response, so faults are sent with status 200 for the client to read.
  /// </summary>
  public class SilverlightFaultBehavior : IEndpointBehavior {

    public void AddBindingParameters(ServiceEndpoint endpoint, BindingParameterCollection bindingParameters) {
    }

    public void ApplyClientBehavior(ServiceEndpoint endpoint, ClientRuntime clientRuntime) {
    }

    public void ApplyDispatchBehavior(ServiceEndpoint endpoint, EndpointDispatcher endpointDispatcher) {
      endpointDispatcher.DispatchRuntime.MessageInspectors.Add(new FaultStatusInspector());
    }

    public void Validate(ServiceEndpoint endpoint) {
    }

    private class FaultStatusInspector : IDispatchMessageInspector {
      public object AfterReceiveRequest(ref Message request, IClientChannel channel, InstanceContext instanceContext) {
        return null;
      }

      public void BeforeSendReply(ref Message reply, object correlationState) {
        if (reply != null && reply.IsFault) {
          var property = new HttpResponseMessageProperty { StatusCode = HttpStatusCode.OK };
          reply.Properties[HttpResponseMessageProperty.Name] = property;
        }
      }
    }
  }
}
