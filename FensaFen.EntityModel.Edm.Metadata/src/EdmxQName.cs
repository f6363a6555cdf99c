/*
 * Identifies a property in EDMX XML by a type name and a property name, built from CSDL, SSDL or
 * mapping elements. Equality and hashing use only those two strings, so names built from different
 * elements can match. CSDL type names get their namespace from an ancestor's Namespace attribute.
 * Mapping names walk up to the enclosing MappingFragment and resolve nested elements through a
 * CSDL property map keyed "Type.Property". SSDL names come from the parent's Name, or from the
 * fragment's StoreEntitySet with the mapping's ColumnName.
 */
using System.Collections.Generic;
using System.Xml.Linq;

namespace FensaFen.EntityModel.Edm.Metadata {
  public class EdmxQName {
    public static EdmxQName CreateCsdlQName(XElement csdlProp) {
      var propName = csdlProp.Attribute("Name").Value;
      // The type is the parent element's Name; the namespace search starts one level higher, at
      // the grandparent.
      var typeName = csdlProp.Parent.Attribute("Name").Value;
      var nsAttr = GetNamespaceAttribute(csdlProp);
      var nsValue = nsAttr.Value;
      return new EdmxQName { Element = csdlProp, PropertyName = propName, TypeName = nsValue + "." + typeName };
    }

    /// <summary>
    /// Returns null when the type cannot be resolved, e.g. the map has no entry for an enclosing
    /// element.
    /// </summary>
    internal static EdmxQName CreateMslQName(XElement mslProp, Dictionary<string, EdmxQName> csdlPropertyMap) {
      var typeName = GetParentTypeName(mslProp, csdlPropertyMap);
      if (string.IsNullOrEmpty(typeName)) return null;
      return new EdmxQName { TypeName = typeName, PropertyName = mslProp.Attribute("Name").Value, Element = mslProp };
    }

    internal static EdmxQName CreateSsdlQName(XElement ssdlProp) {
      return new EdmxQName { Element = ssdlProp, PropertyName = ssdlProp.Attribute("Name").Value, TypeName = ssdlProp.Parent.Attribute("Name").Value };

    }

    /// <summary>
    /// Note: this only works if the ssdl property has a matching entry in the mapping (and hence in the mslProp).
    /// </summary>
    /// <param name="mslProp">The mapping property element</param>
    internal static EdmxQName CreateSsdlQNameFromMslProp(XElement mslProp) {
      // The mapping property must sit inside a MappingFragment, because GetFragElement returns
      // null otherwise. Element is left unset in this form.
      var fragEle = GetFragElement(mslProp);

      return new EdmxQName { TypeName = fragEle.Attribute("StoreEntitySet").Value, PropertyName = mslProp.Attribute("ColumnName").Value };
    }


    /// <summary>
    /// An element directly under a MappingFragment takes the TypeName from the fragment's parent. A
    /// nested element first resolves its parent's type recursively, then looks up the key
    /// "ParentType.ParentName" and uses that CSDL property's Type. For example, a property under
    /// Name="Address" in a fragment for Model.Customer looks up "Model.Customer.Address". Empty
    /// string signals failure at any level.
    /// </summary>
    private static string GetParentTypeName(XElement mslProp, Dictionary<string, EdmxQName> csdlPropertyMap) {
      var parent = mslProp.Parent;
      if (parent == null) return string.Empty;
      string typeName;
      if (parent.Name.LocalName != "MappingFragment") {
        var parentTypeName = GetParentTypeName(parent, csdlPropertyMap);
        if (string.IsNullOrEmpty(parentTypeName)) return string.Empty;
        var name = parentTypeName + "." + parent.Attribute("Name").Value;
        EdmxQName edmxQName;
        csdlPropertyMap.TryGetValue(name, out edmxQName);
        if (edmxQName == null) return string.Empty;
        typeName = edmxQName.Element.Attribute("Type").Value;
      } else {
        typeName = GetTypeNameFromFragEle(parent);
      }
      return typeName;
    }

    /// <summary>
    /// Climbs ancestors until one has a Namespace attribute, so some ancestor must carry one.
    /// </summary>
    private static XAttribute GetNamespaceAttribute(XElement csdlProp) {
      var parent = csdlProp.Parent.Parent;
      var nsAttr = parent.Attribute("Namespace");
      while (nsAttr == null) {
        parent = parent.Parent;
        nsAttr = parent.Attribute("Namespace");
      }
      return nsAttr;
    }

    private static XElement GetFragElement(XElement mslProp) {
      var parent = mslProp.Parent;
      if (parent == null) return null;
      while (parent.Name.LocalName != "MappingFragment") {
        parent = parent.Parent;
        if (parent == null) return null;
      }
      return parent;
    }

    /// <summary>
    /// For example, "IsTypeOf(Model.Customer)" becomes "Model.Customer"; every ")" in the name is
    /// removed, not just the last.
    /// </summary>
    private static string GetTypeNameFromFragEle(XElement fragEle) {
      var typeMap = fragEle.Parent;
      var typeMapTypeName = typeMap.Attribute("TypeName").Value.Trim();
      // code to handle IsTypeOf(...)
      typeMapTypeName = typeMapTypeName.Replace("IsTypeOf(", "").Replace(")", "");
      return typeMapTypeName;
    }

    public string TypeName { get; internal set; }
    public string PropertyName { get; internal set; }
    public XElement Element { get; internal set; }

    /// <summary>
    /// Uses the same two strings as Equals, so Element never affects equality.
    /// </summary>
    public override int GetHashCode() {
      return TypeName.GetHashCode() ^ PropertyName.GetHashCode();
    }

    public override bool Equals(object obj) {
      var other = obj as EdmxQName;
      if (other == null) return false;
      return this.PropertyName == other.PropertyName && this.TypeName == other.TypeName;
    }
  }
}
