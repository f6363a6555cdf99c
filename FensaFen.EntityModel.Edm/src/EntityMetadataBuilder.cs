/*
 * Turns an Entity Framework MetadataWorkspace into one EntityModelMetadata that holds one
 * EntityMetadata per CLR entity or complex type, plus one EntityRelation per conceptual
 * association. The constructor does all the work. It reads the CSpace items, builds and caches
 * EntityMetadata per CLR type in _entityMetadataMap, and then builds the relations. The relation
 * step needs that map to be filled first. Metadata for a type that inherits properties is built
 * after its base type's metadata, because inherited properties are reused from the base rather
 * than rebuilt.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data.Entity.Core.Metadata.Edm;
using System.Linq;
using System.Reflection;
using FensaFen.Core;
using FensaFen.Core.Reflection;

namespace FensaFen.EntityModel.Edm {
  /// <summary>
  /// Builds an <see cref="EntityModelMetadata"/>.
  /// </summary>
  public class EntityMetadataBuilder {
    /// <summary>
    /// Workspace state captured once in the constructor and read by every helper. The first CSpace
    /// container supplies the default container name used for all metadata and entity set names.
    /// </summary>
    MetadataWorkspace _metadataWs;
    ObjectItemCollection _ospaceItemCollection;
    ReadOnlyCollection<AssociationType> _cspaceAssocTypes;
    ReadOnlyCollection<EntityContainer> _cspaceContainers;
    string _defaultContainerName;

    /// <summary>
    /// Builds an <see cref="EntityModelMetadata"/> from the data that is queried
    /// from an <see cref="EntityManager.MetadataStore"/>. The underlying 
    /// <see cref="MetadataWorkspace"/> must contain a <see cref="ObjectItemCollection"/> and a
    /// <see cref="StoreItemCollection"/> and at least one <see cref="EntityContainer"/> must be included
    /// in the <see cref="DataSpace.CSpace"/> portion.
    /// </summary>
    /// <param name="metadataWs"></param>
    public static EntityModelMetadata BuildEntityModelMetadata(MetadataWorkspace metadataWs) {
      // Convenience entry point: the constructor does the whole build, so this just exposes its
      // result.
      var builder = new EntityMetadataBuilder(metadataWs);
      return builder.EntityModelMetadata;
    }

    /// <summary>
    /// Builds an <see cref="EntityModelMetadata"/> from the data that is queried
    /// from an <see cref="EntityManager.MetadataStore"/>. The underlying 
    /// <see cref="MetadataWorkspace"/> must contain a <see cref="ObjectItemCollection"/> and a
    /// <see cref="StoreItemCollection"/> and at least one <see cref="EntityContainer"/> must be included
    /// in the <see cref="DataSpace.CSpace"/> portion.
    /// </summary>
    /// <param name="metadataWs"></param>
    public EntityMetadataBuilder(MetadataWorkspace metadataWs) {
      _metadataWs = metadataWs;
      // The "as" cast leaves this null if the OSpace collection is not an ObjectItemCollection,
      // and every GetClrType call depends on it.
      _ospaceItemCollection = metadataWs.GetItemCollection(DataSpace.OSpace) as ObjectItemCollection;
      _cspaceContainers = metadataWs.GetItems<EntityContainer>(DataSpace.CSpace);
      // First() throws InvalidOperationException when the CSpace has no EntityContainer, which
      // enforces the documented precondition.
      _defaultContainerName = _cspaceContainers.First().Name;
      var cspaceEntityTypes = metadataWs.GetItems<EntityType>(DataSpace.CSpace);
      var cspaceComplexTypes = metadataWs.GetItems<ComplexType>(DataSpace.CSpace);
      _cspaceAssocTypes = metadataWs.GetItems<AssociationType>(DataSpace.CSpace);

      // These queries are lazy, so nothing is built yet. Null results come from entity types whose
      // CLR type is neither IEntity nor IComplexObject, and those are dropped.
      var entityMetadataList = cspaceEntityTypes.Select(et => GetEntityMetadata(et)).Where(em => em != null);
      var complexPropertyMetadataList = cspaceComplexTypes.Select(ct => GetEntityMetadata(ct)).Where(em => em != null);
      var allEntityMetadataList = entityMetadataList.Concat(complexPropertyMetadataList);

      // ToDictionary enumerates the entity query, which fills the initial cache as a side effect
      // and then replaces it with a map of the entity types only. Later enumerations of the lazy
      // sequences call GetEntityMetadata again and return these cached instances for entity types.
      _entityMetadataMap = entityMetadataList.ToDictionary(em => em.EntityType);
      // BuildEntityRelation reads _entityMetadataMap, so this must run against the map assigned on
      // the line above, whenever the sequence is enumerated.
      var entityRelationList = _cspaceAssocTypes.Select(at => BuildEntityRelation(at));

      EntityModelMetadata = new EntityModelMetadata(allEntityMetadataList, entityRelationList);
    }

    /// <summary>
    /// Cache keyed by CLR type. It lets inherited properties share one instance with the base type
    /// and keeps repeated lookups from building duplicate metadata.
    /// </summary>
    Dictionary<Type, EntityMetadata> _entityMetadataMap = new Dictionary<Type, EntityMetadata>(); 

    /// <summary>
    /// Returns the <see cref="EntityModelMetadata"/> created during this build.
    /// </summary>
    public EntityModelMetadata EntityModelMetadata { get; private set; }

    /// <summary>
    /// Returns the <see cref="EntityMetadata"/> for the supplied conceptual entity type,
    /// or null if its CLR type is neither an entity nor a complex object.
    /// </summary>
    /// <param name="cspaceEntityType"></param>
    /// <returns></returns>
    private EntityMetadata GetEntityMetadata(EntityType cspaceEntityType) {
      // Maps the conceptual type to its object-space type and then to the CLR class that the
      // interface check and the cache key use.
      var ospaceEntityType = _metadataWs.GetObjectSpaceType(cspaceEntityType);
      var entityType = GetClrType(ospaceEntityType);
      var implementsValidInterface = typeof(IEntity).IsAssignableFromByName(entityType) ||
                                     typeof(IComplexObject).IsAssignableFromByName(entityType);
      // An entity in the metadata we don't know
      if (!implementsValidInterface) return null;
      EntityMetadata entityMetadata;
      // A cache hit happens when a derived type already forced this base type to be built, or when
      // the lazy query is enumerated again.
      if (_entityMetadataMap.TryGetValue(entityType, out entityMetadata)) return entityMetadata;

      var context = new EntityMetadataContext(entityType);
      context.EntityContainerName = _defaultContainerName;
      // Entity set name: the attribute value wins. An empty or null attribute value falls back to
      // the container-qualified name of the set that holds this type or its nearest base type.
      context.DataSourceKeyName = EntityMetadata.GetDataSourceKeyName(entityType);

      context.EntitySetName = EntityMetadata.GetDefaultEntitySetNameFromAttr(entityType);
      if (String.IsNullOrEmpty(context.EntitySetName))
        context.EntitySetName = GetDefaultEntitySetName(cspaceEntityType);

      // Navigation properties only resolve the target's CLR type, so related entities are not
      // built here. Only base-type declarations recurse into GetEntityMetadata.
      var dataProperties = cspaceEntityType.Properties.Select(dp => GetDataEntityProperty(entityType, cspaceEntityType, dp));
      var navigationProperties = cspaceEntityType.NavigationProperties.Select(np => GetNavigationEntityProperty(entityType, cspaceEntityType, np));

      // ToList forces every property to be built before the EntityMetadata is constructed and
      // cached.
      context.EntityProperties = dataProperties.Concat(navigationProperties).ToList();

      entityMetadata = new EntityMetadata(context);
      _entityMetadataMap.Add(entityType, entityMetadata);
      return entityMetadata;
    }

    /// <summary>
    /// Returns the <see cref="EntityMetadata"/> for the supplied conceptual complex type.
    /// </summary>
    /// <param name="cspaceComplexType"></param>
    /// <returns></returns>
    private EntityMetadata GetEntityMetadata(ComplexType cspaceComplexType) {
      // Complex types skip the interface check and get no entity set name or navigation
      // properties, only data properties.
      var ospaceComplexType = _metadataWs.GetObjectSpaceType(cspaceComplexType);
      var complexType = GetClrType(ospaceComplexType);

      EntityMetadata entityMetadata;
      if (_entityMetadataMap.TryGetValue(complexType, out entityMetadata)) return entityMetadata;

      entityMetadata = new EntityMetadata(new EntityMetadataContext(complexType) {
        EntityContainerName = _defaultContainerName,
        DataSourceKeyName = EntityMetadata.GetDataSourceKeyName(complexType),
        EntityProperties = cspaceComplexType.Properties.Select(p => GetDataEntityProperty(complexType, cspaceComplexType, p)).ToList()
      });
      _entityMetadataMap.Add(complexType, entityMetadata);
      return entityMetadata;
    }
    
    /// <summary>
    /// Returns the EntityProperty that represents the supplied data property
    /// </summary>
    /// <param name="parentType"></param>
    /// <param name="cspaceParentType"></param>
    /// <param name="cspaceProperty"></param>
    /// <returns></returns>
    private EntityProperty GetDataEntityProperty(Type parentType, StructuralType cspaceParentType, EdmProperty cspaceProperty) {
      
      // Handle existing property on base class
      var propertyDeclaringTypeCspace = cspaceProperty.DeclaringType;
      // The property is declared on a base type. The base metadata is fetched or built, and its
      // existing EntityProperty instance is reused by name. For example, Id declared on Base
      // appears in Derived's list as the same object.
      if (propertyDeclaringTypeCspace != cspaceParentType) {
        EntityMetadata baseEntityMetadata;
        if (propertyDeclaringTypeCspace is ComplexType) {
          baseEntityMetadata = GetEntityMetadata((ComplexType)propertyDeclaringTypeCspace);
        } else {
          baseEntityMetadata = GetEntityMetadata((EntityType)propertyDeclaringTypeCspace);  
        }
        return baseEntityMetadata.DataProperties.First(dp => dp.Name == cspaceProperty.Name);
      }

      // Defaults used by the branches below: complex and enum properties keep no concurrency
      // strategy and isGuid false.
      var typeUsage = cspaceProperty.TypeUsage;
      var concurrencyStrategy = ConcurrencyStrategy.None;
      var isNullable = cspaceProperty.IsNullable();
      var isGuid = false;
      
      Type clrType;
      // Exactly one of complex, primitive or enum must match. Any other EDM type raises
      // FensaFenException.
      if (cspaceProperty.IsComplexType) {
        // The complex property's type maps to its CLR class, and no nullable wrapping is applied
        // to it.
        var complexType = typeUsage.EdmType as StructuralType;
        var ospaceType = _metadataWs.GetObjectSpaceType(complexType);
        clrType = GetClrType(ospaceType);
      } else if (cspaceProperty.IsPrimitiveType) {
        var primitiveType = typeUsage.EdmType as PrimitiveType;
        clrType = primitiveType.ClrEquivalentType;
        if (isNullable) {
          // An EDM-nullable primitive is typed as the nullable form of its CLR equivalent, for
          // example a nullable Int32 column.
          clrType = clrType.GetNullableType();
        }
        concurrencyStrategy = GetConcurrencyStrategy(parentType, cspaceProperty);
        // True whenever the store-generated pattern is anything but None, so both Identity and
        // Computed columns set it.
        isGuid = cspaceProperty.GetStoreGeneratedPattern() != StoreGeneratedPattern.None;
      } else if (cspaceProperty.IsEnumType) {
        var csType = typeUsage.EdmType as EnumType;
        var ospaceType = _metadataWs.GetObjectSpaceType(csType);
        clrType = GetClrType(ospaceType);
        if (isNullable) {
          // Enum properties get the same nullable wrapping as primitives.
          clrType = clrType.GetNullableType();
        }
      } else {
        throw new FensaFenException("Unknown data type: " + cspaceProperty.Name);
      }

      string navigationPropertyName = null;
      var cspaceEntityType = cspaceProperty.DeclaringType as EntityType;
      if (cspaceEntityType != null) {
        // Takes the first navigation property on the declaring entity whose dependent properties
        // include this property's name. For example, OrderLine.OrderId, listed as dependent of
        // navigation Order, records "Order". It stays null on complex types or when no navigation
        // matches.
        var foreignKeyNavigationProperty = cspaceEntityType.NavigationProperties.FirstOrDefault(np => np.GetDependentProperties().Select(p => p.Name).Contains(cspaceProperty.Name));
        if (foreignKeyNavigationProperty != null) {
          navigationPropertyName = foreignKeyNavigationProperty.Name;
        }
      }

      // Closes DataEntityProperty over the parent and property CLR types and constructs it with
      // the gathered values.
      return (EntityProperty)TypeFns.ConstructGenericInstance(typeof(DataEntityProperty<,>), 
          new[] { parentType, clrType }, 
          cspaceProperty.Name, isNullable, cspaceProperty.IsPartOfKey(), concurrencyStrategy, isGuid, navigationPropertyName, true);
    }

    /// <summary>
    /// Yields "Container.SetName", for example "Ctx.Bases". It returns an empty string when neither
    /// the type nor any base type has a set in the first container.
    /// </summary>
    private string GetDefaultEntitySetName(EntityType cspaceEntityType) {
      var entitySetC = GetDefaultEntitySet(cspaceEntityType);
      if (entitySetC == null) {
        return "";
      }
      var entitySetName = _defaultContainerName + "." + entitySetC.Name;
      return entitySetName;
    }

    /// <summary>
    /// Searches only the first CSpace container. When the type has no set of its own, it recurses
    /// up the BaseType chain, so a derived type resolves to its base type's set.
    /// </summary>
    private EntitySet GetDefaultEntitySet(EntityType cspaceEntityType) {
      var entitySetC = _cspaceContainers.First().BaseEntitySets.OfType<EntitySet>().
        Where(es => es.ElementType == cspaceEntityType).FirstOrDefault();
      if (entitySetC == null) {
        var cspaceBaseType = cspaceEntityType.BaseType as EntityType;
        if (cspaceBaseType != null) {
          return GetDefaultEntitySet(cspaceBaseType);
        }
        return null;
      }
      return entitySetC;
    }

    /// <summary>
    /// Only properties with ConcurrencyMode.Fixed are examined. Their strategy comes from a
    /// ConcurrencyStrategyAttribute on the CLR property, looked up with inherited attributes
    /// included. Without the attribute the result is None.
    /// </summary>
    private static ConcurrencyStrategy GetConcurrencyStrategy(Type parentType, EdmProperty cspaceProperty) {
      var concurrencyMode = cspaceProperty.GetConcurrencyMode();
      if (concurrencyMode == ConcurrencyMode.Fixed) {
        var propInfo = parentType.GetProperty(cspaceProperty.Name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
        var attr = propInfo.GetAttribute<ConcurrencyStrategyAttribute>(true);
        if (attr != null) return attr.Strategy;
      }
      return ConcurrencyStrategy.None;
    }

    /// <summary>
    /// Returns the EntityProperty that represents the supplied navigation property
    /// </summary>
    /// <param name="entityType"></param>
    /// <param name="cspaceParentType"></param>
    /// <param name="cspaceProperty"></param>
    /// <returns></returns>
    private EntityProperty GetNavigationEntityProperty(Type entityType, StructuralType cspaceParentType, NavigationProperty cspaceProperty) {
      // Handle existing property on base class
      var typeUsage = cspaceProperty.TypeUsage;
      // Inherited navigation properties are reused from the base type's metadata, in the same way
      // as the data properties.
      var name = typeUsage.EdmType.FullName;

      var propertyDeclaringTypeCspace = cspaceProperty.DeclaringType;
      if (propertyDeclaringTypeCspace != cspaceParentType) {
        var baseEntityMetadata = GetEntityMetadata((EntityType)propertyDeclaringTypeCspace);
        return baseEntityMetadata.NavigationProperties.First(dp => dp.Name == cspaceProperty.Name);
      }

      var cspaceEntityType = cspaceProperty.ToEndMember.GetEntityType();

      var ospaceEntityType = _metadataWs.GetObjectSpaceType(cspaceEntityType);
      var entityType2 = GetClrType(ospaceEntityType);

      var multiplicity = cspaceProperty.ToEndMember.RelationshipMultiplicity;
      // ZeroOrOne or One at the target end produces a scalar navigation property, and Many
      // produces a list property.
      var isScalar = multiplicity == RelationshipMultiplicity.ZeroOrOne || multiplicity == RelationshipMultiplicity.One;

      var targetCspaceAssocType = (AssociationType)cspaceProperty.RelationshipType;
      // Looks up the association from the cached list by reference. First throws if it is not
      // among the CSpace associations.
      var cspaceAssocType = _cspaceAssocTypes.First(at => at == targetCspaceAssocType);

      // ToRole1 is chosen when this property points at the end that GetToEnd picks, which is the
      // same end that BuildEntityRelation treats as role 1.
      var queryDirection = (GetToEnd(cspaceAssocType) == cspaceProperty.ToEndMember) ?
           QueryDirection.ToRole1 : QueryDirection.ToRole2;

      if (isScalar) {
        return (EntityProperty)TypeFns.ConstructGenericInstance(typeof(NavigationScalarEntityProperty<,>), new[] { entityType, entityType2 },
          cspaceProperty.Name, true, cspaceAssocType.Name, queryDirection, false);
      } else {
        return (EntityProperty)TypeFns.ConstructGenericInstance(typeof(NavigationListEntityProperty<,>), new[] { entityType, entityType2 },
          cspaceProperty.Name, true, cspaceAssocType.Name, queryDirection, false, false);
      }
    }

    /// <summary>
    /// Returns the EntityRelation that represents the supplied association
    /// </summary>
    /// <param name="cspaceAssocType"></param>
    /// <returns></returns>
    private EntityRelation BuildEntityRelation(AssociationType cspaceAssocType) {
      // Role 1 is the constraint's ToRole (the dependent end) and role 2 is the FromRole. Without
      // a constraint, they are end members 0 and 1.
      var toEnd = GetToEnd(cspaceAssocType);
      var fromEnd = GetFromEnd(cspaceAssocType);

      var cspaceType1 = toEnd.GetEntityType();
      var ospaceType1 = _metadataWs.GetObjectSpaceType(cspaceType1);
      var role1Type = GetClrType(ospaceType1);
      EntityMetadata role1Metadata = null;
      _entityMetadataMap.TryGetValue(role1Type, out role1Metadata);

      var cspaceType2 = fromEnd.GetEntityType();
      var ospaceType2 = _metadataWs.GetObjectSpaceType(cspaceType2);
      var role2Type = GetClrType(ospaceType2);
      EntityMetadata role2Metadata = null;
      _entityMetadataMap.TryGetValue(role2Type, out role2Metadata);
      // Both ends must map to CLR types that already have metadata in the map. An end whose type
      // failed the interface check causes this ArgumentException.
      if (role1Metadata == null || role2Metadata == null) {
        throw new ArgumentException("EntityMetadata was not found for association " + cspaceAssocType.Name);
      }
      DataEntityProperty[] fromProperties1 = null;
      DataEntityProperty[] fromProperties2 = null;
      // Note that the FromProperties reflect the role1Type and the ToProperties 
      // reflect the role2Type.
      var constraint = cspaceAssocType.ReferentialConstraints.FirstOrDefault();
      if (constraint != null) {
        // Key properties are attached unless both ends are Many. Role 1's properties come from the
        // constraint's ToProperties and role 2's from its FromProperties, each matched by name in
        // that role's metadata.
        if (toEnd.RelationshipMultiplicity != RelationshipMultiplicity.Many || fromEnd.RelationshipMultiplicity != RelationshipMultiplicity.Many) {
          fromProperties1 = constraint.ToProperties.Select(fp =>
            {
              return role1Metadata.DataProperties.First(dp => fp.Name == dp.Name);
            }).ToArray();
          fromProperties2 = constraint.FromProperties.Select(fp =>
          {
            return role2Metadata.DataProperties.First(dp => fp.Name == dp.Name);
          }).ToArray();
        }
      }

      // The conversion is done by enum member name, so Multiplicity and OnDeleteMode must have
      // members with the same names as the EF enums. Otherwise Enum.Parse throws
      // ArgumentException.
      var multiplicity1 = (Multiplicity)Enum.Parse(typeof(Multiplicity), toEnd.RelationshipMultiplicity.ToString());
      var multiplicity2 = (Multiplicity)Enum.Parse(typeof(Multiplicity), fromEnd.RelationshipMultiplicity.ToString());
      var rule1 = (OnDeleteMode)Enum.Parse(typeof(OnDeleteMode), toEnd.DeleteBehavior.ToString());
      var rule2 = (OnDeleteMode)Enum.Parse(typeof(OnDeleteMode), fromEnd.DeleteBehavior.ToString());

      EntityRelation entityRelation;
      // The constructor with key properties is used only when a referential constraint supplied
      // them.
      if (fromProperties1 != null) {
        entityRelation = new EntityRelation(role1Type, role2Type, fromProperties1, fromProperties2, multiplicity1, multiplicity2, rule1, rule2, cspaceAssocType.Name, false);
      } else {
        entityRelation = new EntityRelation(role1Type, role2Type, multiplicity1, multiplicity2, rule1, rule2, cspaceAssocType.Name, false);
      }
      return entityRelation;
    }
    /// <summary>
    /// Must stay consistent with GetFromEnd: both take the constraint's roles, or end members 0 and
    /// 1 when there is no constraint.
    /// </summary>
    private RelationshipEndMember GetToEnd(AssociationType at) {
      var constraint = at.ReferentialConstraints.FirstOrDefault();
      if (constraint != null) {
        return constraint.ToRole;
      } else {
        var ends = at.AssociationEndMembers;
        return ends[0];
      }
    }
    private RelationshipEndMember GetFromEnd(AssociationType at) {
      var constraint = at.ReferentialConstraints.FirstOrDefault();
      if (constraint != null) {
        return constraint.FromRole;
      } else {
        var ends = at.AssociationEndMembers;
        return ends[1];
      }
    }

    /// <summary>
    /// Finds the conceptual property with the same name on the given entity or complex type. First
    /// throws when no property has that name.
    /// </summary>
    private EdmProperty OSpaceToCSpace(StructuralType parentCspaceType, EdmProperty ospaceProperty) {
      if (parentCspaceType is EntityType) {
        return ((EntityType)parentCspaceType).Properties.First(p => p.Name == ospaceProperty.Name);
      } else {
        return ((ComplexType)parentCspaceType).Properties.First(p => p.Name == ospaceProperty.Name);
      }
    }
    private NavigationProperty OSpaceToCSpace(StructuralType parentCspaceType, NavigationProperty ospaceProperty) {
      return ((EntityType)parentCspaceType).NavigationProperties.First(p => p.Name == ospaceProperty.Name);
    }

    /// <summary>
    /// Both overloads delegate to the ObjectItemCollection captured in the constructor.
    /// </summary>
    private Type GetClrType(StructuralType OspaceType) {
      return _ospaceItemCollection.GetClrType(OspaceType);
    }
    private Type GetClrType(EnumType OspaceType) {
      return _ospaceItemCollection.GetClrType(OspaceType);
    }

    /// <summary>
    /// Collects the entity sets in every CSpace container whose element type equals the given type
    /// exactly, without looking at base types. The result is a lazy query.
    /// </summary>
    private static IEnumerable<EntitySet> GetEntitySets(MetadataWorkspace metadataWs, StructuralType cspaceType) {
      var entitySets = metadataWs.GetItems<EntityContainer>(DataSpace.CSpace).
        SelectMany(container => container.BaseEntitySets.OfType<EntitySet>(), (container, set) => new { container, set }).
        Where(a => a.set.ElementType.Equals(cspaceType)).
        Select(a => a.set);
      return entitySets;
    }


  }
}
