/*
 * Replaces the DataContractSerializerOperationBehavior on every operation of a contract with one
 * that builds CustomDataContractSerializer instances. SetBehaviorForContract computes a single
 * resolver per contract and passes it to each operation's behavior. That resolver is set only when
 * the configured client application type supports Xamarin mobile and the contract type carries
 * ServiceKnownType. Each serializer it creates receives the known types it is given merged with
 * those of the operation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.Xml;
using FensaFen.Core.Reflection;
using FensaFen.Core;

namespace FensaFen.Core.Wcf.Extensions
{
  /// <summary>
  /// A dataContractSerializer operationBehavior that is parameterized.  
  /// </summary>
  internal class ParameterizedDataContractSerializerOperationBehavior : DataContractSerializerOperationBehavior
  {
    /// <summary>
    /// Passed on to every serializer built in CreateSerializer.
    /// </summary>
    private bool _preserveObjectReferences;
    // The operation's known types: Mono hands CreateSerializer an empty list for a synchronous operation.
    private readonly OperationDescription _operationDescription;

    public static void SetBehaviorForContract(ContractDescription contractDescription)
    {
      var resolver = GetResolver(contractDescription);

      // replace the default serializer behavior of each operation with our own.
      foreach (OperationDescription operationDescription in contractDescription.Operations)
      {
        // Find returns the first matching behavior, and only that one is removed before this class
        // is added.
        DataContractSerializerOperationBehavior behavior = operationDescription.Behaviors.Find<DataContractSerializerOperationBehavior>();
        if (behavior != null)
        {
          operationDescription.Behaviors.Remove(behavior);
        }
        operationDescription.Behaviors.Add(new ParameterizedDataContractSerializerOperationBehavior(operationDescription, resolver));
      }
    }

    private static DataContractResolver GetResolver(ContractDescription contract)
    {
      DataContractResolver resolver = null;

      // When the configured client type does not support Xamarin mobile, serializers are built
      // with a null resolver.
      var useXamPlatform = FensaFenConfig.Instance.ObjectServer.ServerSettings.SupportedClientApplicationType.SupportsXamarinMobile();
      if (!useXamPlatform) return null;

      var serviceKnownTypeAttr = contract.ContractType.GetAttribute<ServiceKnownTypeAttribute>(true);
      if (serviceKnownTypeAttr != null)
      {
        // GetMethod with Type.EmptyTypes finds only a public parameterless method, and Invoke with
        // a null target needs it to be static; if the attribute or the method is missing, the
        // resolver stays null.
        MethodInfo method = serviceKnownTypeAttr.DeclaringType.GetMethod(serviceKnownTypeAttr.MethodName, Type.EmptyTypes);
        if (method != null)
        {
          var knownTypes = method.Invoke(null, null) as IEnumerable<Type>;
          resolver = new XamContractResolver(knownTypes.ToList());
        }
      }
      return resolver;

    }

    /// <summary>
    /// Defaults: an item limit of Int32.MaxValue, extension data kept, object references preserved,
    /// and no surrogate.
    /// </summary>
    public ParameterizedDataContractSerializerOperationBehavior(OperationDescription operationDescription, DataContractResolver resolver)
      : this(operationDescription, Int32.MaxValue, false, true, null, resolver)
    {
    }

    public ParameterizedDataContractSerializerOperationBehavior(OperationDescription operationDescription, int maxItemsInObjectGraph, bool ignoreExtensionDataObject, bool preserveObjectReferences,
      IDataContractSurrogate dataContractSurrogate, DataContractResolver resolver)
      : base(operationDescription)
    {
      this.MaxItemsInObjectGraph = maxItemsInObjectGraph;
      this.IgnoreExtensionDataObject = ignoreExtensionDataObject;
      // Kept in a field and handed to CustomDataContractSerializer in both CreateSerializer
      // overloads.
      this._preserveObjectReferences = preserveObjectReferences;
      this._operationDescription = operationDescription;
      this.DataContractSurrogate = dataContractSurrogate;
      this.DataContractResolver = resolver;
    }

    public override XmlObjectSerializer CreateSerializer(Type type, string name, string ns, IList<Type> knownTypes)
    {
      // Union merges without duplicates, e.g. passed {A} and operation {A, B} give {A, B}; when
      // the passed list is empty, the operation's types alone are used.
      return new CustomDataContractSerializer(type, name, ns, knownTypes.Union(_operationDescription.KnownTypes).ToList(), this.MaxItemsInObjectGraph, this.IgnoreExtensionDataObject, this._preserveObjectReferences,
        this.DataContractSurrogate, this.DataContractResolver);
    }

    /// <summary>
    /// Same merge and arguments as the string overload, for callers that pass XmlDictionaryString
    /// names.
    /// </summary>
    public override XmlObjectSerializer CreateSerializer(Type type, XmlDictionaryString name, XmlDictionaryString ns, IList<Type> knownTypes)
    {
      return new CustomDataContractSerializer(type, name, ns, knownTypes.Union(_operationDescription.KnownTypes).ToList(), this.MaxItemsInObjectGraph, this.IgnoreExtensionDataObject,
        this._preserveObjectReferences, this.DataContractSurrogate, this.DataContractResolver);
    }

  }
}
