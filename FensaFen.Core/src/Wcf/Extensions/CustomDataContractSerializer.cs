using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Xml;

namespace FensaFen.Core.Wcf.Extensions {

  /// <summary>
  /// The serializer that <see cref="ParameterizedDataContractSerializerOperationBehavior"/> gives each
  /// operation: a <see cref="DataContractSerializer"/> built with the behavior's settings (item limit,
  /// extension data, object references, surrogate and resolver).
  /// </summary>
  internal class CustomDataContractSerializer : XmlObjectSerializer {
    /// <summary>
    /// Every member forwards to this one serializer, so its settings apply to reads and writes
    /// alike.
    /// </summary>
    private readonly DataContractSerializer _serializer;

    public CustomDataContractSerializer(Type type, string rootName, string rootNamespace, IEnumerable<Type> knownTypes,
      int maxItemsInObjectGraph, bool ignoreExtensionDataObject, bool preserveObjectReferences,
      IDataContractSurrogate dataContractSurrogate, DataContractResolver dataContractResolver) {
      // maxItemsInObjectGraph caps the number of objects in one graph; exceeding it throws a
      // SerializationException. preserveObjectReferences writes id and ref attributes, which lets
      // shared and cyclic references round-trip.
      _serializer = new DataContractSerializer(type, rootName, rootNamespace, knownTypes, maxItemsInObjectGraph,
        ignoreExtensionDataObject, preserveObjectReferences, dataContractSurrogate, dataContractResolver);
    }

    /// <summary>
    /// The same serializer, with the root name and namespace given as XmlDictionaryString.
    /// </summary>
    public CustomDataContractSerializer(Type type, XmlDictionaryString rootName, XmlDictionaryString rootNamespace, IEnumerable<Type> knownTypes,
      int maxItemsInObjectGraph, bool ignoreExtensionDataObject, bool preserveObjectReferences,
      IDataContractSurrogate dataContractSurrogate, DataContractResolver dataContractResolver) {
      _serializer = new DataContractSerializer(type, rootName, rootNamespace, knownTypes, maxItemsInObjectGraph,
        ignoreExtensionDataObject, preserveObjectReferences, dataContractSurrogate, dataContractResolver);
    }

    public override bool IsStartObject(XmlDictionaryReader reader) {
      return _serializer.IsStartObject(reader);
    }

    public override object ReadObject(XmlDictionaryReader reader, bool verifyObjectName) {
      // When verifyObjectName is false, the root element's name and namespace are not checked
      // against the expected ones.
      return _serializer.ReadObject(reader, verifyObjectName);
    }

    public override void WriteStartObject(XmlDictionaryWriter writer, object graph) {
      // The base WriteObject calls start, content and end in this order; callers of the parts must
      // keep that order.
      _serializer.WriteStartObject(writer, graph);
    }

    public override void WriteObjectContent(XmlDictionaryWriter writer, object graph) {
      _serializer.WriteObjectContent(writer, graph);
    }

    public override void WriteEndObject(XmlDictionaryWriter writer) {
      _serializer.WriteEndObject(writer);
    }
  }
}
