/*
 * Maps each project class that carries a MetadataType attribute to the attributes declared on the
 * members of its companion metadata class, so a generator can ask for the attribute text of a
 * given type and property. The constructor walks the project's code model once. Attributed classes
 * are recorded by full name, and every other project class goes into a list keyed by full name.
 * Only after that full pass does each attributed class resolve its metadata class, because that
 * class may be visited later. Queries then read the per-property attribute lists that this
 * resolution built.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using EnvDTE;

using FensaFen.Core;

namespace FensaFen.VisualStudio.OM.CodeGenerator {
  public class MetadataTypeHelper {

    public MetadataTypeHelper(Project project) {
      var codeModel = project.CodeModel;
      var language = codeModel.Language;
      _metadataTypeMap = new Dictionary<string, MetadataTypeInfo>();
      _codeClassMap = new Dictionary<string, List<CodeClass>>();

      UpdateMetadata(codeModel.CodeElements);
      // Resolution must follow the complete scan; a metadata class visited after its entity class
      // would otherwise not yet be in _codeClassMap, and LookupMetadata would throw.
      _metadataTypeMap.Values.ForEach(mi => mi.LookupMetadata(_codeClassMap));

    }

    /// <summary>
    /// Each attribute becomes its full name followed by its argument text in parentheses. An
    /// unknown type, or a property with no metadata member, yields an empty list, and that list is
    /// one shared instance.
    /// </summary>
    public List<string> GetAttributesAsStrings(string typeName, string propertyName) {
      MetadataTypeInfo mti = null;
      if (_metadataTypeMap.TryGetValue(typeName, out mti)) {
        var cas = mti.GetCodeAttributes(propertyName);
        return cas.Select(ca => GetAttributeAsString(ca)).ToList();
      }
      return EmptyStringList;
    }

    

    /// <summary>
    /// Recurses through namespaces and through class members, so nested classes are visited too.
    /// Elements of other kinds, such as interfaces or enums, are passed over without descending
    /// into them.
    /// </summary>
    private void UpdateMetadata(CodeElements ces) {
      foreach (CodeElement ce in ces) {
        try {
          if (ce.Kind == vsCMElement.vsCMElementNamespace) {
            // Skipped roots are never descended into, so none of their classes are recorded.
            if (CanSkipNamespace(ce.FullName)) continue;
            UpdateMetadata(((CodeNamespace)ce).Members);
          } else if (ce.Kind == vsCMElement.vsCMElementClass) {
            // Classes that come from referenced assemblies are ignored; only classes whose source
            // is in this project count.
            if (ce.InfoLocation != vsCMInfoLocation.vsCMInfoLocationProject) continue;
            var typeElement = (CodeClass)ce;
            var type = GetMetadataTypeInfo(typeElement);
            // An attributed class is stored by full name, with the last visit winning. Classes
            // without the attribute are collected as candidate metadata classes.
            if (type != null) {
              _metadataTypeMap[type.TypeFullName] = type;
            } else {
              AddCodeClassToMap(typeElement);
            }
            UpdateMetadata(typeElement.Members);
          }
        } catch (Exception) {
          // Any failure while handling an element is reported as a new exception naming that
          // element's full name.
          throw new Exception("Unable to resolve MetadataType info for: " + ce.FullName);
        }
      }
    }

    /// <summary>
    /// Several CodeClass objects can share one full name, so each name keeps a list rather than a
    /// single class.
    /// </summary>
    private void AddCodeClassToMap(CodeClass cc) {
      List<CodeClass> ccs = null;
      if (!_codeClassMap.TryGetValue(cc.FullName, out ccs)) {
        ccs = new List<CodeClass>();
        _codeClassMap.Add(cc.FullName, ccs);
      }
      ccs.Add(cc);
    }

    /// <summary>
    /// Only single-segment names can be skipped: "System" is skipped, while "System.Data" or
    /// "Shop.System" are not.
    /// </summary>
    private bool CanSkipNamespace(String ns) {
      if (ns.Contains(".")) return false;
      if (ns == "FensaFen") return true;
      if (ns == "System") return true;
      if (ns == "Microsoft") return true;
      if (ns == "MS") return true;
      return false;
    }

    private Dictionary<string, MetadataTypeInfo> _metadataTypeMap;
    private Dictionary<string, List<CodeClass>> _codeClassMap;

    private MetadataTypeInfo GetMetadataTypeInfo(CodeClass codeClass) {
      // The attribute may sit on any part of a partial class, so the attributes of all parts are
      // searched.
      var partialClasses = ((EnvDTE80.CodeClass2)codeClass).Parts.OfType<CodeClass>();

      var attributes = partialClasses.SelectMany(cc => cc.Attributes.OfType<CodeAttribute>());

      var codeAttribute = attributes.FirstOrDefault(ca => (ca.FullName != null) && ca.FullName.StartsWith("System.ComponentModel.DataAnnotations.MetadataTypeAttribute"));
      if (codeAttribute != null) {
        return new MetadataTypeInfo(codeAttribute);
      } else {
        return null;
      }
    }

    private string GetAttributeAsString(CodeAttribute codeAttribute) {
      // For example, an attribute with full name X and value Y becomes "X(Y)".
      return codeAttribute.FullName + "(" + codeAttribute.Value + ")";
    }

    private List<string> EmptyStringList = new List<string>();

    /// <summary>
    /// Describes one attributed class: its full name, its namespace and the metadata type name
    /// taken from the attribute. After LookupMetadata it also holds the map from member name to the
    /// attributes found on the metadata class.
    /// </summary>
    internal class MetadataTypeInfo {

      public MetadataTypeInfo(CodeAttribute codeAttribute) {
        var typeElement = (CodeClass)codeAttribute.Parent;
        TypeFullName = typeElement.FullName;
        // For "Shop.Model.Order" with name "Order", Namespace becomes "Shop.Model". A class whose
        // full name is only its own name, with no namespace, fails this check and throws.
        if (!TypeFullName.EndsWith("." + typeElement.Name)) {
          throw new Exception("MetadataTypeName: Unable to extract namespace");
        }
        Namespace = TypeFullName.Substring(0, TypeFullName.Length - (typeElement.Name.Length + 1));
        var caValue = codeAttribute.Value;
        // The metadata type name is the text between the first '(' and the first ')', so a value
        // of "typeof(OrderMetadata)" yields "OrderMetadata".
        var i1 = caValue.IndexOf('(');
        var i2 = caValue.IndexOf(')');
        MetadataTypeName = caValue.Substring(i1 + 1, i2 - (i1 + 1));
      }

      public string TypeFullName { get; private set; }
      public string MetadataTypeName { get; private set; }
      public string Namespace { get; private set; }

      public CodeClass MetadataCodeClass { get; private set; }

      public Dictionary<string, List<CodeAttribute>> MetadataAttributeMap { get; set; }

      /// <summary>
      /// MetadataAttributeMap must already have been filled by LookupMetadata. A miss returns the
      /// shared empty list.
      /// </summary>
      public List<CodeAttribute> GetCodeAttributes(string propertyName) {
        List<CodeAttribute> cas;
        if (MetadataAttributeMap.TryGetValue(propertyName, out cas)) {
          return cas;
        } else {
          return EmptyCodeAttributeList;
        }
      }

      public void LookupMetadata(Dictionary<string, List<CodeClass>> codeClassMap) {
        List<CodeClass> mccs;
        // The name is tried first relative to the entity's namespace, then exactly as written in
        // the attribute, which covers a fully qualified type name.
        var fullName = Namespace + "." + MetadataTypeName;
        if (!codeClassMap.TryGetValue(fullName, out mccs)
          && !codeClassMap.TryGetValue(MetadataTypeName, out mccs)) {
          throw new Exception("Unable to locate the metadata class:" + MetadataTypeName);
        }
        // When several classes share the name, each call adds its members to the same map, so
        // members of every class remain.
        mccs.ForEach(mcc => ExtractMetadata(mcc));
      }

      /// <summary>
      /// Properties and fields both count as metadata members. Dictionary.Add throws if a member
      /// name already in the map arrives again. MetadataCodeClass ends up as the last class
      /// processed.
      /// </summary>
      private void ExtractMetadata(CodeClass codeClass) {

        this.MetadataCodeClass = codeClass;
        if (this.MetadataAttributeMap == null) this.MetadataAttributeMap = new Dictionary<string, List<CodeAttribute>>();



        foreach (CodeElement ce in codeClass.Members) {

          if (ce.Kind == vsCMElement.vsCMElementProperty) {
            var codeProp = (CodeProperty)ce;
            var propName = codeProp.Name;
            var codeAttribs = codeProp.Attributes.OfType<CodeAttribute>().ToList();
            MetadataAttributeMap.Add(propName, codeAttribs);
          } else if (ce.Kind == vsCMElement.vsCMElementVariable) {
            var codeProp = (CodeVariable)ce;
            var propName = codeProp.Name;
            var codeAttribs = codeProp.Attributes.OfType<CodeAttribute>().ToList();
            MetadataAttributeMap.Add(propName, codeAttribs);
          }
        }
      }

      private List<CodeAttribute> EmptyCodeAttributeList = new List<CodeAttribute>();
    }

  }
}
