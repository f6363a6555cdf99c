/*
 * Pairs an EDM entity or complex type with its CLR client type and that type's EntityMetadata,
 * both resolved in the constructor from the key's metadata workspace. On the first read of
 * ComplexTypeMap, it walks the type's scalar properties once and types each one as a DataTable
 * column. A column takes the property's primitive CLR equivalent or, failing that, a nested
 * complex type's client type. Each complex-typed client property is recorded in the map with its
 * EdmComplexTypeInfo, and abstract types leave the map empty.
 */
namespace FensaFen.EntityModel.Edm {
  using FensaFen.Core;
  using FensaFen.Core.Reflection;
  using System;
  using System.Collections.Generic;
  using System.Data;
  using System.Data.Common;
  using System.Data.Entity.Core.Common;
  using System.Data.Entity.Core.Metadata.Edm;
  using System.Linq;
  using System.Linq.Expressions;
  using System.Reflection;
  
  /// <summary>
  /// Type information abstraction used by FensaFen to map from the Metadata EntityType or ComplexType to the mapped ClientType.
  /// </summary>
  public abstract class EdmStructuralInfo {

    /// <summary>
    /// Constructor
    /// </summary>
    /// <param name="structuralType">Model EntityType or ComplexType</param>
    /// <param name="key">Edm key used to find the ClientType for this Edm type</param>
    protected EdmStructuralInfo(StructuralType structuralType, EdmKey key) {
      this.StructuralType = structuralType;
      // ClientClrType must be assigned before the next line, which reads it to look up the client
      // metadata.
      ClientClrType = GetClientClrType(structuralType, key);
      ClientMetadata = EntityMetadataStore.Instance.GetEntityMetadata(ClientClrType, true);
    }

    /// <summary>
    /// Default EntitySet name used to populated this StructuralType
    /// </summary>
    public string DefaultEntitySetName { get; set; }

    /// <summary>
    /// Model EntityType or ComplexType
    /// </summary>
    protected StructuralType StructuralType { get; private set; }

    /// <summary>
    /// Client type associated with this StructuralType
    /// </summary>
    public Type ClientClrType { get; private set; }

    /// <summary>
    /// EntityMetadata containing the metadata for the client type associated with this StructuralType
    /// </summary>
    protected EntityMetadata ClientMetadata { get; private set; }

    private void InitializeSchemaInfo() {
      var schema = GetEdmSchema(StructuralType);

      var columnSchemas = schema.Columns;
    }

    #region EdmComplexTypeInfoMethods

    /// <summary>
    /// Any complex type relationships
    /// </summary>
    public Dictionary<PropertyInfo, EdmComplexTypeInfo> ComplexTypeMap {
      get {
        Initialize();
        return _complexTypeMap;
      }
    }
   
    private Boolean _isInitialized;
    private Dictionary<PropertyInfo, EdmComplexTypeInfo> _complexTypeMap;

    internal void Initialize() {
      lock (this) {
        if (_isInitialized) return;
        // The flag is set, and the map created, before the schema is built because GetEdmSchema
        // reads ComplexTypeMap, which calls Initialize again on the same thread. Monitor locks are
        // reentrant, so without the early flag that inner call would rebuild the map and recurse
        // without end.
        _isInitialized = true;
        _complexTypeMap = new Dictionary<PropertyInfo, EdmComplexTypeInfo>();
        if (!StructuralType.Abstract) {
          InitializeSchemaInfo();
        }
      }
    }
    #endregion

    #region EdmComplexTypeBuilder methods

    private DataTable GetEdmSchema(StructuralType structType) {
      var tbl = new DataTable();
      var edmProperties = GetEdmProperties(structType);
      foreach (var ep in edmProperties) {

        var clrType = GetClrPrimitiveType(ep);
        // A property that is neither primitive (directly or through its base type) nor complex
        // stops initialization with FensaFenException naming the declaring type and property.
        if (clrType == null) {
          // try complexType
          var complexTypeInfo = GetComplexTypeInfo(ep);
          if (complexTypeInfo == null) {
            throw new FensaFenException("Column type for {0}.{1} not supported", ep.DeclaringType.Name, ep.Name);
          } else {
            clrType = complexTypeInfo.ClientClrType;
            // GetProperty returns null when the client type has no property of this name, and
            // Dictionary.Add then throws ArgumentNullException.
            var pi = this.ClientClrType.GetProperty(ep.Name);
            ComplexTypeMap.Add(pi, complexTypeInfo);
          }
        }

        tbl.Columns.Add(ep.Name, clrType);
      }
      return tbl;
    }

    private static Type GetClrPrimitiveType(FieldMetadata field) {
      return GetClrPrimitiveType(field.FieldType);
    }

    private static Type GetClrPrimitiveType(EdmMember member) {
      // The base type is checked before the type itself, so a type whose base is primitive maps to
      // that base's CLR type; an Edm.Int32 property gives System.Int32, and a complex type gives
      // null.
      var primType = (member.TypeUsage.EdmType.BaseType as PrimitiveType) ?? (member.TypeUsage.EdmType as PrimitiveType);
      if (primType == null) {
        return null;
      }
      return primType.ClrEquivalentType;
    }

    private IEnumerable<EdmProperty> GetEdmProperties(StructuralType structType) {
      
      var entityType = structType as EntityType;
      if (entityType != null) {
        // EntityType.Properties lists only EdmProperty members, so navigation properties never
        // become schema columns.
        return entityType.Properties;
      }
      var complexType = structType as ComplexType;
      if (complexType != null) {
        return complexType.Properties;
      }
      throw new ArgumentException("Structural type " + structType.ToString() + " is not an EntityType or a ComplexType");
    }

    private static EdmComplexTypeInfo GetComplexTypeInfo(EdmMember member) {
      var complexType = member.TypeUsage.EdmType as ComplexType;
      if (complexType == null) {
        return null;
      }
      return EdmMetadataHelper.Instance.GetComplexTypeInfo(complexType);
    }

    protected static Type GetClientClrType(StructuralType structuralType, EdmKey key) {
      var oMetaWs = key.MetadataWorkspace;
      // Only the object-space item collection relates model types to CLR classes;
      // GetItemCollection throws if the workspace has no OSpace collection registered.
      var oItemColl = oMetaWs.GetItemCollection(DataSpace.OSpace) as ObjectItemCollection;
      
      var clientClrType = oItemColl.GetClrType(structuralType);
      return clientClrType;
    }

    #endregion
  }
}
