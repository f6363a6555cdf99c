using System;
using System.Linq;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data.Entity.Core.Metadata.Edm;

namespace FensaFen.EntityModel.Edm.Metadata {

  /// <summary>
  /// Base class for EntityTypeWrapper and ComplexTypeWrapper. Extracts
  /// the FensaFen annotation attributes common to both.
  /// </summary>
  public abstract class EntityOrComplexTypeWrapper : BaseMetadataWrapper {

    protected EntityOrComplexTypeWrapper(BaseMetadataWrapper parent, object itemToWrap)
      : base(parent, itemToWrap) {
    }


    private ReadOnlyCollection<EdmPropertyWrapper> _edmProperties;

    /// <summary>
    /// Value is hidden by ComplexTypeWrapper.Value, so which one runs depends on the static type of
    /// the reference.
    /// </summary>
    public StructuralType Value {
      get {
        return (StructuralType)WrappedItem;
      }
    }

    public String Name {
      get {
        // Any wrapped item that is not an EntityType is cast to ComplexType, and that cast throws
        // for other types.
        if (WrappedItem is EntityType) {
          return ((EntityType)WrappedItem).Name;
        } else {
          return ((ComplexType)WrappedItem).Name;
        }
      }
    }


    /// <summary>
    /// The access type associated with this type
    /// </summary>
    /// <remarks>
    /// Values: Public, Protected, Internal, Private
    /// </remarks>
    public AccessType Accessibility {
      get {
        return MetadataHelper.GetTypeAccess(this.Value);
      }
    }


    /// <summary>
    /// ClientCanQuery determines whether the client is allowed to query
    /// entities of this type.
    /// </summary>
    /// <remarks>
    /// Default Value: TriStateBoolean.Default
    /// </remarks>
    public TriStateBoolean ClientCanQuery {
      get {
        return GetAttributeAsEnumClass(this.Value, IBConstants.ClientCanQuery.AttributeName, TriStateBoolean.Default);
      }
    }

    /// <summary>
    /// ClientCanSave determines whether the client is allowed to save
    /// entities of this type.
    /// </summary>
    /// <remarks>
    /// Default Value: TriStateBoolean.Default
    /// </remarks>
    public TriStateBoolean ClientCanSave {
      get {
        return GetAttributeAsEnumClass(this.Value, IBConstants.ClientCanSave.AttributeName, TriStateBoolean.Default);
      }
    }

    /// <summary>
    /// Gets whether entities of this type can be included in an entity query.
    /// </summary>
    public TriStateBoolean ClientQueryAllowIncludes {
      // These annotation names are literals, while the names above come from IBConstants.
      get { return GetAttributeAsEnumClass(this.Value, "ClientQueryAllowIncludes", TriStateBoolean.Default); }
    }

    /// <summary>
    /// Gets whether entities of this type can be a target of a projection in an entity query.
    /// </summary>
    public TriStateBoolean ClientQueryAllowProjections {
      get { return GetAttributeAsEnumClass(this.Value, "ClientQueryAllowProjections", TriStateBoolean.Default); }
    }

    /// <summary>
    /// Every entity can have a Tag -- a simple string read from the metadata.
    /// </summary>
    /// <remarks>
    /// Default Value: String.Empty
    /// </remarks>
    public String Tag {
      get {
        return GetAttributeAsString(this.Value, IBConstants.Tag.AttributeName, String.Empty);
      }
    }

    /// <summary>
    /// The list is built once and cached. Wrappers are created per property, so the same
    /// EdmPropertyWrapper instances are returned on later reads.
    /// </summary>
    public IEnumerable<EdmPropertyWrapper> EdmProperties {
      get {
        if (_edmProperties == null) {
          var entityType = WrappedItem as EntityType;
          if (entityType != null) {
            // Properties includes inherited members. The Declared* filters below narrow the list
            // to this type.
            _edmProperties = entityType.Properties.Select(prop => new EdmPropertyWrapper(this, prop)).ToList().AsReadOnly();
          } else {
            var complexType = WrappedItem as ComplexType;
            if (complexType != null) {
              _edmProperties = complexType.Properties.Select(prop => new EdmPropertyWrapper(this, prop)).ToList().AsReadOnly();
            } else {
              throw new Exception("Invalid underlying type for EdmProperties");
            }
          }

          return _edmProperties;

        } else {
          return _edmProperties;
        }

      }
    }

    public IEnumerable<EdmPropertyWrapper> DeclaredEdmProperties {
      get { return EdmProperties.Where(e => e.IsDeclaredOn(this.Value)); }
    }

    public IEnumerable<EdmPropertyWrapper> DeclaredSimpleProperties {
      get { return DeclaredEdmProperties.Where(e => e.IsPrimitiveType); }
    }

    public IEnumerable<EdmPropertyWrapper> DeclaredComplexProperties {
      get { return DeclaredEdmProperties.Where(e => e.IsComplexType); }
    }

    /// <summary>
    /// Wraps the documentation of the underlying type.
    /// </summary>
    public DocumentationWrapper Documentation {
      // A new wrapper is created on each read.
      get { return new DocumentationWrapper(this, this.Value.Documentation); }
    }

  }

  /// <summary>
  /// Provides access to all of the FensaFen annotation attributes on a ComplexType
  /// as well as its child properties.
  /// </summary>
  public class ComplexTypeWrapper : EntityOrComplexTypeWrapper {

    public ComplexTypeWrapper(CsdlWrapper parent, ComplexType entityType)
      : base(parent, entityType) {
    }

    public ComplexType Value {
      get { return (ComplexType)base.WrappedItem; }
    }

    public ComplexTypeWrapper BaseType {
      get {
        if (Value.BaseType != null) {
          // A new wrapper is created on each access, and it is parented to the Csdl wrapper rather
          // than to this type.
          return new ComplexTypeWrapper(this.Csdl, (ComplexType)Value.BaseType);
        } else {
          return null;
        }
      }
    }

  }
}
