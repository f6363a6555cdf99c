using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.ServiceModel.Description;
using System.Xml;

namespace FensaFen.Core.Wcf.Extensions {
  /// <summary>
  /// An operation behavior that makes WCF use the NetDataContractSerializer (full type
  /// information on the wire) instead of the DataContractSerializer.
  /// </summary>
  internal class NetDataContractSerializerOperationBehavior : DataContractSerializerOperationBehavior {

    /// <summary>
    /// Replaces the serializer behavior of every operation of the contract with this one.
    /// </summary>
    public static void SetBehaviorForContract(ContractDescription contractDescription) {
      foreach (OperationDescription operationDescription in contractDescription.Operations) {
        var behavior = operationDescription.Behaviors.Find<DataContractSerializerOperationBehavior>();
        if (behavior != null) {
          operationDescription.Behaviors.Remove(behavior);
        }
        operationDescription.Behaviors.Add(new NetDataContractSerializerOperationBehavior(operationDescription));
      }
    }

    public NetDataContractSerializerOperationBehavior(OperationDescription operationDescription)
      : base(operationDescription) {
      this.MaxItemsInObjectGraph = Int32.MaxValue;
    }

    public override XmlObjectSerializer CreateSerializer(Type type, string name, string ns, IList<Type> knownTypes) {
      return new NetDataContractSerializer(name, ns);
    }

    public override XmlObjectSerializer CreateSerializer(Type type, XmlDictionaryString name, XmlDictionaryString ns, IList<Type> knownTypes) {
      return new NetDataContractSerializer(name, ns);
    }
  }
}
