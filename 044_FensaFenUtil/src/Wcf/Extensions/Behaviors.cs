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
  /// Makes an operation serialize with the NetDataContractSerializer (full .NET type information)
  /// instead of the DataContractSerializer.
  /// </summary>
  [AttributeUsage(AttributeTargets.Method)]
  public sealed class NetDataContractFormatAttribute : Attribute, IOperationBehavior {
    public void AddBindingParameters(OperationDescription pDescription, BindingParameterCollection pParameters) { }

    public void ApplyClientBehavior(OperationDescription pDescription, ClientOperation pProxy) {
      ReplaceSerializerBehavior(pDescription);
    }

    public void ApplyDispatchBehavior(OperationDescription pDescription, DispatchOperation pDispatch) {
      ReplaceSerializerBehavior(pDescription);
    }

    public void Validate(OperationDescription pDescription) { }

    private static void ReplaceSerializerBehavior(OperationDescription pDescription) {
      var dcs = pDescription.Behaviors.Find<DataContractSerializerOperationBehavior>();
      if (dcs == null || dcs is NetDataContractSerializerOperationBehavior) return;
      var index = pDescription.Behaviors.IndexOf(dcs);
      pDescription.Behaviors.Remove(dcs);
      pDescription.Behaviors.Insert(index, new NetDataContractSerializerOperationBehavior(pDescription));
    }

    private class NetDataContractSerializerOperationBehavior : DataContractSerializerOperationBehavior {
      public NetDataContractSerializerOperationBehavior(OperationDescription pOperation) : base(pOperation) { }

      public override XmlObjectSerializer CreateSerializer(Type pType, string pName, string pNs, System.Collections.Generic.IList<Type> pKnownTypes) {
        return new NetDataContractSerializer(pName, pNs);
      }

      public override XmlObjectSerializer CreateSerializer(Type pType, XmlDictionaryString pName, XmlDictionaryString pNs, System.Collections.Generic.IList<Type> pKnownTypes) {
        return new NetDataContractSerializer(pName, pNs);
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
        handler = (IErrorHandler)Activator.CreateInstance(ErrorHandlerType);
      } catch (Exception e) {
        throw new ArgumentException("The ErrorBehavior type must be an IErrorHandler with a public default constructor: " + ErrorHandlerType, e);
      }
      foreach (ChannelDispatcherBase dispatcherBase in pHost.ChannelDispatchers) {
        var dispatcher = dispatcherBase as ChannelDispatcher;
        if (dispatcher != null) dispatcher.ErrorHandlers.Add(handler);
      }
    }

    public void Validate(ServiceDescription pDescription, ServiceHostBase pHost) { }
  }
}
