/*
 * Wraps an EF entity type for code generation and resolves its inheritance, entity set, navigation
 * properties and store table. DefaultEntitySet climbs the base type chain until some type in it
 * has an entity set in the container. The table name and schema come from the storage-side mapping
 * of the first simple property declared on the type, found once through the EDMX mapping service.
 * The schema is then read from the SSDL XML, by going up to the EntityContainer element and
 * finding the EntitySet element whose Name is the table name.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity.Core.Metadata.Edm;
using System.Linq;
using System.Xml.Linq;

namespace FensaFen.EntityModel.Edm.Metadata {
  public class EntityTypeWrapper : EntityOrComplexTypeWrapper{

    public EntityTypeWrapper(CsdlWrapper parent, EntityType entityType) : base(parent, entityType) {

    }

    public EntityType Value {
      get { return (EntityType) WrappedItem; }
    }

    public EntityTypeWrapper BaseType{
      get {
        // Builds a new wrapper on each access, so two calls return different instances for the
        // same base type.
        return (Value.BaseType != null) ? new EntityTypeWrapper(Csdl, (EntityType)Value.BaseType) : null;
      }
    }

    public EntitySetWrapper DefaultEntitySet {
      get {
        EntitySetWrapper set = null;

        // Iterate our and our base types until you find one that has an EntitySetWrapper.
        // I guess this will support EF TPC implementations.
        EntityType stype = Value;
        // For Manager : Employee : Person where only Person has the set "People", the loop checks
        // Manager, then Employee, then Person, and returns People. When the root is passed with no
        // match, an EdmMetadataException is thrown.
        while(stype != null) {
          set = Csdl.EntityContainer.EntitySets.Where(es => es.Value.ElementType == stype).FirstOrDefault();
          if(set != null) {
            return set;
          }
          stype = stype.BaseType as EntityType;
        }

        throw new EdmMetadataException("Unable to resolve EntitySet for entity type: " + Value.Name);
      }
    }

    private System.Collections.ObjectModel.ReadOnlyCollection<NavigationPropertyWrapper> _navProperties;
    /// <summary>
    /// The list is built once and reused. Each wrapper gets this type as its parent. EF's
    /// NavigationProperties includes inherited ones, which is why DeclaredNavigationProperties
    /// filters them by declaring type.
    /// </summary>
    public IEnumerable<NavigationPropertyWrapper> NavigationProperties {
      get {
        if (_navProperties == null) {
          _navProperties = Value.NavigationProperties
            .Select(prop => new NavigationPropertyWrapper(this, prop)).ToList().AsReadOnly();
        }
        return _navProperties;
      }
    }

    public IEnumerable<NavigationPropertyWrapper> DeclaredNavigationProperties {
      get { return NavigationProperties.Where(p => p.IsDeclaredOn(Value)); }
    }

    public bool IsAbstract {
      get { return Value.Abstract; }
    }

    public bool IsDerived {
      get { return Value.BaseType != null; }
    }

    public string DbTableName {
      get {
        EdmxQName element = FirstSsdlProp;
        // The storage entity's type name serves as the table name. It is null when the type
        // declares no simple property or when no mapping is found.
        return (element != null) ? element.TypeName : null;
      }
    }

    public string DbSchemaName {
      get {
        EdmxQName sqname = FirstSsdlProp;
        if (sqname == null) {
          return null;
        }

        XElement sElem = sqname.Element;

        if (sElem == null) {
          return null;
        }

        // Get the EntityContainer element from the S-Schema. It is the first child of 
        // the Schema element and we know that there must be exactly one EntityContainer
        // element in the S-Schema.
        var ecElem = sElem.Parent.Parent.Elements().First(e => e.Name.LocalName == "EntityContainer");

        // Every EntitySet element reached here must carry a Name attribute, because .Value is read
        // on it directly.
        XElement sEntSetElem = ecElem.Elements().Where(e => e.Name.LocalName == "EntitySet")
                                     .Where(e => e.Attribute("Name").Value == sqname.TypeName)
                                     .FirstOrDefault();
        if (sEntSetElem == null) {
          return null;
        }

        XAttribute schemaAtt = sEntSetElem.Attribute("Schema");
        return (schemaAtt != null) ? schemaAtt.Value : null;
      }
    }

    #region Private Properties

    private EdmxQName _firstSsdlProp;
    /// <summary>
    /// The result is cached only when it is not null, so a type with no declared simple properties
    /// repeats the lookup on each access.
    /// </summary>
    private EdmxQName FirstSsdlProp {
      get {
        if (_firstSsdlProp == null) {
          EdmxMappingService mappingService = this.Edmx.MappingService;

          EdmPropertyWrapper edmProp = DeclaredSimpleProperties.FirstOrDefault();
          if (edmProp == null) {
            return null;
          }

          StructuralType sTypeInPS = edmProp.ParentType.Value;
          string parentType = sTypeInPS.NamespaceName + "." + sTypeInPS.Name;
          EdmxQName itemInCSDL = mappingService.GetCsdlProperty(parentType, edmProp.Name);

          _firstSsdlProp = mappingService.GetSsdlProperty(itemInCSDL);
        }
        return _firstSsdlProp;
      }
    }
    #endregion
  }
}
