using System;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using System.Xml;

namespace FensaFen.Util.Wcf.Extensions {
  /// <summary>
  /// Makes an operation serialize with full .NET type information, as the NetDataContractSerializer
  /// does, instead of the DataContractSerializer: the operation's client and dispatch formatters carry
  /// the parameters (request) and the result (reply) as one serialized graph. The graph is written with
  /// the BinaryFormatter into a byte array body, because Mono's NetDataContractSerializer does not read
  /// back the nested objects it writes.
  /// </summary>
  [AttributeUsage(AttributeTargets.Method)]
  public sealed class NetDataContractFormatAttribute : Attribute, IOperationBehavior {
    public void AddBindingParameters(OperationDescription pDescription, BindingParameterCollection pParameters) { }

    public void ApplyClientBehavior(OperationDescription pDescription, ClientOperation pProxy) {
      pProxy.Formatter = new NetDataContractMessageFormatter(pDescription);
    }

    public void ApplyDispatchBehavior(OperationDescription pDescription, DispatchOperation pDispatch) {
      pDispatch.Formatter = new NetDataContractMessageFormatter(pDescription);
    }

    public void Validate(OperationDescription pDescription) { }

    private class NetDataContractMessageFormatter : IClientMessageFormatter, IDispatchMessageFormatter {
      private readonly OperationDescription mOperation;

      public NetDataContractMessageFormatter(OperationDescription pOperation) {
        mOperation = pOperation;
      }

      private string ReplyAction {
        // A one-way operation has only the request message, so its reply action is null.
        get { return mOperation.Messages.Count > 1 ? mOperation.Messages[1].Action : null; }
      }

      public Message SerializeRequest(MessageVersion pVersion, object[] pParameters) {
        // Messages[0] is the request. The whole parameter array goes into a byte[] body as one
        // graph.
        return Message.CreateMessage(pVersion, mOperation.Messages[0].Action, ToBytes(pParameters));
      }

      public object DeserializeReply(Message pMessage, object[] pParameters) {
        // The reply body is a one-element array holding the result, and an empty message reads as
        // null.
        return pMessage.IsEmpty ? null : ((object[])FromBytes(pMessage.GetBody<byte[]>()))[0];
      }

      public void DeserializeRequest(Message pMessage, object[] pParameters) {
        var values = (object[])FromBytes(pMessage.GetBody<byte[]>());
        // Copies only as many values as both arrays hold; any further parameter slots keep their
        // values.
        Array.Copy(values, pParameters, Math.Min(values.Length, pParameters.Length));
      }

      public Message SerializeReply(MessageVersion pVersion, object[] pParameters, object pResult) {
        // Wrapped in an array, which is the shape DeserializeReply unpacks.
        return Message.CreateMessage(pVersion, ReplyAction, ToBytes(new[] { pResult }));
      }

      private static byte[] ToBytes(object pGraph) {
        using (var stream = new System.IO.MemoryStream()) {
          new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter().Serialize(stream, pGraph);
          return stream.ToArray();
        }
      }

      private static object FromBytes(byte[] pBytes) {
        using (var stream = new System.IO.MemoryStream(pBytes)) {
          return new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter().Deserialize(stream);
        }
      }
    }
  }

  /// <summary>
  /// Adds an instance of the given <see cref="IErrorHandler"/> type to every channel dispatcher of
  /// the service.
  /// </summary>
  [AttributeUsage(AttributeTargets.Class)]
  public sealed class ErrorBehaviorAttribute : Attribute, IServiceBehavior {
    public ErrorBehaviorAttribute(Type pErrorHandlerType) {
      ErrorHandlerType = pErrorHandlerType;
    }

    public Type ErrorHandlerType { get; private set; }

    public void AddBindingParameters(ServiceDescription pDescription, ServiceHostBase pHost,
        Collection<ServiceEndpoint> pEndpoints, BindingParameterCollection pParameters) { }

    public void ApplyDispatchBehavior(ServiceDescription pDescription, ServiceHostBase pHost) {
      IErrorHandler handler;
      try {
        // One handler instance is created and shared by every channel dispatcher.
        handler = (IErrorHandler)Activator.CreateInstance(ErrorHandlerType);
      } catch (Exception e) {
        // A type without a public default constructor and one that is not an IErrorHandler (the
        // failed cast) both end here.
        throw new ArgumentException("The ErrorBehavior type must be an IErrorHandler with a public default constructor: " + ErrorHandlerType, e);
      }
      foreach (ChannelDispatcherBase dispatcherBase in pHost.ChannelDispatchers) {
        // Only ChannelDispatcher has ErrorHandlers; other dispatcher kinds are skipped.
        var dispatcher = dispatcherBase as ChannelDispatcher;
        if (dispatcher != null) dispatcher.ErrorHandlers.Add(handler);
      }
    }

    public void Validate(ServiceDescription pDescription, ServiceHostBase pHost) { }
  }
}
