using System;
using System.Linq;
using FensaFen.Core;
using System.Runtime.Serialization;

namespace FensaFen.EntityModel {
  /// <summary>
  /// A Read-only class representing a collection of strategies that control the behavior of
  /// EntityQuery execution against an EntityManager. 
  /// </summary>
  [DataContract]
  public class QueryStrategy  {

    private FetchStrategy _fetchStrategy;
    private MergeStrategy _mergeStrategy;
    private QueryInversionMode _inversionMode;
    private TransactionSettings _transactionSettings;
    private EntityReferenceStrategy _referenceStrategy;
    private CacheQueryOptions _cacheQueryOptions;

    /// <summary>
    /// Constructor for QueryStrategy.
    /// </summary>
    /// <remarks>
    /// This constructor passes on to other constructors default values for the 
    /// other properties and can be used as a summary of those default values.
    /// </remarks>
    /// <param name="fetchStrategy">What sort of access to underlying data the query should use.</param>
    /// <param name="mergeStrategy">How results returned from a query should be merged into the EntityManager.</param>
    public QueryStrategy(FetchStrategy fetchStrategy, MergeStrategy mergeStrategy) 
      : this(fetchStrategy, mergeStrategy, QueryInversionMode.Try, TransactionSettings.Default, CacheQueryOptions.Default) {
    }

    /// <summary>
    /// Constructor for QueryStrategy.
    /// </summary>
    /// <param name="fetchStrategy">What sort of access to underlying data the query should use.</param>
    /// <param name="mergeStrategy">How results returned from a query should be merged into the EntityManager.</param>
    /// <param name="inversionMode">Whether to prefer a query inversion strategy.</param>
    public QueryStrategy(FetchStrategy fetchStrategy, MergeStrategy mergeStrategy, QueryInversionMode inversionMode) 
      : this(fetchStrategy, mergeStrategy, inversionMode, TransactionSettings.Default, CacheQueryOptions.Default) {
    }

    /// <summary>
    /// Constructor for QueryStrategy.
    /// </summary>
    /// <param name="fetchStrategy">What sort of access to underlying data the query should use.</param>
    /// <param name="mergeStrategy">How results returned from a query should be merged into the EntityManager.</param>
    /// <param name="inversionMode">Whether to prefer a query inversion strategy.</param>
    /// <param name="transactionSettings">How to wrap queries in transactions.</param>
    /// <param name="cacheQueryOptions">How query results should be stored in the QueryCacheManager</param>
    public QueryStrategy(FetchStrategy fetchStrategy, MergeStrategy mergeStrategy, QueryInversionMode inversionMode, 
      TransactionSettings transactionSettings, CacheQueryOptions cacheQueryOptions) {

      // NotApplicable is allowed only with CacheOnly, since only a cache-only fetch has nothing to
      // merge.
      if ((fetchStrategy != FetchStrategy.CacheOnly) && (mergeStrategy == MergeStrategy.NotApplicable)) {
        throw new ArgumentException("MergeStrategy.NotApplicable can only be used with FetchStrategy.CacheOnly");
      }

      if (transactionSettings == null) throw new ArgumentNullException("transactionSettings", "TransactionSettings may not be null");
      if (cacheQueryOptions == null) throw new ArgumentNullException("cacheQueryOptions", "CacheQueryOptions may not be null");

      this._fetchStrategy = fetchStrategy;
      this._mergeStrategy = mergeStrategy;
      this._inversionMode = inversionMode;
      this._transactionSettings = transactionSettings;
      this._cacheQueryOptions = cacheQueryOptions;
    }

    /// <summary>
    /// Constructor for QueryStrategy.
    /// </summary>
    /// <param name="queryStrategy">Another QueryStrategy</param>
    /// <param name="transactionSettings">How to wrap queries in transactions</param>
    /// <param name="cacheQueryOptions">How results should be stored in the QueryCache</param>
    public QueryStrategy (QueryStrategy queryStrategy, TransactionSettings transactionSettings, CacheQueryOptions cacheQueryOptions = null) {
      _fetchStrategy = queryStrategy._fetchStrategy;
      _mergeStrategy = queryStrategy._mergeStrategy;
      _inversionMode = queryStrategy._inversionMode;
      _transactionSettings = transactionSettings;
      _cacheQueryOptions = cacheQueryOptions == null ? CacheQueryOptions.Default : cacheQueryOptions;
    }

    /// <summary>
    /// Strategy indicating whether data should be fetched from the server.
    /// </summary>
    [DataMember]
    public FetchStrategy FetchStrategy {
      get {
          return _fetchStrategy;
      }
      internal set {
        _fetchStrategy = value;
      }
    }


    /// <summary>
    /// Strategy controlling how new data integrated into the EntityManager.
    /// </summary>
    [DataMember]
    public MergeStrategy MergeStrategy {
      get {
          return _mergeStrategy;
      }
      internal set {
        _mergeStrategy = value;
      }
    }


    /// <summary>
    /// Returns the QueryInversionMode in the query strategy.
    /// </summary>
    [DataMember]
    public QueryInversionMode InversionMode {
      get {
          return _inversionMode;
      }
      internal set {
        _inversionMode = value;
      }
    }

    /// <summary>
    /// Returns the TransactionSetting in the query strategy.
    /// </summary>
    [DataMember]
    public TransactionSettings TransactionSettings {
      get {
          return _transactionSettings;
      }
      internal set {
        _transactionSettings = value;
      }
    }

    /// <summary>
    /// Returns the CacheQueryOptions in the query strategy.
    /// </summary>
    [DataMember]
    public CacheQueryOptions CacheQueryOptions {
      get {
          return _cacheQueryOptions;
      }
      internal set {
        _cacheQueryOptions = value;
      }
    }

    /// <summary>
    /// Returns the EntityReferenceStrategy used for related entities that are fetched using this QueryStrategy.
    /// </summary>
    public EntityReferenceStrategy EntityReferenceStrategy {
      get {
        // Built lazily and cached; CacheOnly strategies never load references, while other
        // strategies load them lazily with the same merge strategy.
        if (_referenceStrategy == null) {
          if (FetchStrategy == FetchStrategy.CacheOnly) {
            _referenceStrategy = EntityReferenceStrategy.NoLoad;
          } else {
            _referenceStrategy = new EntityReferenceStrategy(EntityReferenceLoadStrategy.Lazy, MergeStrategy);
          }
        }
        return _referenceStrategy;
      }
    }

    /// <summary>
    /// Returns a new QueryStrategy based on this one but with the specified QueryInversionMode.
    /// </summary>
    /// <param name="inversionMode">The new QueryInversionMode</param>
    public QueryStrategy With(QueryInversionMode inversionMode) {
      // The With methods return new instances rather than mutating this one, so the shared static
      // strategies below stay unchanged.
      return new QueryStrategy(FetchStrategy, MergeStrategy, inversionMode, TransactionSettings, CacheQueryOptions);
    }

    /// <summary>
    /// Returns a new QueryStrategy based on this one but with the specified MergeStrategy.
    /// </summary>
    /// <param name="mergeStrategy">The new MergeStrategy</param>
    public QueryStrategy With(MergeStrategy mergeStrategy) {
      return new QueryStrategy(FetchStrategy, mergeStrategy, InversionMode, TransactionSettings, CacheQueryOptions);
    }

    /// <summary>
    /// Returns a new QueryStrategy based on this one but with the specified FetchStrategy.
    /// </summary>
    /// <param name="fetchStrategy">The new FetchStrategy</param>
    public QueryStrategy With(FetchStrategy fetchStrategy) {
      return new QueryStrategy(fetchStrategy, MergeStrategy, InversionMode, TransactionSettings, CacheQueryOptions);
    }

    /// <summary>
    /// Returns a new QueryStrategy based on this one but with the specified TransactionSetting.
    /// </summary>
    /// <param name="transactionSettings">The new TransactionSetting</param>
    public QueryStrategy With(TransactionSettings transactionSettings) {
      return new QueryStrategy(FetchStrategy, MergeStrategy, InversionMode, transactionSettings, CacheQueryOptions);
    }

    /// <summary>
    /// Returns a new QueryStrategy based on this one but with the specified CacheQueryOption.
    /// </summary>
    /// <param name="cacheQueryOptions">The new CacheQueryOption</param>
    public QueryStrategy With(CacheQueryOptions cacheQueryOptions) {
      return new QueryStrategy(FetchStrategy, MergeStrategy, InversionMode, TransactionSettings, cacheQueryOptions);
    }

    /// <summary>
    /// Two QueryStrategys are considered equal if they have the same FetchStrategy, MergeStrategy,
    /// InversionMode, TransactionSettings and CacheQueryOptions.
    /// </summary>
    public override bool Equals(object pObject) {
      if (pObject == null) return false;

      var key2 = pObject as QueryStrategy;
      if (key2 == null) return false;

      // TransactionSettings and CacheQueryOptions are compared with Object.Equals, so their own
      // equality definitions apply.
      return key2.FetchStrategy == FetchStrategy && key2.MergeStrategy == MergeStrategy && key2.InversionMode == InversionMode
        && Object.Equals(key2.TransactionSettings, TransactionSettings) && Object.Equals(key2.CacheQueryOptions, CacheQueryOptions);
    }

    /// <summary>
    /// Two QueryStrategys are considered equal if they have the same FetchStrategy, MergeStrategy,
    /// InversionMode, TransactionSettings and CacheQueryOptions.
    /// </summary>
    public static bool operator ==(QueryStrategy x, QueryStrategy y) {
      // Two nulls are equal; null against a non-null is not.
      if ((object)x == null) return null == (object)y;
      return x.Equals(y);
    }

    /// <summary>
    /// Two QueryStrategys are considered not equal if they are not equal according to the == operator.
    /// </summary>
    public static bool operator !=(QueryStrategy x, QueryStrategy y) {
      return !(x == y);
    }

    /// <summary>
    /// Returns a hash code for the key generated by calculating the xor of the 
    /// hash codes of the MergeStrategy, FetchStrategy, InversionMode, TransactionSettings and CacheQueryOptions.
    /// </summary>
    public override int GetHashCode() {
      // XOR of the parts: strategies with the same parts hash alike, as Equals needs.
      // TransactionSettings must be non-null or this throws.
      return (int)MergeStrategy ^ (int)FetchStrategy ^ (int)InversionMode ^ TransactionSettings.GetHashCode() 
        ^ (this.CacheQueryOptions == null ? 0 : this.CacheQueryOptions.GetHashCode());
    }

    /// <summary>
    /// Returns a QueryStrategy whose FetchStrategy is DataSourceOnly, whose MergeStrategy is OverwriteChanges and whose
    /// QueryInversionMode is Off.
    /// </summary>
    public static QueryStrategy DataSourceOnly = 
      new QueryStrategy(FetchStrategy.DataSourceOnly, MergeStrategy.OverwriteChanges, QueryInversionMode.Off); 

    /// <summary>
    /// Returns a QueryStrategy whose FetchStrategy is DataSourceOnly and whose MergeStrategy is OverwriteChanges.
    /// </summary>
    public static QueryStrategy DataSourceOnlyWithInversion =
      DataSourceOnly.With(QueryInversionMode.On);

    /// <summary>
    /// Returns a QueryStrategy whose FetchStrategy is DataSourceThenCache and whose MergeStrategy is OverwriteChanges.
    /// </summary>
    public static QueryStrategy DataSourceThenCache =
      new QueryStrategy(FetchStrategy.DataSourceThenCache, MergeStrategy.OverwriteChanges, QueryInversionMode.Try); 

    /// <summary>
    /// Returns a QueryStrategy whose FetchStrategy is Optimized and whose MergeStrategy is PreserveChanges.
    /// </summary>
    public static QueryStrategy Normal =
      new QueryStrategy(FetchStrategy.Optimized, MergeStrategy.PreserveChanges, QueryInversionMode.Try); 

    /// <summary>
    /// Returns a QueryStrategy whose FetchStrategy is CacheOnly, whose MergeStrategy is NotApplicable and whose
    /// QueryInversionMode is Off
    /// </summary>
    public static QueryStrategy CacheOnly =
      new QueryStrategy(FetchStrategy.CacheOnly, MergeStrategy.NotApplicable, QueryInversionMode.Off); 
  }
}
