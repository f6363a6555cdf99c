using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Xml;

namespace FensaFen.Core.Wcf.Extensions {

  /// <summary>
  /// Resolves the service's known types by their data contract name alone, for mobile clients that
  /// name types without the assembly (see <see cref="ParameterizedDataContractSerializerOperationBehavior"/>).
  /// </summary>
  internal class XamContractResolver : DataContractResolver {
    private readonly Dictionary<string, Type> _typesByName;

    public XamContractResolver(List<Type> knownTypes) {
      _typesByName = new Dictionary<string, Type>();
      foreach (var type in knownTypes.Where(t => t != null)) {
        // Keyed by full name. With duplicate full names the last one wins, and null entries are
        // skipped.
        _typesByName[type.FullName] = type;
      }
    }

    public override bool TryResolveType(Type type, Type declaredType, DataContractResolver knownTypeResolver,
      out XmlDictionaryString typeName, out XmlDictionaryString typeNamespace) {
      Type known;
      // known == type keeps a different type that shares the full name, such as one from another
      // assembly, on the default path.
      if (type.FullName != null && _typesByName.TryGetValue(type.FullName, out known) && known == type) {
        var dictionary = new XmlDictionary();
        // The wire name is the CLR full name in a fixed namespace, carrying no assembly
        // information.
        typeName = dictionary.Add(type.FullName);
        typeNamespace = dictionary.Add(XamNamespace);
        return true;
      }
      // null is passed on as the resolver, so the default resolution does not loop back here.
      return knownTypeResolver.TryResolveType(type, declaredType, null, out typeName, out typeNamespace);
    }

    public override Type ResolveName(string typeName, string typeNamespace, Type declaredType, DataContractResolver knownTypeResolver) {
      Type type;
      // Only names in XamNamespace are looked up here; all others go to the default resolver.
      if (typeNamespace == XamNamespace && _typesByName.TryGetValue(typeName, out type)) {
        return type;
      }
      return knownTypeResolver.ResolveName(typeName, typeNamespace, declaredType, null);
    }

    private const string XamNamespace = "http://schemas.fensafen.example/xam";
  }
}
