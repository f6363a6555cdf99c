using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace FensaFen.EntityModel
{
  /// <summary>
  /// Contains all the <see cref="IDataBlock" /> instances returned from an <see cref="EntityServer" /> query. 
  /// </summary>
  [DataContract]
  public class DataQueryResultCollection
  {
    /// <summary>
    /// Initializes a new instance of the <see cref="DataQueryResultCollection"/> class.
    /// </summary>
    /// <param name="result">The result.</param>
    public DataQueryResultCollection(DataQueryResult result) : this(result, new QueryInfo()) { }
    
    /// <summary>
    /// Initializes a new instance of the <see cref="DataQueryResultCollection"/> class.
    /// </summary>
    /// <param name="result">The result.</param>
    /// <param name="queryInfo">The query info.</param>
    public DataQueryResultCollection(DataQueryResult result, QueryInfo queryInfo)
    {
      // A null queryInfo is replaced so QueryInfo is never null after construction; a null result
      // is still added as an element.
      if (queryInfo == null) queryInfo = new QueryInfo();
      Results = new List<DataQueryResult>();
      Results.Add(result);
      QueryInfo = queryInfo;
    }

    /// <summary>
    /// Gets or sets the results.
    /// </summary>
    /// <value>The results.</value>
    [DataMember]
    public List<DataQueryResult> Results { get; set; }

    /// <summary>
    /// Gets or sets the query parameters.
    /// </summary>
    /// <value>The query parameters.</value>
    [DataMember]
    public List<QueryParameter> QueryParameters { get; set; }
 
    /// <summary>
    /// Gets the entities.
    /// </summary>
    /// <returns></returns>
    public IEnumerable<Object> GetEntities()
    {
       // Deferred; each result's blocks are only walked when the sequence is enumerated.
       return Results.SelectMany(r => r.GetEntities());
    }

    /// <summary>
    /// Gets or sets information about the query.
    /// </summary>
    /// <value>The query info.</value>
    [DataMember]
    public QueryInfo QueryInfo { get; set; }
  }

  /// <summary>
  /// An instance of the object returned from an EntityServer query. 
  /// </summary>
  [KnownType(typeof(EntitiesDataBlock))]
  [KnownType(typeof(TuplesDataBlock))]
  [KnownType(typeof(PassthruDataBlock))]
  [KnownType(typeof(TupleDataBlock))]
  [KnownType(typeof(PrimitivesDataBlock))]
  [KnownType(typeof(PrimitiveDataBlock))]
  [DataContract]
  [KnownType(typeof(EntityDataBlock))]
  [KnownType(typeof(ListDataBlock))]
  [KnownType(typeof(GroupDataBlock))]
  public class DataQueryResult
  {
    /// <summary>
    /// Initializes a new instance of the <see cref="DataQueryResult"/> class.
    /// </summary>
    /// <param name="dataBlock">The data block.</param>
    public DataQueryResult(IDataBlock dataBlock)
    {
      DataBlock = dataBlock;
    }

    /// <summary>
    /// Gets or sets the data block.
    /// </summary>
    /// <value>The list of data blocks.</value>
    [DataMember]
    public IDataBlock DataBlock { get; set; }
  
    /// <summary>
    /// Returns a list of all the entities in the query.
    /// </summary>
    /// <returns></returns>
    public IEnumerable<Object> GetEntities()
    {
      // Only blocks implementing IEntityDataBlock contribute; primitive and tuple blocks yield
      // nothing. A null DataBlock throws when enumerated.
      return DataBlock.GetDataBlocks().OfType<IEntityDataBlock>().SelectMany(b => b.GetEntities());
    }
  }

  /// <summary>
  /// Contains information about the query and whether or not it can be cached or merged.
  /// </summary>
  [DataContract]
  public class QueryInfo
  {
    QueryClassification _queryClassification;

    /// <summary>
    /// Initializes a new instance of the <see cref="QueryInfo"/> class.
    /// </summary>
    public QueryInfo() : this (QueryClassification.Mergeable) { }

    /// <summary>
    /// Initializes a new instance of the <see cref="QueryInfo"/> class.
    /// </summary>
    /// <param name="classification">The classification.</param>
    public QueryInfo(QueryClassification classification)
    {
      QueryClassification = classification;
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="QueryInfo"/> class.
    /// </summary>
    /// <param name="isMergeable">if set to <c>true</c> [is mergable].</param>
    /// <param name="isQueryCachable">if set to <c>true</c> [is cachable].</param>
    /// <remarks>
    /// Implementing ghosting requires mergeable since a ghosted entity 
    /// is replaced by the prior entity already loaded into the Cache.
    /// </remarks>
    public QueryInfo(bool isMergeable, bool isQueryCachable, bool isGhostable)
    {
      // NotMergeable is assigned alone and no other flags are combined with it.
      if (!isMergeable)
      {
        QueryClassification = QueryClassification.NotMergeable;
      }
      else if (!isQueryCachable)
      {
        QueryClassification = QueryClassification.Mergeable;
      }
      else if (!isGhostable)
      {
        QueryClassification = QueryClassification.Mergeable | QueryClassification.QueryCacheable;
      }
      else
      {
        QueryClassification = QueryClassification.Mergeable | QueryClassification.QueryCacheable | QueryClassification.Ghostable;
      }
    }

    /// <summary>
    /// Values that represent the query classification.
    /// </summary>
    [DataMember]
    public QueryClassification QueryClassification {
      get { return _queryClassification; }
      set { _queryClassification = value; }
    }

    /// <summary>
    /// Tests the single bit, so combined values such as Mergeable | QueryCacheable report true.
    /// </summary>
    public bool IsQueryMergeable
    {
      get { return (QueryClassification & EntityModel.QueryClassification.Mergeable) > 0; }
    }

    public bool IsQueryCacheable
    {
      get { return (QueryClassification & EntityModel.QueryClassification.QueryCacheable) > 0; }
    }

    public bool IsQueryGhostable
    {
      get { return (QueryClassification & EntityModel.QueryClassification.Ghostable) > 0; }
    }
  }
}
