using System;
using System.Linq.Expressions;
using System.Runtime.Serialization;
using System.Security.Principal;
using System.ServiceModel;
using System.Diagnostics.CodeAnalysis;
using FensaFen.Core;
using FensaFen.Validation;

namespace FensaFen.EntityModel {
  /// <summary>
  /// Describes the strategy to use when performing a Query.
  /// </summary>
  [DataContract]
  public class QueryStrategy {
    #region Static singletons

    #region Query strategies

    /// <summary>
    /// <see cref="FetchStrategy"/> of DataSourceOnly and <see cref="MergeStrategy"/> of OverwriteChanges;
    /// <see cref="QueryInversionMode"/> is set to Off.
    /// </summary>
    public static QueryStrategy DataSourceOnly =
      new QueryStrategy(FetchStrategy.DataSourceOnly, MergeStrategy.OverwriteChanges, QueryInversionMode.Off);

    /// <summary>
    /// <see cref="FetchStrategy"/> of DataSourceOnly, <see cref="MergeStrategy"/> of OverwriteChanges; and
    /// <see cref="QueryInversionMode"/> is set to On which overrides any <see cref="EntityRelationRole"/> that is
    /// configured for Server inversion on the source entity type.
    /// </summary>
    public static QueryStrategy DataSourceOnlyWithInversion =
      DataSourceOnly.With(QueryInversionMode.On);

    /// <summary>
    /// <see cref="FetchStrategy"/> of DataSourceThenCache and <see cref="MergeStrategy"/> of OverwriteChanges;
    /// <see cref="QueryInversionMode"/> is set to Try.
    /// </summary>
    public static QueryStrategy DataSourceThenCache =
      new QueryStrategy(FetchStrategy.DataSourceThenCache, MergeStrategy.OverwriteChanges, QueryInversionMode.Try);

    /// <summary>
    /// <see cref="FetchStrategy"/> of Optimized and <see cref="MergeStrategy"/> of PreserveChanges;
    /// <see cref="QueryInversionMode"/> is set to Try.
    /// </summary>
    public static QueryStrategy Normal =
      new QueryStrategy(FetchStrategy.Optimized, MergeStrategy.PreserveChanges, QueryInversionMode.Try);

    /// <summary>
    /// <see cref="FetchStrategy"/> of CacheOnly and <see cref="MergeStrategy"/> of NotApplicable;
    /// <see cref="QueryInversionMode"/> is set to Off.
    /// </summary>
    public static QueryStrategy CacheOnly =
      new QueryStrategy(FetchStrategy.CacheOnly, MergeStrategy.NotApplicable, QueryInversionMode.Off);

    #endregion

    #endregion

    /// <summary>
    /// Creates a new instance of a QueryStrategy object.
    /// </summary>
    /// <param name="fetchStrategy">Where the query should fetch data from.</param>
    /// <param name="mergeStrategy">How data, once fetched from <see cref="DataService"/>, should be merged into the cache. Always use NotApplicable with CacheOnly.</param>
    public QueryStrategy(FetchStrategy fetchStrategy, MergeStrategy mergeStrategy) :
      this(fetchStrategy, mergeStrategy, QueryInversionMode.Try, TransactionSettings.Default, CacheQueryOptions.Default) {
    }

    /// <summary>
    /// Creates a new instance of a QueryStrategy object.
    /// </summary>
    /// <param name="fetchStrategy">Where the query should fetch data from.</param>
    /// <param name="mergeStrategy">How data, once fetched from <see cref="DataService"/>, should be merged into the cache. Always use NotApplicable with CacheOnly.</param>
    /// <param name="inversionMode">When querying on a parent object type, how to inject a
    /// a limiting query against child object type</param>
    public QueryStrategy(FetchStrategy fetchStrategy, MergeStrategy mergeStrategy, QueryInversionMode inversionMode) :
      this(fetchStrategy, mergeStrategy, inversionMode, TransactionSettings.Default, CacheQueryOptions.Default) {
    }

    /// <summary>
    /// Creates a new instance of QueryStrategy.
    /// </summary>
    /// <param name="fetchStrategy">Where the query should fetch data from.</param>
    /// <param name="mergeStrategy">How data, once fetched from <see cref="DataService"/>, should be merged into the cache. Always use NotApplicable with CacheOnly.</param>
    /// <param name="inversionMode">When querying on a parent object type, how to inject a
    /// a limiting query against child object type.</param>
    /// <param name="transactionSettings">How database transactions are handled by the <see cref="IEntityManager"/>.</param>
    /// <param name="cacheQueryOptions">Specify how caching is done for this query.</param>
    public QueryStrategy(FetchStrategy fetchStrategy, MergeStrategy mergeStrategy, QueryInversionMode inversionMode,
      TransactionSettings transactionSettings, CacheQueryOptions cacheQueryOptions) {

      // NotApplicable is valid only with CacheOnly, since nothing is fetched and so nothing is
      // merged; CacheOnly itself accepts any merge strategy.
      if (fetchStrategy != FetchStrategy.CacheOnly && mergeStrategy == MergeStrategy.NotApplicable) {
        throw new ArgumentException("MergeStrategy.NotApplicable can only be used with FetchStrategy.CacheOnly");
      }

      // Null settings are rejected here, so instances built by this constructor always hash and
      // compare without null checks on them.
      if (transactionSettings == null) {
        throw new ArgumentNullException("transactionSettings", "TransactionSettings may not be null");
      }

      if (cacheQueryOptions == null) {
        throw new ArgumentNullException("cacheQueryOptions", "CacheQueryOptions may not be null");
      }

      _fetchStrategy = fetchStrategy;
      _mergeStrategy = mergeStrategy;
      _inversionMode = inversionMode;
      _transactionSettings = transactionSettings;
      _cacheQueryOptions = cacheQueryOptions;

    }

    /// <summary>
    /// Constructs a QueryStrategy from an existing one, specifying <see cref="TransactionSettings" /> overrides.
    /// </summary>
    /// <param name="queryStrategy">Existing instance</param>
    /// <param name="transactionSettings">Transaction settings to use for this query</param>
    /// <param name="cacheQueryOptions">Cache query options to use for this query</param>
    public QueryStrategy(QueryStrategy queryStrategy, TransactionSettings transactionSettings, CacheQueryOptions cacheQueryOptions = null) {
      // This copy constructor runs no validation.
      _fetchStrategy = queryStrategy._fetchStrategy;
      _mergeStrategy = queryStrategy._mergeStrategy;
      _inversionMode = queryStrategy._inversionMode;
      // TransactionSettings is not checked for null here, unlike the main constructor; GetHashCode
      // would then throw.
      _transactionSettings = transactionSettings;
      if (cacheQueryOptions == null) {
        // A null argument falls back to the default cache options, not to those of the source
        // strategy.
        _cacheQueryOptions = CacheQueryOptions.Default;
      } else {
        _cacheQueryOptions = cacheQueryOptions;
      }
    }
    /// <summary>
    /// Where the query should fetch data from.
    /// </summary>
    [DataMember]
    public FetchStrategy FetchStrategy {
      get { return _fetchStrategy; }
      // Internal setters exist for deserialization and skip the constructor checks.
      internal set { _fetchStrategy = value; }
    }
    private FetchStrategy _fetchStrategy;

    /// <summary>
    /// How data, once fetched from <see cref="DataService"/>, should be merged into the cache.
    /// </summary>
    [DataMember]
    public MergeStrategy MergeStrategy {
      get { return _mergeStrategy; }
      internal set { _mergeStrategy = value; }
    }
    private MergeStrategy _mergeStrategy;

    /// <summary>
    /// When querying on a parent object type, how to inject a
    /// a limiting query against child object type.
    /// </summary>
    [DataMember]
    public QueryInversionMode InversionMode {
      get { return _inversionMode; }
      internal set { _inversionMode = value; }
    }
    private QueryInversionMode _inversionMode;

    /// <summary>
    /// How database transactions are handled by the <see cref="IEntityManager"/>.
    /// </summary>
    [DataMember]
    public TransactionSettings TransactionSettings {
      get { return _transactionSettings; }
      internal set { _transactionSettings = value; }
    }
    private TransactionSettings _transactionSettings;

    /// <summary>
    /// Specify how caching is done for this query.
    /// </summary>
    [DataMember]
    public CacheQueryOptions CacheQueryOptions {
      get { return _cacheQueryOptions; }
      internal set { _cacheQueryOptions = value; }
    }
    private CacheQueryOptions _cacheQueryOptions;

    /// <summary>
    /// How the related Entity references should be loaded when fetching objects.
    /// </summary>
    public EntityReferenceStrategy EntityReferenceStrategy {
      get {
        // Computed lazily and cached; changing FetchStrategy or MergeStrategy later through the
        // internal setters does not refresh it.
        if (_referenceStrategy == null) {
          if (FetchStrategy == FetchStrategy.CacheOnly) {
            // Cache-only queries never go to the data source, so related entities are not loaded.
            _referenceStrategy = EntityReferenceStrategy.NoLoad;
          } else {
            // Otherwise related entities load lazily, merging with the same strategy as the query.
            _referenceStrategy = new EntityReferenceStrategy(EntityReferenceLoadStrategy.Lazy, MergeStrategy);
          }
        }
        return _referenceStrategy;
      }
    }
    private EntityReferenceStrategy _referenceStrategy;

    /// <summary>
    /// Creates a new instance of QueryStrategy, but which differs from this instance
    /// only by having a new <see cref="InversionMode"/>.
    /// </summary>
    /// <param name="inversionMode"><see cref="QueryInversionMode"/></param>
    /// <returns>A New QueryStrategy instance</returns>
    public QueryStrategy With(QueryInversionMode inversionMode) {
      // Each With call goes through the validating constructor, so an invalid combination such as
      // Optimized with NotApplicable throws here.
      return new QueryStrategy(FetchStrategy, MergeStrategy, inversionMode, TransactionSettings, CacheQueryOptions);
    }

    /// <summary>
    /// Creates a new instance of QueryStrategy, but which differs from this instance
    /// only by having a new <see cref="MergeStrategy"/>.
    /// </summary>
    /// <param name="mergeStrategy"><see cref="MergeStrategy"/></param>
    /// <returns>A New QueryStrategy instance</returns>
    public QueryStrategy With(MergeStrategy mergeStrategy) {
      return new QueryStrategy(FetchStrategy, mergeStrategy, InversionMode, TransactionSettings, CacheQueryOptions);
    }

    /// <summary>
    /// Creates a new instance of QueryStrategy, but which differs from this instance
    /// only by having a new <see cref="FetchStrategy"/>.
    /// </summary>
    /// <param name="fetchStrategy"><see cref="FetchStrategy"/></param>
    /// <returns>A New QueryStrategy instance</returns>
    public QueryStrategy With(FetchStrategy fetchStrategy) {
      return new QueryStrategy(fetchStrategy, MergeStrategy, InversionMode, TransactionSettings, CacheQueryOptions);
    }

    /// <summary>
    /// Creates a new instance of QueryStrategy, but which differs from this instance
    /// only by having a new <see cref="TransactionSettings"/>.
    /// </summary>
    /// <param name="transactionSettings"><see cref="TransactionSettings"/></param>
    /// <returns>A New QueryStrategy instance</returns>
    public QueryStrategy With(TransactionSettings transactionSettings) {
      return new QueryStrategy(FetchStrategy, MergeStrategy, InversionMode, transactionSettings, CacheQueryOptions);
    }

    /// <summary>
    /// Creates a new instance of QueryStragey, but which differs from this instance
    /// only however the new <see cref="CacheQueryOptions"/> value.
    /// </summary>
    /// <param name="cacheQueryOptions"><see cref="CacheQueryOptions"/></param>
    /// <returns>A Neww QueryStrategy instance</returns>
    public QueryStrategy With(CacheQueryOptions cacheQueryOptions) {
      return new QueryStrategy(FetchStrategy, MergeStrategy, InversionMode, TransactionSettings, cacheQueryOptions);
    }

    /// <summary>
    /// Determines whether one QueryStrategy is equal to another.
    /// </summary>
    /// <param name="pObject">The QueryStrategy to compare to this QueryStrategy.</param>
    /// <returns>
    /// true if the QueryStrategies have the same FetchStrategy, MergeStrategy, QueryInversionMode,
    /// TransactionSetting, and CacheQueryOptions values.
    /// </returns>
    public override bool Equals(object pObject) {
      if (pObject == null) { return false; }
      QueryStrategy queryStrategy = pObject as QueryStrategy;
      if (queryStrategy == null) { return false; }
      // Settings and options are compared with object.Equals, so their own Equals decides and two
      // nulls count as equal.
      return queryStrategy.FetchStrategy == FetchStrategy
        && queryStrategy.MergeStrategy == MergeStrategy
        && queryStrategy.InversionMode == InversionMode
        && object.Equals(queryStrategy.TransactionSettings, TransactionSettings)
        && object.Equals(queryStrategy.CacheQueryOptions, CacheQueryOptions);
    }

    /// <summary>
    /// Determines whether one QueryStrategy is equal to another.
    /// </summary>
    /// <param name="x">A QueryStrategy</param>
    /// <param name="y">A QueryStrategy</param>
    /// <returns>
    /// true if the QueryStrategies have the same FetchStrategy, MergeStrategy, QueryInversionMode,
    /// TransactionSetting, and CacheQueryOptions values.
    /// </returns>
    public static bool operator ==(QueryStrategy x, QueryStrategy y) {
      // The cast avoids calling this operator again and recursing; null equals only null.
      if (((object)x) == null) {
        return null == (object)y;
      }

      return x.Equals(y);
    }

    /// <summary>
    /// Determines whether one QueryStrategy is NOT equal to another.
    /// </summary>
    /// <param name="x">A QueryStrategy</param>
    /// <param name="y">A QueryStrategy</param>
    /// <returns>
    /// true if the QueryStrategies have different FetchStrategy, MergeStrategy, QueryInversionMode,
    /// TransactionSetting, or CacheQueryOptions values.
    /// </returns>
    public static bool operator !=(QueryStrategy x, QueryStrategy y) {
      return !(x == y);
    }

    /// <summary>
    /// Serves as a hash function.
    /// </summary>
    public override int GetHashCode() {
      // The enum values are combined by XOR, so different combinations can collide; for example 1
      // ^ 2 equals 2 ^ 1.
      return (int)MergeStrategy ^ (int)FetchStrategy ^ (int)InversionMode ^
        TransactionSettings.GetHashCode() ^ (CacheQueryOptions == null ? 0 : CacheQueryOptions.GetHashCode());
    }
  }
}
