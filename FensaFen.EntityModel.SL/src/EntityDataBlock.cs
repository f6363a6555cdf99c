/*
 * Serializable blocks that carry entities for a query result. EntityDataBlock holds one entity,
 * and EntitiesDataBlock holds a collection along with its entity type. Resolve on each passes the
 * block and its NavigationContext to EntityQueryResult.UpdateDataSet and returns what that call
 * gives back. Through IEntityDataBlock.GetEntities, each block yields its own entities first. When
 * the context has property paths, it then yields the entities RelatedEntityFns reaches from them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Runtime.Serialization;
using FensaFen.Core;
using FensaFen.EntityModel.Core;
using System.Linq;

namespace FensaFen.EntityModel {

  [DataContract]
  internal class EntityDataBlock : BaseDataBlock, IEntityDataBlock {

    public EntityDataBlock(Entity entity, NavigationContext context) {
      Entity = entity;
      Context = context;
    }

    #region IDataBlock Members

    [DataMember]
    public Entity Entity { get; set; }

    [DataMember]
    public NavigationContext Context { get; set; }

    public override object Resolve(EntityQueryResult helper) {
      var dsEntity = helper.UpdateDataSet(this, Context);
      return dsEntity;
    }

    /// <summary>
    /// The entity itself is yielded even when Context is null; related entities follow only when
    /// the context lists at least one property path.
    /// </summary>
    IEnumerable<object> IEntityDataBlock.GetEntities() {
      yield return Entity;
      if (Context != null && Context.PropertyPaths.Any()) {
        var relatedEntities = RelatedEntityFns.GetRelatedEntities(Entity, Context);
        foreach (var item in relatedEntities) {
          yield return item;
        }
      }
    }

    #endregion
  }

  [DataContract]
  internal class EntitiesDataBlock : BaseDataBlock, IEntityDataBlock {

    public EntitiesDataBlock(IEnumerable entities, Type entityType, NavigationContext context) {
      EntitiesForSerialization = entities;
      EntityType = entityType;
      // True only when the passed sequence is an IOrderedEnumerable of the entity type, such as an
      // OrderBy result; a plain List of the same items gives false.
      IsOrdered = typeof(IOrderedEnumerable<>).MakeGenericType(entityType).IsAssignableFrom(entities.GetType());
      // More than one type in the self-and-subtypes set means the collection may mix subtypes of
      // EntityType.
      IsPolymorphic = EntityMetadataStore.Instance.GetSelfAndSubtypes(entityType).Length > 1;
      Context = context;
    }

    #region IDataBlock Members

    IEnumerable _entitiesList;

    public Type EntityType { get; private set; }

    [DataMember]
    // From an incoming serialization standpoint, this should be handled via custom
    // x-object building so ignore here.
    public ITypeWrapper EntityTypeWrapper {
      get {
        return WrapperFns.CreateTypeWrapper(EntityType);
      }
      set {
        EntityType = value.Type; 
      }
    }


    /// <summary>
    /// The getter casts lazily, so an item that is not an Entity throws only when it is enumerated.
    /// </summary>
    public IEnumerable<Entity> Entities {
      get { return EntitiesForSerialization.Cast<Entity>(); }
      set { EntitiesForSerialization = value; }
    }

    [DataMember]
    internal IEnumerable EntitiesForSerialization {
      get { return _entitiesList; }
      set {
        // A List<> is stored as it is; any other sequence is wrapped in a lazy Cast<Entity>.
        if (value.GetType().IsGenericType && value.GetType().GetGenericTypeDefinition() == typeof(List<>)) {
          _entitiesList = value;
        } else {
          _entitiesList = value.Cast<Entity>();
        }
      }
    }


    [DataMember]
    public bool IsOrdered { get; internal set; }

    [DataMember]
    public bool IsPolymorphic { get; internal set; }

    [DataMember]
    public NavigationContext Context { get; internal set; }

    public override object Resolve(EntityQueryResult helper) {
      var dsEntities = helper.UpdateDataSet(this, Context);
      return dsEntities;
    }

    IEnumerable<object> IEntityDataBlock.GetEntities() {
      var list1 = EntitiesForSerialization.Cast<object>();

      // Grouping by runtime type lets each subtype's own metadata choose which navigation
      // properties to follow.
      var q0 = list1.Cast<Entity>().GroupBy(e => e.GetType());
      var q1 = q0.SelectMany(grp => RelatedEntityFns.GetRelatedEntities(grp.Key, grp.Cast<object>(), Context));

      return list1.Concat(q1);
    }
    #endregion
  }

}
