/*
 * Describes how the loader finds and parses the storage and mapping sections of an edmx file. Each
 * subclass passes its fixed namespaces, section name and element name to the base constructor.
 * Each also overrides CreateItemCollection, which parses readers over the found element into the
 * matching collection type and returns schema errors through the out parameter. The mapping
 * subclass keeps the conceptual and store collections it was given, so it can only be built after
 * both of those exist.
 */
using System.Collections.Generic;
using System.Data.Entity.Core;
using System.Data.Entity.Core.Mapping;
using System.Data.Entity.Core.Metadata.Edm;
using System.Xml;

namespace FensaFen.EntityModel.Edm.Metadata {
  /// <summary>
  /// Describes where one metadata section sits inside an edmx file. It holds the section name, the
  /// element name and a schema namespace for each supported format version.
  /// </summary>
  public abstract class ItemCollectionWrapper {
    private readonly string _namespaceV2;
    private readonly string _namespaceV5;
    private readonly string _sectionName;
    private readonly string _elementName;
    
    /// <summary>
    /// The loader pairs this namespace with the 2008/10 edmx layout and pairs NamespaceV5 with the
    /// 2009/11 layout, which it tries first.
    /// </summary>
    public string NamespaceV2
    {
      get { return _namespaceV2; }
    }

    public string NamespaceV5
    {
      get { return _namespaceV5; }
    }

    public string SectionName
    {
      get { return _sectionName; }
    }

    public string ElementName
    {
      get { return _elementName; }
    }

    protected ItemCollectionWrapper(string namespaceV2, string namespaceV5, string sectionName, string elementName) {
      _namespaceV2 = namespaceV2;
      _namespaceV5 = namespaceV5;
      _sectionName = sectionName;
      _elementName = elementName;
    }

    #region Abstract members

    /// <summary>
    /// Implementations get readers over the schema element found for this section and must set
    /// errors. The caller treats any error-severity entry as failure and discards the collection.
    /// </summary>
    public abstract ItemCollection CreateItemCollection(IEnumerable<XmlReader> readers, out IList<EdmSchemaError> errors);
    
    #endregion
  }

  public class StorageMappingItemCollectionWrapper : ItemCollectionWrapper {
    private readonly EdmItemCollection _edmItemCollection;
    private readonly StoreItemCollection _storeItemCollection;

    /// <summary>
    /// Mapping sections live under Runtime/Mappings as a Mapping element.
    /// </summary>
    public StorageMappingItemCollectionWrapper(EdmItemCollection edmItemCollection,StoreItemCollection storeItemCollection)
      : base("http://schemas.microsoft.com/ado/2008/09/mapping/cs",
             "http://schemas.microsoft.com/ado/2009/11/mapping/cs",
             "Mappings",
             "Mapping") {
      this._edmItemCollection = edmItemCollection;
      this._storeItemCollection = storeItemCollection;
    }

    public override ItemCollection CreateItemCollection(IEnumerable<XmlReader> readers, out IList<EdmSchemaError> errors) {
      // The mapping is checked against the conceptual and store collections passed to the
      // constructor.
      return StorageMappingItemCollection.Create(
         _edmItemCollection,
         _storeItemCollection,
         readers, null,
         out errors);
    }
  }

  public class StoreItemCollectionWrapper : ItemCollectionWrapper {
    public StoreItemCollectionWrapper()
      : base("http://schemas.microsoft.com/ado/2009/02/edm/ssdl",
             "http://schemas.microsoft.com/ado/2009/11/edm/ssdl",
             "StorageModels",
             "Schema") {
    }

    public override ItemCollection CreateItemCollection(IEnumerable<XmlReader> readers, out IList<EdmSchemaError> errors) {
      return StoreItemCollection.Create(readers, null, null, out errors);
    }

  }
}
