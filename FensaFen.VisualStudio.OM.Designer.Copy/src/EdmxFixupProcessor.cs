/*
 * Finds entity properties whose StoreGeneratedPattern in the conceptual model (CSDL) differs from,
 * or is missing on, the storage column (SSDL) they map to in an EDMX, then fixes or annotates
 * them. FixupEDMX saves the document and helper into fields, then FixupEDMXCore reads the CSDL
 * properties that carry a pattern. It follows each one through the MSL mapping to its SSDL
 * property and hands both lists to HandleFixup. HandleFixup edits or comments the SSDL elements in
 * place, and messages are written to the output window through the DTE helper. EdmxQName is the
 * (type, property) key used for every lookup.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using FensaFen.Core;
using FensaFen.EntityModel.Edm.Metadata;
using FensaFen.VisualStudio.OM.CodeGenerator;
using FensaFen.VisualStudio.DTE;
using System.Collections;
using System.Xml;

namespace FensaFen.VisualStudio.OM.Designer {
  public class EdmxFixupProcessor {

    /// <summary>
    /// Skip mode does nothing and returns false. Any exception from the core, such as a missing
    /// element or a duplicate dictionary key, is caught and reported as a failed cleanup. Otherwise
    /// this returns true, whether or not anything was changed.
    /// </summary>
    public bool FixupEDMX(XElement edmxEle, HandleMappingIssuesMode mode, DTEHelper dteHelper) {
      if (mode == HandleMappingIssuesMode.Skip) return false;

      _edmxEle = edmxEle;
      _mode = mode;
      _dteHelper = dteHelper;
      try {
        FixupEDMXCore(edmxEle, mode);
        return true;
      } catch {
        _dteHelper.WriteToOutputWindow("DevForce", "Unable to complete CSDL/SSDL cleanup either because of model complexity or lack of mapping data.");
        return false;
      }
    }

    /// <summary>
    /// Builds the subtype lookup before the other steps, because GetSelfAndSubclassNames depends on
    /// it. The return value is true only when at least one property was fixed or annotated.
    /// </summary>
    private bool FixupEDMXCore(XElement edmxEle, HandleMappingIssuesMode mode) {
      var runtimeEle = edmxEle.Element(EdmxNs + "Runtime");

      var cEle = runtimeEle.Element(EdmxNs + "ConceptualModels");
      var cSchemaEle = cEle.Element(CsdlNs + "Schema");
      var cEtEles = cSchemaEle.Descendants(CsdlNs + "EntityType");

      _cSubtypeLookup = BuildSubtypeMap(cSchemaEle, cEtEles);
      var cqns = BuildCQNames(cEtEles);
      HandleComplexTypeProperties(cEle);

      var mMap = BuildMslMappings(runtimeEle);
      var sMap = BuildSsdlMap(runtimeEle);

      // Two lookups take each CSDL property to its SSDL property. Example: property Id on Customer
      // in namespace Model gives the key (Model.Customer, Id). The MSL map turns this into
      // (Customers, CustomerId), where Customers is the StoreEntitySet. The SSDL map then returns
      // the SSDL property keyed by entity type name Customers. A miss at either step gives null.
      var sqns = cqns.Select(cqn => EdmxQName.Lookup(sMap, EdmxQName.Lookup(mMap, cqn))).ToList();

      var results = HandleFixup(mode, cqns, sqns);

      if (results.Any(b => !b.HasValue)) {
        _dteHelper.WriteToOutputWindow("Unable to complete CSDL/SSDL cleanup either because of model complexity or lack of mapping data.");
      }
      if (results.Any(b => b.HasValue && b.Value)) {
        if (mode == HandleMappingIssuesMode.Fix) {
          _dteHelper.WriteToOutputWindow("Fixes for CSDL/SSDL mismatches made to the EDMX - search EDMX for 'CSDL/SSDL mismatch'.");
        } else {
          _dteHelper.WriteToOutputWindow("Suggested fixes for CSDL/SSDL mismatches added as comments to the EDMX - search EDMX for 'CSDL/SSDL mismatch'.");
        }
        return true;
      } else {
        return false;
      }

    }

    /// <summary>
    /// Both lists have the same length and order, so Zip pairs each CSDL property with its own SSDL
    /// match. The result is null when there is no match, true when a comment or fix was added, and
    /// false when the patterns already agree. Existing comments are removed first, so repeated runs
    /// do not stack warnings.
    /// </summary>
    private List<bool?> HandleFixup(HandleMappingIssuesMode mode, List<EdmxQName> cQNames, List<EdmxQName> sQNames) {
        var results = cQNames.Zip(sQNames, (cqn, sqn) => {
          if (sqn == null) {
            return (bool?)null;
          }
          var cAttr = cqn.Element.Attribute(CsdlAnnotationNs + "StoreGeneratedPattern");
          var sAttr = sqn.Element.Attribute("StoreGeneratedPattern");
          if (sAttr == null) {
            RemoveCommentNodes(sqn.Element);
            if (mode == HandleMappingIssuesMode.Fix) {
              sqn.Element.Add(new XComment("ib10:warning - CSDL/SSDL mismatch - fixed by adding StoreGeneratedPattern=" + cAttr.Value));
              sqn.Element.Add(new XAttribute("StoreGeneratedPattern", cAttr.Value));
            } else {
              sqn.Element.Add(new XComment("ib10:warning - CSDL/SSDL mismatch - may need to set StoreGeneratedPattern=" + cAttr.Value));
            }
            return true;
          }
          if (cAttr.Value != sAttr.Value) {
            RemoveCommentNodes(sqn.Element);
            if (mode == HandleMappingIssuesMode.Fix) {
              sqn.Element.Add(new XComment("ib10:warning - CSDL/SSDL mismatch - fixed by updating StoreGeneratedPattern from " + sAttr.Value + " to " + cAttr.Value));
              sAttr.Value = cAttr.Value;
            } else {
              sqn.Element.Add(new XComment("ib10:warning - CSDL/SSDL mismatch - may need to change StoreGeneratedPattern from " + sAttr.Value + " to " + cAttr.Value));
            }
            return true;
          }
          return false;
        }).ToList();
        return results;
    }

    Dictionary<EdmxQName, EdmxQName> BuildSsdlMap(XElement runtimeEle) {
      var storageEle = runtimeEle.Element(EdmxNs + "StorageModels");
      var storageEles = storageEle.Descendants(SsdlNs + "EntityType");
      var propEles = storageEles.SelectMany(e => e.Descendants(SsdlNs + "Property"));
      // Keys and values are the same objects, so the map acts as a set that returns the matching
      // SSDL element. Two properties with the same type and property name make ToDictionary throw.
      var storagePropsMap = propEles.Select(p => EdmxQName.CreateFromSsdlProp(p)).ToDictionary(qn => qn, qn => qn);
      return storagePropsMap;
    }

    Dictionary<EdmxQName, EdmxQName> BuildMslMappings(XElement runtimeEle) {
      var mappingEle = runtimeEle.Element(EdmxNs + "Mappings");
      var mappingEtEles = mappingEle.Descendants(MslNs + "EntityTypeMapping");
      var scalarEles = mappingEtEles.SelectMany(e => e.Descendants(MslNs + "ScalarProperty"));
      // ScalarProperty elements not directly under a MappingFragment yield null and are filtered
      // out. A CSDL property mapped more than once throws on the duplicate key.
      var mappingMap = scalarEles.Select(p => EdmxQName.CreateFromMslProp(p)).Where(a => a != null).ToDictionary(arr => arr[0], arr => arr[1]);
      return mappingMap;
    }


    /// <summary>
    /// Complex type properties are only annotated, never fixed, because they are not put through
    /// the MSL/SSDL lookup. A pattern of "None" is treated as no pattern.
    /// </summary>
    void HandleComplexTypeProperties(XElement cEle) {
      var cComplexTypes = cEle.Descendants(CsdlNs + "ComplexType");
      var cComplexProps = cComplexTypes.SelectMany(e => e.Descendants(CsdlNs + "Property")).ToList();
      var invalidProps = cComplexProps.Where(e => {
        var pAttr = e.Attribute(CsdlAnnotationNs + "StoreGeneratedPattern");
        return (pAttr != null && pAttr.Value != "None");
      });
      if (invalidProps.Any()) {
        _dteHelper.WriteToOutputWindow("Possible CSDL/SSDL mismatch involving complex types (unable to fix automatically) - search EDMX for 'CSDL/SSDL mismatch'.");
        invalidProps.ForEach(p => {
          RemoveCommentNodes(p);
          p.Add(new XComment("ib10:warning - possible CSDL/SSDL mismatch on StoreGeneratedPattern (unable to fix automatically)"));
        });
      }
    }
 
    List<EdmxQName> BuildCQNames(IEnumerable<XElement> cEtEles) {
      var cProps = cEtEles.SelectMany(e => e.Descendants(CsdlNs + "Property")).ToList();
      var sgEles = cProps.Where(e => {
        var pAttr = e.Attribute(CsdlAnnotationNs + "StoreGeneratedPattern");
        return (pAttr != null && pAttr.Value != "None");
      });
      var cqns = sgEles.Select(p => EdmxQName.CreateFromCsdlProp(p)).ToList();
      return cqns;
    }

    /// <summary>
    /// Maps each base type name, with the schema namespace prefix stripped, to the names of its
    /// direct subtypes. Example: in namespace Model, BaseType "Model.Person" on Employee gives
    /// Person → Employee.
    /// </summary>
    ILookup<string, string> BuildSubtypeMap(XElement cSchemaEle, IEnumerable<XElement> cEtEles) {

      var schemaNamespace = cSchemaEle.Attribute("Namespace").Value;

      var cEts = cEtEles.Where(e => e.Attribute("BaseType") != null).ToList();

      var subtypeLookup = cEts.ToLookup(e => {
        var baseName = e.Attribute("BaseType").Value;
        baseName = baseName.Replace(schemaNamespace + ".", "");
        return baseName;
      }, e => e.Attribute("Name").Value);
      return subtypeLookup;
    }
    /// <summary>
    /// A type with no subtypes yields its own name. A type with subtypes yields the names reached
    /// by recursing into each subtype, so only types without subtypes of their own are returned.
    /// </summary>
    public IEnumerable<string> GetSelfAndSubclassNames(string typeName) {
      if (!_cSubtypeLookup.Contains(typeName)) {
        yield return typeName;
        yield break;
      }
      var subTypeNames = _cSubtypeLookup[typeName];
      foreach (var subTypeName in subTypeNames) {
        foreach (var sqn in GetSelfAndSubclassNames(subTypeName)) {
          yield return sqn;
        }
      }
    }

    /// <summary>
    /// Removes every direct child comment, not only the warnings added here.
    /// </summary>
    private static void RemoveCommentNodes(XElement element) {
      var comments = element.Nodes().Where(n => n.NodeType == XmlNodeType.Comment).ToList();
      if (comments.Any()) {
        comments.ForEach(n => n.Remove());
      }
    }
    public class EdmxSettings {
      public EdmxSettings() {
        IsDevForceEnabled = true;
        HandleMappingIssuesMode = HandleMappingIssuesMode.Default;
      }

      public bool IsDevForceEnabled { get; set; }

      public HandleMappingIssuesMode HandleMappingIssuesMode { get; set; }
    }

    public readonly XNamespace EdmxNs = (XNamespace)"http://schemas.microsoft.com/ado/2008/10/edmx";
    public readonly XNamespace CsdlNs = (XNamespace)"http://schemas.microsoft.com/ado/2008/09/edm";
    public readonly XNamespace MslNs = (XNamespace)"http://schemas.microsoft.com/ado/2008/09/mapping/cs";
    public readonly XNamespace SsdlNs = (XNamespace)"http://schemas.microsoft.com/ado/2009/02/edm/ssdl";
    public readonly XNamespace CsdlAnnotationNs = (XNamespace)"http://schemas.microsoft.com/ado/2009/02/edm/annotation";

    public class EdmxQName {

      public static EdmxQName Lookup(Dictionary<EdmxQName, EdmxQName> map, EdmxQName keyQn) {
        if (keyQn == null) return null;
        EdmxQName mappedQn = null;
        if (!map.TryGetValue(keyQn, out mappedQn)) {
          return null;
        }
        return mappedQn;
      }

      public static EdmxQName CreateFromCsdlProp(XElement csdlProp) {
        var propName = csdlProp.Attribute("Name").Value;
        var typeName = csdlProp.Parent.Attribute("Name").Value;
        var schemaNamespace = csdlProp.Parent.Parent.Attribute("Namespace").Value;
        var edmxQn = new EdmxQName() { Element = csdlProp, PropertyName = propName, TypeName = schemaNamespace + "." + typeName };
        return edmxQn;
      }

      public static EdmxQName CreateFromSsdlProp(XElement ssdlProp) {
        var propName = ssdlProp.Attribute("Name").Value;
        var typeName = ssdlProp.Parent.Attribute("Name").Value;
        var edmxQn = new EdmxQName() { Element = ssdlProp, PropertyName = propName, TypeName = typeName };
        return edmxQn;
      }
      /// <summary>
      /// Returns a pair: the CSDL key and the store key. The store side uses StoreEntitySet as the
      /// type name and ColumnName as the property name. Replacing the wrapper turns
      /// "IsTypeOf(Model.Customer)" into "Model.Customer".
      /// </summary>
      public static EdmxQName[] CreateFromMslProp(XElement mslProp) {
        var mFragEle = mslProp.Parent;
        if (mFragEle.Name.LocalName != "MappingFragment") return null;
        var mEtEle = mFragEle.Parent;
        var cEQn = new EdmxQName();
        var typeName = mEtEle.Attribute("TypeName").Value.Trim();
        typeName = typeName.Replace("IsTypeOf(", "").Replace(")", "");
        cEQn.TypeName = typeName;
        cEQn.PropertyName = mslProp.Attribute("Name").Value;
        var sqn = new EdmxQName();
        sqn.TypeName = mFragEle.Attribute("StoreEntitySet").Value;
        sqn.PropertyName = mslProp.Attribute("ColumnName").Value;
        return new EdmxQName[] { cEQn, sqn };
      }

      public string TypeName { get; private set; }
      public string PropertyName { get; private set; }
      public XElement Element { get; private set; }
      /// <summary>
      /// Equality and hashing use only TypeName and PropertyName and ignore Element, so a built MSL
      /// key can find a CSDL-created or SSDL-created entry.
      /// </summary>
      public override int GetHashCode() {
        return TypeName.GetHashCode() ^ PropertyName.GetHashCode();
      }

      public override bool Equals(object obj) {
        var qn = obj as EdmxQName;
        if (qn == null) return false;
        return this.PropertyName == qn.PropertyName && this.TypeName == qn.TypeName;
      }
    }

    private HandleMappingIssuesMode _mode;
    private ILookup<string, string> _cSubtypeLookup;
    private DTEHelper _dteHelper;
    private XElement _edmxEle;
  }
}
