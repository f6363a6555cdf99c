using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Runtime.Serialization;
using System.Security.Permissions;
using System.Text;
using FensaFen.Util;

namespace FensaFen.Persistence {
  /// <summary>
  /// Wrapper for any query that returns DynamicEntities.
  /// </summary>
  [Serializable]
  public sealed class DynamicEntityQuery : IEntityQuery, ISerializable {
    // inner query we are wrapping
    private IEntityQuery mQuery;

    /// <summary>
    /// Not serialized directly, because a runtime-built type cannot be resolved until its type info
    /// is rebuilt. It travels as an assembly-qualified name. It is restored only under WCF when the
    /// inner query implements IMakeDynamic; otherwise it stays null after deserialization.
    /// </summary>
    [NonSerialized]
    private Type mEntityType = null;

    /// <summary>
    /// Returns IEntityQuery that was wrapped
    /// </summary>
    public IEntityQuery InnerQuery {
      get { return mQuery; }
    }

    /// <summary>
    /// Gets the type of the underlying entity that is returned from 
    /// this query.
    /// </summary>
    public Type EntityType {
      // Read from the inner query rather than mEntityType, so it still works after deserialization
      // when mEntityType was not restored.
      get { return mQuery.EntityType; }
    }

    /// <summary>
    /// Returns QueryStrategy
    /// </summary>
    public QueryStrategy QueryStrategy {
      get { return mQuery.QueryStrategy; }
      set { mQuery.QueryStrategy = value; }
    }

    /// <summary>
    /// CommandTimeout
    /// </summary>
    public int CommandTimeout {
      get { return mQuery.CommandTimeout; }
      set { mQuery.CommandTimeout = value; }
    }

    /// <summary>
    /// Returns FindRowsResultMode
    /// </summary>
    public FindRowsResultMode FindRowsResultMode {
      get { return mQuery.FindRowsResultMode; }
    }

    /// <summary>
    /// If query is "dynamic", wraps it in a DynamicEntityQuery.
    /// </summary>
    public static IEntityQuery Adapt(IEntityQuery pQuery) {
      // A null query throws here. Non-dynamic queries come back unchanged, so callers must use the
      // returned query rather than assume a wrapper.
      if (typeof(DynamicEntity).IsAssignableFrom(pQuery.EntityType)) {
        return new DynamicEntityQuery(pQuery);
      } else {
        return pQuery;
      }
    }

    private DynamicEntityQuery(IEntityQuery pQuery) {
      mQuery = pQuery;
      mEntityType = mQuery.EntityType;
    }

    // serialization constructor
    private DynamicEntityQuery(SerializationInfo pInfo, StreamingContext pContext) {
      List<EntityTypeInfo> typeInfoList = (List<EntityTypeInfo>)pInfo.GetValue("typeInfoList", typeof(List<EntityTypeInfo>));
      string entityTypeName = pInfo.GetString("entityTypeName");

      mQuery = (IEntityQuery)pInfo.GetValue("mQuery", typeof(IEntityQuery));

      // The dynamic types must exist before the name below is resolved. Type.GetType with
      // throwOnError true throws if the type is not yet defined.
      DynamicEntityTypeBuilder.CreateTypes(typeInfoList);

      // we need to setup all the temp columns and parameters
      // note this code is only needed for WCF, not remoting
      if (FensaFenConfig.Instance.Remoting.CommunicationsTechnology == CommunicationsTechnology.WCF) {
        IMakeDynamic makeDynamic = mQuery as IMakeDynamic;
        if (makeDynamic != null) {
          mEntityType = Type.GetType(entityTypeName, true);
          makeDynamic.Reset(mEntityType);
        }
      }
    }

    #region ISerializable Members

    [SecurityPermissionAttribute(SecurityAction.Demand, SerializationFormatter = true)]
    void ISerializable.GetObjectData(SerializationInfo pInfo, StreamingContext pContext) {
      List<EntityTypeInfo> typeInfoList = new List<EntityTypeInfo>();
      // The only constructor used by Adapt wraps a dynamic type, so here the list holds one entry.
      // The receiver rebuilds types from it before resolving entityTypeName.
      Type entityType = mEntityType ?? mQuery.EntityType;
      if (typeof(DynamicEntity).IsAssignableFrom(entityType)) {
        EntityTypeInfo typeInfo = EntityTypeInfo.GetByType(entityType); ;
        typeInfoList.Add(typeInfo);
      } 

      typeInfoList.TrimExcess();

      string entityTypeName = entityType.AssemblyQualifiedName;

      pInfo.AddValue("typeInfoList", typeInfoList);
      pInfo.AddValue("entityTypeName", entityTypeName);
      pInfo.AddValue("mQuery", mQuery);
    }

    #endregion

    /// <summary>
    /// Under WCF the inner query is switched to a serializable form before writing. OnSerialized
    /// resets it to the entity type afterwards so this instance stays usable, so the two handlers
    /// must stay paired.
    /// </summary>
    [OnSerializing]
    void OnSerializing(StreamingContext context) {
      if (FensaFenConfig.Instance.Remoting.CommunicationsTechnology == CommunicationsTechnology.WCF) {
        IMakeDynamic makeDynamic = mQuery as IMakeDynamic;
        if (makeDynamic != null) {
          makeDynamic.MakeSerializable();
        }
      }
    }

    [OnSerialized]
    void OnSerialized(StreamingContext context) {
      if (FensaFenConfig.Instance.Remoting.CommunicationsTechnology == CommunicationsTechnology.WCF) {
        IMakeDynamic makeDynamic = mQuery as IMakeDynamic;
        if (makeDynamic != null) {
          makeDynamic.Reset(this.mEntityType);
        }
      }
    }

    #region overrides and interface impls

    /// <summary>
    /// Returns the DataRows returned from the query.
    /// </summary>
    /// <remarks>This method will execute against a cache
    /// if available, and will honor the configured QueryStrategy.</remarks>
    /// <param name="pPersistenceManager">The source PersistenceManager</param>
    /// <returns>DataRows</returns>
    public DataRow[] FindRows(PersistenceManager pPersistenceManager) {
      return mQuery.FindRows(pPersistenceManager);
    }

    /// <summary>
    /// Fetches the rows that satisfy this EntityQuery
    /// </summary>
    public void Fetch(DataSet pDataSet, IDataSourceKey pDataSourceKey) {
      mQuery.Fetch(pDataSet, pDataSourceKey);
    }

    /// <summary>
    /// Fetches the rows that satisfy this EntityQuery
    /// </summary>
    /// <param name="pDataSet">Data set to fetch into</param>
    /// <param name="pDataSourceKey">Data source key</param>
    /// <param name="pWebSession">WebSession</param>
    public void Fetch(DataSet pDataSet, IDataSourceKey pDataSourceKey, Garvinex.Server.SessionManagement.Session pWebSession) {
      mQuery.Fetch(pDataSet, pDataSourceKey, pWebSession);
    }

    /// <summary>
    /// Return true if the query is cached in the given query cache.
    /// </summary>
    public bool InQueryCache(QueryCache pQueryCache) {
      return mQuery.InQueryCache(pQueryCache);
    }

    /// <summary>
    /// Add to query cache
    /// </summary>
    public void AddToQueryCache(QueryCache pQueryCache) {
      mQuery.AddToQueryCache(pQueryCache);
    }
    #endregion
  }
}
