using FensaFen.Core;
using System;
using System.Collections.Generic;
using System.Data.Entity.Infrastructure.Pluralization;
using System.Linq;
using System.Xml.Linq;

namespace FensaFen.EntityModel.Edm.Metadata {
  /// <summary>
  /// Provides mapping services for EDMX-based metadata.
  /// </summary>
  public class EdmxMappingService {

    /// <summary>
    /// Initializes a new instance of the EdmxMappingService class.
    /// </summary>
    /// <param name="edmxEle">The XElement that contains Edmx</param>
    public EdmxMappingService(XElement edmxEle) {

      // Do all the hard work up front...
      var runtimeEle = edmxEle.Element(EdmxNs + "Runtime");

      // Find the CSDL schema
      var cmEle = runtimeEle.Element(EdmxNs + "ConceptualModels");
      // Every element lookup below this point assumes the EDMX layout exists: Element returns null
      // for a missing node, and the next call on it throws NullReferenceException. All maps are
      // built here once, so later lookups are only dictionary reads.
      var csdlSchemaEle = cmEle.Element(CsdlNs + "Schema");

      // Useful later
      _enumTypeElements = csdlSchemaEle.Descendants(CsdlNs + "EnumType").ToList();

      // Capture the complete list of csdlProp -> QName mappings as a dictionary
      _cPropertyMap = BuildCsdlPropertyMap(csdlSchemaEle);

      // Get cPropQn -> mPropQn mappings
      _cTomMap = BuildCToMMappings(runtimeEle, _cPropertyMap);

      // Get mPropQn => sPropQn mappings
      _mTosMap = BuildMToSMap(runtimeEle);
    }

    /// <summary>
    /// Gets the EdmxQName for a CSDL Property
    /// </summary>
    /// <param name="typeName"></param>
    /// <param name="propertyName"></param>
    /// <returns></returns>
    public EdmxQName GetCsdlProperty(string typeName, string propertyName) {
      // The key must use the same "Type.Property" format as BuildCsdlPropertyMap, e.g. "Customer"
      // and "Name" give "Customer.Name". An unknown key leaves csdlQname null and returns null.
      var key = typeName + '.' + propertyName;
      EdmxQName csdlQname = null;
      _cPropertyMap.TryGetValue(key, out csdlQname);
      return csdlQname;
    }

    /// <summary>
    /// Gets the XElement that represents the CsdlEnumType.
    /// </summary>
    /// <param name="name">Name of the Enum Type ('.' fully qualified if necessary)</param>
    /// <returns>The CsdlEnumType XElement</returns>
    public XElement GetCsdlEnumType(string name) {
      // Trims any namespace qualifier, matches the Name attribute, and returns the first
      // match or null. An EnumType element with no Name attribute makes .Value throw.
      var shortName = name.Substring(name.LastIndexOf('.') + 1);
      var ele = _enumTypeElements.FirstOrDefault((e) => e.Attribute(XName.Get("Name")).Value == shortName);
      return ele;
    }

    /// <summary>
    /// Gets the XElement that represents the SsdlProperty for a CSDL prop.
    /// </summary>
    /// <param name="csdlProperty"></param>
    /// <returns></returns>
    public XElement GetSsdlProperty(XElement csdlProperty) {
      // Returns null when the property has no MSL or SSDL mapping, instead of throwing.
      EdmxQName csdlQname = EdmxQName.CreateCsdlQName(csdlProperty);
      var ssdlQname = GetSsdlProperty(csdlQname);
      if (ssdlQname != null) {
        return ssdlQname.Element;
      } else {
        return null;
      }
    }

    /// <summary>
    /// Gets MSL name from Csdl
    /// </summary>
    /// <param name="csdlQName"></param>
    /// <returns></returns>
    public EdmxQName GetMslProperty(EdmxQName csdlQName) {
      var mslQname = EdmxMappingService.Lookup(_cTomMap, csdlQName);
      return mslQname;
    }

    /// <summary>
    /// Gets SSDL from Csdl - reaches through MSL
    /// </summary>
    /// <param name="csdlQName"></param>
    /// <returns></returns>
    public EdmxQName GetSsdlProperty(EdmxQName csdlQName) {
      // Two hops: CSDL to MSL, then MSL to SSDL. Lookup returns null for a null key, so a missing
      // MSL entry gives null instead of an exception on the second hop.
      var mslQname = EdmxMappingService.Lookup(_cTomMap, csdlQName);
      var ssdlQname = EdmxMappingService.Lookup(_mTosMap, mslQname);
      return ssdlQname;
    }

    /// <summary>
    /// ToDictionary throws ArgumentException if two types produce the same "Type.Property" key.
    /// </summary>
    private Dictionary<string, EdmxQName> BuildCsdlPropertyMap(XElement csdlSchemaEle) {
      var typeEles = csdlSchemaEle.Descendants(CsdlNs + "EntityType").Concat(csdlSchemaEle.Descendants(CsdlNs + "ComplexType"));
      // Descendants also collects Property elements nested anywhere below each type.
      var propEles = typeEles.SelectMany((e) => e.Descendants(CsdlNs + "Property")).ToList();
      var propertyDict = propEles.Select((p) => {
        var csdlQname = EdmxQName.CreateCsdlQName(p);
        return csdlQname;
      }).ToDictionary(qname => qname.TypeName + '.' + qname.PropertyName);
      return propertyDict;
    }

    private static Dictionary<EdmxQName, EdmxQName> BuildCToMMappings(XElement runtimeEle, Dictionary<string, EdmxQName> csdlPropertyMap) {
      // Find the mapping section
      var mappingEle = runtimeEle.Element(EdmxNs + "Mappings");

      var mslEntityMaps = mappingEle.Descendants(MslNs + "EntityTypeMapping");
      var mslPropertyEles = mslEntityMaps.SelectMany((e) => e.Descendants(MslNs + "ScalarProperty"));
      // CreateMslQName may return null for properties it cannot resolve, and those are dropped.
      // Distinct removes repeated qnames, which would otherwise make ToDictionary throw; it relies
      // on EdmxQName equality.
      var mslPropertyQNames = mslPropertyEles.Select((p) => {
        return EdmxQName.CreateMslQName(p, csdlPropertyMap);
      }).Where((x) => x != null).Distinct().ToList();

      // m.Element is the key into the SSDL map
      var cToMMap = mslPropertyQNames.ToDictionary(mqn => mqn, mqn => EdmxQName.CreateSsdlQNameFromMslProp(mqn.Element));
      // The values are SSDL qnames built from the MSL element and are later used as keys into the
      // M-to-S map. Whether that second lookup hits depends on EdmxQName equality.
      return cToMMap;
    }

    private static Dictionary<EdmxQName, EdmxQName> BuildMToSMap(XElement runtimeEle) {
      // Do SSDL EntityTypes next
      var ssdlEle = runtimeEle.Element(EdmxNs + "StorageModels");
      var entityTypeEles = ssdlEle.Descendants(SsdlNs + "EntityType");
      var propEles = entityTypeEles.SelectMany((e) => e.Descendants(SsdlNs + "Property")).ToList();
      // Each qname is both key and value. A repeated SSDL qname makes ToDictionary throw
      // ArgumentException.
      var mToSMap = propEles.Select((p) => {
        return EdmxQName.CreateSsdlQName(p);
      }).ToDictionary((qn) => qn);
      return mToSMap;
    }

    /// <summary>
    /// A null key returns null here, because TryGetValue would throw ArgumentNullException on it.
    /// </summary>
    private static T Lookup<T>(Dictionary<T, T> map, T keyQn) where T : class {
      if (keyQn == null) return null;
      T val = null;
      if (!map.TryGetValue(keyQn, out val)) return null;
      return val;
    }

    private Dictionary<string, EdmxQName> _cPropertyMap;
    private Dictionary<EdmxQName, EdmxQName> _cTomMap;
    private Dictionary<EdmxQName,EdmxQName> _mTosMap;
    private List<XElement> _enumTypeElements;

    /// <summary>
    /// XNamespace for EDMX
    /// </summary>
    public static readonly XNamespace EdmxNs = "http://schemas.microsoft.com/ado/2009/11/edmx";

    /// <summary>
    /// XNamepsace for CSDL
    /// </summary>
    public static readonly XNamespace CsdlNs = "http://schemas.microsoft.com/ado/2009/11/edm";

    /// <summary>
    /// XNamespace for MSL
    /// </summary>
    public static readonly XNamespace MslNs = "http://schemas.microsoft.com/ado/2009/11/mapping/cs";

    /// <summary>
    /// XNamespace for SSDL
    /// </summary>
    public static readonly XNamespace SsdlNs = "http://schemas.microsoft.com/ado/2009/11/edm/ssdl";

    /// <summary>
    /// XNamespace for CSDL Annotations
    /// </summary>
    public static readonly XNamespace CsdlAnnotationNs = "http://schemas.microsoft.com/ado/2009/02/edm/annotation";
  }
}
