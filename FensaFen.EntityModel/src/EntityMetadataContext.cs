/*
 * Carries the entity type, names and property list that the context-taking EntityMetadata
 * constructor reads; an empty DataSourceKeyName makes that constructor search for one by container
 * name.
 */
using System;
using System.Collections.Generic;

namespace FensaFen.EntityModel {
  internal class EntityMetadataContext {

    public EntityMetadataContext(Type entityType) {
      EntityType = entityType;
    }

    public Type EntityType {
      get;
      private set;
    }
    
    public String EntitySetName {
      get;
      set;
    }

    public string EntityContainerName {
      get;
      set;
    }

    public string DataSourceKeyName {
      get;
      set;
    }

    public List<EntityProperty> EntityProperties {
      get;
      set;
    }

  }
}
