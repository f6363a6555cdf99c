/*
 * Describes a query for the entities reached from one or more source entities across a relation
 * link, so its element type is the link's target role type. Executing it goes through an
 * EntityRelationFinder made by CreateFinder. Whether it is cached depends on the IsLoaded flag of
 * each source wrapper's reference for the link.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using FensaFen.Core;
namespace FensaFen.EntityModel {
  public class EntityRelationQuery : IUntypedEntityQuery, IEntityQuery, ISupportsQueryCache, FensaFen.Core.ICloneable {
    public EntityRelationQuery(EntityRelationQuery query) {
      // The same Wrappers list is shared with the copied query, and Tag is not copied.
      Wrappers = query.Wrappers;
      RelationLink = query.RelationLink;
      QueryStrategy = query.QueryStrategy;
      CommandTimeout = query.CommandTimeout;
    }

    public EntityRelationQuery(object entity, EntityRelationLink relationLink) {
      Wrappers = new List<EntityWrapper>();
      Wrappers.Add(EntityWrapper.Wrap(entity));
      RelationLink = relationLink;
    }
    /// <summary>Construct an EntityRelationQuery</summary>
    /// <param name="entities">entities</param>
    /// <param name="relationLink">relationLink</param>
    public EntityRelationQuery(IEnumerable entities, EntityRelationLink relationLink) {
      Wrappers = EntityWrapper.WrapAll(entities).ToList();
      RelationLink = relationLink;
    }
    internal EntityRelationQuery(EntityWrapper wrapper, EntityRelationLink relationLink) {
      Wrappers = new List<EntityWrapper>();
      Wrappers.Add(wrapper);
      RelationLink = relationLink;
    }

    public object Clone() {
      return new EntityRelationQuery(this);
    }

    public EntityManager EntityManager {
      get {
        // The manager is taken from the first wrapper; with no wrappers the default manager is
        // used.
        var entity = Wrappers.FirstOrDefault();
        if (entity == null) {
          return EntityManager.DefaultManager;
        } else {
          return entity.EntityManager;
        }
      }
      set {
        // Setting the same manager is accepted so callers can assign it unconditionally; any other
        // value throws.
        if (EntityManager == value) return;
        throw new NotSupportedException("EntityRelationQueries do not support the ability to set an EntityManager");
      }
    }

    internal List<EntityWrapper> Wrappers { get; private set; }

    public IEnumerable<Object> Entities {
      get { return Wrappers.Select(w => w.Entity); }
    }
    
    public EntityRelationLink RelationLink { get; private set; }
    
    public System.Type QueryableType {
      get {
        return RelationLink.ToRole.EntityType;
      }
    }

    public Type ElementType {
      get {
        return RelationLink.ToRole.EntityType;
      }
    }
    
    public QueryStrategy QueryStrategy { get; set; }
    
    public int CommandTimeout { get; set; }
    
    public Object Tag { get; set; }

    public IEntityFinder CreateFinder(EntityManager entityManager) {
      return new EntityRelationFinder(entityManager, this);
    }

    public bool InQueryCache(QueryCache queryCache) {
      // True only when every source has the relation loaded; an empty Wrappers list yields true.
      return Wrappers.All(e => e.ReferenceManager.Get(this.RelationLink).IsLoaded);
    }

    public void AddToQueryCache(QueryCache queryCache) {
      // Marks every source's relation as loaded, so a later Optimized find skips fetching them.
      Wrappers.ForEach(e => e.ReferenceManager.Get(this.RelationLink).IsLoaded = true);
    }
  }
}
