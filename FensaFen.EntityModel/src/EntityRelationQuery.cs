/*
 * Describes a query for the entities reached from one or more source entities through a relation
 * link, and creates the EntityRelationFinder that runs it. Its element type is the link's
 * target-role type, and its manager comes from the first source wrapper. Query cache state is kept
 * on each wrapper's reference for the link, not in the QueryCache passed in.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

using FensaFen.Core;
using System.ServiceModel;

namespace FensaFen.EntityModel {
  public class EntityRelationQuery : IUntypedEntityQuery, ISupportsQueryCache {

    public EntityRelationQuery(EntityRelationQuery query) {
      // The copy shares the same Wrappers list object as the original.
      Wrappers = query.Wrappers;
      RelationLink = query.RelationLink;
      QueryStrategy = query.QueryStrategy;
      CommandTimeout = query.CommandTimeout;
    }

    /// <summary>
    /// QueryStrategy and CommandTimeout keep their default values in the constructors that do not
    /// copy.
    /// </summary>
    public EntityRelationQuery(object entity, EntityRelationLink relationLink) {
      Wrappers = new List<EntityAspect>();
      Wrappers.Add(EntityAspect.Wrap(entity));
      RelationLink = relationLink;
    }

    public EntityRelationQuery(IEnumerable entities, EntityRelationLink relationLink) {
      Wrappers = EntityAspect.WrapAll(entities).ToList();
      RelationLink = relationLink;
    }

    internal EntityRelationQuery(EntityAspect wrapper, EntityRelationLink relationLink) {
      Wrappers = new List<EntityAspect>();
      Wrappers.Add(wrapper);
      RelationLink = relationLink;
    }

    #region IEntityQuery Members
    public object Clone() {
      return new EntityRelationQuery(this);
    }

    public EntityManager EntityManager {
      get {
        var wrapper = Wrappers.FirstOrDefault();
        // With no wrappers the default manager is returned.
        if (wrapper == null) {
          return EntityManager.DefaultManager;
        } else {
          return wrapper.InternalEntityManager;
        }
      }
      set {
        // Setting the manager the query already uses is allowed; any other value throws.
        if (EntityManager == value) return;
        throw new NotSupportedException("EntityRelationQueries do not support the ability to set an EntityManager");
      }
    }

    internal List<EntityAspect> Wrappers { get; private set; }

    public IEnumerable<Object> Entities {
      get { return Wrappers.Select(w => w.Entity); }
    }

    public EntityRelationLink RelationLink { get; private set; }

    public Type QueryableType {
      get { return RelationLink.ToRole.EntityType; }
    }

    public Type ElementType {
      get { return RelationLink.ToRole.EntityType; }
    }

    public QueryStrategy QueryStrategy { get; set; }

    public int CommandTimeout { get; set; }

    public object Tag { get; set; }

    #endregion

    #region IEntityFinderStrategy Members

    public IEntityFinder CreateFinder(EntityManager entityManager) {
      return new EntityRelationFinder(entityManager, this);
    }
    #endregion
    
    #region ISupportsQueryCache Members

    public bool InQueryCache(QueryCache queryCache) {
      // Returns true for an empty wrapper list, since All holds over no elements.
      return Wrappers.All(e => e.ReferenceManager.Get(RelationLink).IsLoaded);
    }

    public void AddToQueryCache(QueryCache queryCache) {
      Wrappers.ForEach(e => e.ReferenceManager.Get(RelationLink).IsLoaded = true);
    }

    #endregion

  }
}
