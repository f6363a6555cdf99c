/*
 * Loads an EDMX file into an Entity Framework MetadataWorkspace: the conceptual schema always, and
 * the storage and mapping schemas only when both can be read. Each schema is found by walking the
 * Runtime element, then a section, then a schema element, under known EDMX namespace pairs. Each
 * schema is handed to EF through XmlReaders that are disposed afterward. Schema errors and
 * warnings become CompilerError objects in one list exposed by Errors, which lives as long as the
 * instance. The conceptual loader rejects the 2008/10 EDMX format, while the storage loaders
 * accept it.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Data.Entity.Core;
using System.Data.Entity.Core.Mapping;
using System.Data.Entity.Core.Metadata.Edm;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

namespace FensaFen.EntityModel.Edm.Metadata {
  public class MetadataLoader {

    #region Public Methods

    /// <summary>
    /// Returns true only when the conceptual, storage and mapping collections were all created. On
    /// false, the workspace still holds the conceptual collection, which is empty if its schema had
    /// errors. Exceptions from loading the conceptual schema leave this method.
    /// </summary>
    public bool TryLoadAllMetadata(string inputFile, out MetadataWorkspace metadataWorkspace) {
      metadataWorkspace = new MetadataWorkspace();
      
      EdmItemCollection edmItemCollection = CreateEdmItemCollection(inputFile);
      metadataWorkspace.RegisterItemCollection(edmItemCollection);

      StoreItemCollection storeItemCollection;
      // The store collection is built first because the mapping collection needs both it and the
      // conceptual one. Both are registered only after both succeed, so this method never
      // registers one without the other.
      if (TryCreateStoreItemCollection(inputFile, out storeItemCollection)) {
        StorageMappingItemCollection storageMappingItemCollection;
        if (TryCreateStorageMappingItemCollection(inputFile,
          edmItemCollection,
          storeItemCollection,
          out storageMappingItemCollection)) {
          metadataWorkspace.RegisterItemCollection(storeItemCollection);
          metadataWorkspace.RegisterItemCollection(storageMappingItemCollection);

          return true;
        } 
      }

      return false;
    }

    #endregion

    #region Private Methods

    /// <summary>
    /// Merges the source schema with any extra schema files into one EdmItemCollection;
    /// TryLoadAllMetadata passes none, so there only the source is read.
    /// </summary>
    private EdmItemCollection CreateEdmItemCollection(string sourcePath, params string[] referenceSchemas) {
      if (referenceSchemas == null) referenceSchemas = new string[] { };

      // We add source separately so it doesn't accidentally get added twice
      // That wouldn't necessarily break anything, but would be unnecessary work for db.
      XElement sourceSchemaElement = LoadModelSchemaElement(sourcePath);
      var readers = new List<XmlReader>();
      try {
        readers.Add(sourceSchemaElement.CreateReader());

        // Duplicates and the source path are dropped: with source model.edmx and references
        // {a.csdl, a.csdl, model.edmx}, only a.csdl is loaded besides the source.
        foreach (var referenceSchema in referenceSchemas.Distinct().Where(s => s != sourcePath)) {
          XElement referenceSchemaElement = LoadModelSchemaElement(referenceSchema);
          readers.Add(referenceSchemaElement.CreateReader());
        }

        IList<EdmSchemaError> errors = null;
        // All returned errors and warnings reach Errors through the lambda; if any has Error
        // severity, an empty collection is returned in place of the created one.
        var edmItemCollection = EdmItemCollection.Create(readers, null, out errors);

        // Note: don't include referenceSchemas, since we can't process errors for them.
        // This will only process the errors for the sourceFile
        if (ProcessErrors(errors, sourcePath, e => _errors.Add(e)))
          return new EdmItemCollection();

        return edmItemCollection;
      } finally {
        // Readers are disposed on every exit path, including when loading or creation throws.
        readers.ForEach(r => r.Dispose());
      }
    }


    private bool TryCreateStoreItemCollection(string edmxPath, out StoreItemCollection storeItemCollection) {
      storeItemCollection = null;

      if (string.IsNullOrEmpty(edmxPath)) throw new ArgumentException("String parameter cannot be null or empty.", "edmxPath");

      ItemCollection itemCollection = null;
      // The wrapper supplies the section, element and namespace names to look up and creates the
      // collection. A failed lookup or an Error-severity schema error leaves the out value null
      // and yields false.
      var storeItemCollectionWrapper = new StoreItemCollectionWrapper();
      if (TryCreateItemCollection(storeItemCollectionWrapper, edmxPath, out itemCollection))
        storeItemCollection = (StoreItemCollection)itemCollection;

      return storeItemCollection != null;
    }

    private bool TryCreateStorageMappingItemCollection(string edmxPath,
      EdmItemCollection edmItemCollection,
      StoreItemCollection storeItemCollection,
      out StorageMappingItemCollection storageMappingItemCollection) {

      storageMappingItemCollection = null;

      if (string.IsNullOrEmpty(edmxPath)) throw new ArgumentException("String parameter cannot be null or empty.", "edmxPath");
      if (edmItemCollection == null) throw new ArgumentNullException("edmItemCollection");
      if (storeItemCollection == null) throw new ArgumentNullException("storeItemCollection");

      ItemCollection itemCollection = null;
      // The mapping wrapper gets the conceptual and store collections it maps between; the cast
      // below throws if another type comes back.
      var storageMappingItemCollectionWrapper = new StorageMappingItemCollectionWrapper(edmItemCollection, storeItemCollection);
      if (TryCreateItemCollection(storageMappingItemCollectionWrapper, edmxPath, out itemCollection))
        storageMappingItemCollection = (StorageMappingItemCollection)itemCollection;

      return storageMappingItemCollection != null;
    }

    /// <summary>
    /// Shared path for the store and mapping collections: load the section's schema element, create
    /// the collection from one reader, then report schema errors. A missing section returns false;
    /// file or XML load errors still throw.
    /// </summary>
    private bool TryCreateItemCollection(ItemCollectionWrapper collectionWrapper, string sourcePath, out ItemCollection itemCollection) {
      itemCollection = null;

      if (string.IsNullOrEmpty(sourcePath)) {
        throw new ArgumentException("String parameter cannot be null or empty.", "sourcePath");
      }

      XElement schemaElement = null;
      if (TryLoadSchemaElement(collectionWrapper, sourcePath, out schemaElement)) {
        var readers = new List<XmlReader>();
        try {
          readers.Add(schemaElement.CreateReader());

          IList<EdmSchemaError> errors = null;
          var createdItemCollection = collectionWrapper.CreateItemCollection(readers, out errors);
          // Errors are recorded in Errors even when this returns false; warnings alone do not
          // block success.
          if (ProcessErrors(errors, sourcePath)) return false;

          itemCollection = createdItemCollection;

          return true;
        } finally {
          readers.ForEach(r => r.Dispose());
        }
      }

      return false;
    }

    private bool TryLoadSchemaElement(ItemCollectionWrapper collectionWrapper, string sourcePath, out XElement schemaElement) {
      schemaElement = null;

      // Only .edmx paths are searched, and the extension check is an exact string match, so a bare
      // schema file or an .EDMX extension yields false here.
      if (Path.GetExtension(sourcePath) == ".edmx") {
        return TryLoadSchemaElementFromEdmx(collectionWrapper, sourcePath, out schemaElement);
      } else {
        return false;
      }
    }

    private bool TryLoadSchemaElementFromEdmx(ItemCollectionWrapper collectionWrapper, string edmxPath, out XElement schemaElement) {
      schemaElement = null;

      XElement edmxDocument = XElement.Load(edmxPath, LoadOptions.SetBaseUri | LoadOptions.SetLineInfo);

      // The 2009/11 EDMX namespace with the wrapper's NamespaceV5 is tried first; the 2008/10
      // namespace with NamespaceV2 is tried only if that fails, and a match there is accepted.
      return
        TryGetSchemaElement(edmxDocument,
                            "http://schemas.microsoft.com/ado/2009/11/edmx",
                            collectionWrapper.NamespaceV5,
                            collectionWrapper.SectionName,
                            collectionWrapper.ElementName,
                            out schemaElement) ||
        TryGetSchemaElement(edmxDocument,
                            "http://schemas.microsoft.com/ado/2008/10/edmx",
                            collectionWrapper.NamespaceV2,
                            collectionWrapper.SectionName,
                            collectionWrapper.ElementName,
                            out schemaElement);
    }

    private bool TryGetSchemaElement(XElement edmxDocument, string edmxNamespace, string sectionNamespace, string sectionName, string elementName, out XElement schemaElement) {
      schemaElement = null;

      XNamespace xmlns = edmxNamespace;
      XNamespace modelNS = sectionNamespace;

      // A missing Runtime, section or schema element at any step returns false with schemaElement
      // null.
      XElement runtimeElement = edmxDocument.Element(xmlns + "Runtime");
      if (runtimeElement == null)
        return false;

      XElement modelElement = runtimeElement.Element(xmlns + sectionName);
      if (modelElement == null)
        return false;

      schemaElement = modelElement.Element(modelNS + elementName);

      return schemaElement != null;
    }

    private bool ProcessErrors(IEnumerable<EdmSchemaError> errors, string sourceFilePath) {
      bool wasErrors = false;
      foreach (EdmSchemaError error in errors) {
        var compilerError = new CompilerError(error.SchemaLocation,
          error.Line,
          error.Column,
          error.ErrorCode.ToString(CultureInfo.InvariantCulture),
          error.Message);
        compilerError.IsWarning = error.Severity == EdmSchemaErrorSeverity.Warning;
        // Only Error severity makes the result true; an empty list or one holding only warnings
        // returns false.
        wasErrors |= (error.Severity == EdmSchemaErrorSeverity.Error);

        // EdmSchemaErrors don't always include filenames
        if (error.SchemaLocation == null)
          compilerError.FileName = sourceFilePath;

        _errors.Add(compilerError);
      }

      return wasErrors;
    }


    #endregion

    #region Errors logic

    /// <summary>
    /// Shared by every load on this instance; nothing here clears it, so messages from earlier
    /// calls remain.
    /// </summary>
    private List<CompilerError> _errors = new List<CompilerError>();

    public IEnumerable<CompilerError> Errors {
      get { return _errors; }
    }

    #endregion

    /// <summary>
    /// Uses the same conceptual-schema lookup and exceptions as CreateEdmItemCollection, returning
    /// an empty string when the Namespace attribute is absent.
    /// </summary>
    public string GetModelNamespace(string sourcePath) {
      if (string.IsNullOrEmpty(sourcePath)) throw new ArgumentException("sourcePath");
      XElement modelSchemaElement = LoadModelSchemaElement(sourcePath);
      XAttribute namespaceValue = modelSchemaElement.Attribute("Namespace");
      if (namespaceValue != null) return namespaceValue.Value;
      return string.Empty;
    }

    #region copies/inlined code from ModelCodeGenerator

    /// <summary>
    /// Non-.edmx files are loaded whole, with their root element taken as the conceptual schema.
    /// </summary>
    private XElement LoadModelSchemaElement(string sourcePath) {
      if (Path.GetExtension(sourcePath) == ".edmx") {
        return LoadModelSchemaElementFromEdmx(sourcePath);
      } else {
        return XElement.Load(sourcePath, LoadOptions.SetBaseUri | LoadOptions.SetLineInfo);
      }
    }

    private XElement LoadModelSchemaElementFromEdmx(string edmxPath) {
      XElement edmxDocument = XElement.Load(edmxPath, LoadOptions.SetBaseUri | LoadOptions.SetLineInfo);
      XElement model;
      // Example: a conceptual schema under the 2008/10 namespaces fails this lookup, matches the
      // second one and throws the EF 2.0 message. A file matching neither leaves model null and
      // reaches the generic error below.
      if (!TryGetModelNode(edmxDocument,
                           "http://schemas.microsoft.com/ado/2009/11/edmx",
                           "http://schemas.microsoft.com/ado/2009/11/edm", out model)) {
        if (TryGetModelNode(edmxDocument,
                           "http://schemas.microsoft.com/ado/2008/10/edmx",
                           "http://schemas.microsoft.com/ado/2008/09/edm", out model)) {
          throw new InvalidOperationException(
            "This is an EF 2.0 version EDMX file format and this application requires EF 5.0 file format: " + edmxPath);
        }
      }

      if (model == null) {
        throw new InvalidOperationException("Unable to find the conceptual model node in the file " +
                                            edmxPath);
      }

      return model;

    }

    private bool TryGetModelNode(XElement edmxDocument, string edmxNamespace, string edmNamespace,
                                  out XElement model) {

      XNamespace xmlns = edmxNamespace;
      XNamespace modelNS = edmNamespace;
      model = null;

      XElement runtimeElement = edmxDocument.Element(xmlns + "Runtime");
      if (runtimeElement == null)
        return false;

      XElement modelElement = runtimeElement.Element(xmlns + "ConceptualModels");
      if (modelElement == null)
        return false;

      model = modelElement.Element(modelNS + "Schema");
      return model != null;
    }

    /// <summary>
    /// This overload works the same as the original, except that each error is passed to the "errorAction"
    /// instead of being added to the Errors list
    /// </summary>
    private bool ProcessErrors(IEnumerable<EdmSchemaError> errors, string sourceFilePath, Action<CompilerError> errorAction) {
      // Differs from the other overload only in where each CompilerError goes.
      // CreateEdmItemCollection passes a lambda that adds to the same Errors list.
      bool wasErrors = false;
      foreach (EdmSchemaError error in errors) {
        var compilerError = new CompilerError(error.SchemaLocation,
          error.Line,
          error.Column,
          error.ErrorCode.ToString(CultureInfo.InvariantCulture),
          error.Message);
        compilerError.IsWarning = error.Severity == EdmSchemaErrorSeverity.Warning;
        wasErrors |= (error.Severity == EdmSchemaErrorSeverity.Error);

        // EdmSchemaErrors don't always include filenames
        if (error.SchemaLocation == null)
          compilerError.FileName = sourceFilePath;

        errorAction(compilerError);
      }

      return wasErrors;
    }

    #endregion
  }
}
