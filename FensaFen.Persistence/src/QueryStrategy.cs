using System;

namespace FensaFen.Persistence {

  /// <summary>
  /// Defines query options such as load sources, merge behavior 
  /// and transaction settings used when querying a DataSource.
  /// </summary>
  [Serializable()]
  public class QueryStrategy {
    /// <summary>
    /// These are assigned only in constructors and exposed only through getters, so an instance
    /// keeps its settings, and therefore its hash code, for its whole lifetime.
    /// </summary>
    private FetchStrategy mFetchStrategy;
    private MergeStrategy mMergeStrategy;
    private CacheSearchStrategy mCacheSearchStrategy;
    private TransactionSettings mTransactionSettings;

    /// <summary>
    /// QueryStrategy that specifies to get data from the DataSource only
    /// and overwrites any pending changes in the EntityManager.
    /// </summary>
    public static QueryStrategy DataSourceOnly =
      new QueryStrategy(FetchStrategy.DataSourceOnly, MergeStrategy.OverwriteChanges);

    /// <summary>
    /// QueryStrategy that specifies to get data from the DataSource followed by the EntityManager, overwriting
    /// any pending changes in the EntityManager.
    /// </summary>
    public static QueryStrategy DataSourceThenCache =
      new QueryStrategy(FetchStrategy.DataSourceThenCache, MergeStrategy.OverwriteChanges);

    /// <summary>
    /// QueryStrategy that specifies to get data from the DataSource followed by the EntityManager, and update any
    /// EntityRecords only if the corresponding Entities have not been edited.
    /// </summary>
    public static QueryStrategy DataSourceThenCacheWithPreserve =
      new QueryStrategy(FetchStrategy.DataSourceThenCache, MergeStrategy.PreserveChangesUnlessOriginalObsolete);

    /// <summary>
    /// QueryStrategy that specifies to first get data from the EntityManager followed by fetching any EntityRecords not present from 
    /// the DataSource.  Any data fetched from the DataSource will be used to update the EntityManager, but does not affect results.
    /// </summary>
    public static QueryStrategy CacheThenDataSource =
      new QueryStrategy(FetchStrategy.CacheThenDataSource, MergeStrategy.PreserveChanges);

    /// <summary>
    /// QueryStrategy that specifies to query the EntityManager only for the requested data, completely ignoring the DataSource.
    /// </summary>
    public static QueryStrategy CacheOnly =
      new QueryStrategy(FetchStrategy.CacheOnly, MergeStrategy.NotApplicable);

    /// <summary>
    /// Returns the <see cref="FetchStrategy"/>.
    /// </summary>
    public FetchStrategy FetchStrategy {
      get { return mFetchStrategy; }
    }

    /// <summary>
    /// Returns the <see cref="MergeStrategy"/>.
    /// </summary>
    public MergeStrategy MergeStrategy {
      get { return mMergeStrategy; }
    }

    /// <summary>
    /// Returns the <see cref="CacheSearchStrategy"/>.
    /// </summary>
    public CacheSearchStrategy CacheSearchStrategy {
      get { return mCacheSearchStrategy; }
    }

    /// <summary>
    /// Returns the <see cref="TransactionSettings"/>.
    /// </summary>
    public TransactionSettings TransactionSettings {
      get { return mTransactionSettings; }
    }

    /// <overloads>
    /// Creates a new QueryStrategy object.
    /// </overloads>
    /// <summary>
    /// Constructor.
    /// </summary>
    /// <param name="pFetchStrategy">How the data will be fetched from the DataSource and EntityManager.</param>
    /// <param name="pMergeStrategy">How the data will be merged into the EntityManager if fetched from the DataSource.</param>
    public QueryStrategy(FetchStrategy pFetchStrategy, MergeStrategy pMergeStrategy)
      : this(pFetchStrategy, pMergeStrategy, CacheSearchStrategy.DefaultIndexing, TransactionSettings.DefaultWithoutDTC) {

    }

    /// <summary>
    /// Constructor.
    /// </summary>
    /// <param name="pFetchStrategy"></param>
    /// <param name="pMergeStrategy"></param>
    /// <param name="pTransactionSettings"></param>
    public QueryStrategy(FetchStrategy pFetchStrategy, MergeStrategy pMergeStrategy, TransactionSettings pTransactionSettings)
      : this(pFetchStrategy, pMergeStrategy, CacheSearchStrategy.DefaultIndexing, pTransactionSettings) {

    }

    /// <summary>
    /// Constructor.
    /// </summary>
    /// <param name="pFetchStrategy"></param>
    /// <param name="pMergeStrategy"></param>
    /// <param name="pCacheSearchStrategy"></param>
    /// <param name="pTransactionSettings"></param>
    public QueryStrategy(FetchStrategy pFetchStrategy, MergeStrategy pMergeStrategy, CacheSearchStrategy pCacheSearchStrategy, TransactionSettings pTransactionSettings) {
      // Only NotApplicable is tied to a fetch strategy, because any fetch that reaches the
      // DataSource must say how fetched data merges with pending changes. The reverse is not
      // enforced, so CacheOnly accepts any merge strategy.
      if (pFetchStrategy != FetchStrategy.CacheOnly
      && pMergeStrategy == MergeStrategy.NotApplicable)
        throw new ArgumentException("MergeStrategy.NotApplicable can only be used with FetchStrategy.CacheOnly");

      mFetchStrategy = pFetchStrategy;
      mMergeStrategy = pMergeStrategy;
      mCacheSearchStrategy = pCacheSearchStrategy;
      mTransactionSettings = pTransactionSettings;
    }

    /// <summary>
    /// Constructor.
    /// </summary>
    /// <param name="pQueryStrategy"></param>
    /// <param name="pTransactionSettings"></param>
    public QueryStrategy(QueryStrategy pQueryStrategy, TransactionSettings pTransactionSettings) {
      // Copies the fetch/merge pair unchanged, so the pairing check above is not repeated here. A
      // null pQueryStrategy throws NullReferenceException.
      mFetchStrategy = pQueryStrategy.mFetchStrategy;
      mMergeStrategy = pQueryStrategy.mMergeStrategy;
      mCacheSearchStrategy = pQueryStrategy.mCacheSearchStrategy;
      mTransactionSettings = pTransactionSettings;
    }

    /// <summary>
    /// Constructor.
    /// </summary>
    /// <param name="pQueryStrategy"></param>
    /// <param name="pCacheSearchStrategy"></param>
    internal QueryStrategy(QueryStrategy pQueryStrategy, CacheSearchStrategy pCacheSearchStrategy) {
      // Replaces only the cache search strategy and keeps the source's fetch, merge and
      // transaction settings.
      mFetchStrategy = pQueryStrategy.mFetchStrategy;
      mMergeStrategy = pQueryStrategy.mMergeStrategy;
      mCacheSearchStrategy = pCacheSearchStrategy;
      mTransactionSettings = pQueryStrategy.mTransactionSettings;
    }
    /// <summary>
    /// Overrides the system Equals.
    /// </summary>
    public override bool Equals(object pObject) {
      if (pObject == null) {
        return false;
      }

      QueryStrategy tCompare = pObject as QueryStrategy;
      if (tCompare == null) {
        return false;
      }

      // Compares all four settings by value, so separately built instances with the same arguments
      // are equal. For example, a new QueryStrategy(FetchStrategy.CacheOnly,
      // MergeStrategy.NotApplicable) equals CacheOnly.
      return ((tCompare.FetchStrategy == FetchStrategy)
              && (tCompare.MergeStrategy == MergeStrategy)
              && (tCompare.CacheSearchStrategy == CacheSearchStrategy)
              && (tCompare.TransactionSettings.Equals(TransactionSettings)));
    }

    /// <summary>
    /// Overrides the system ==.
    /// </summary>
    public static bool operator ==(QueryStrategy x, QueryStrategy y) {

      // Casting to object makes the null test a reference comparison instead of a recursive call
      // into this operator. Two nulls are equal, and a null is never equal to a non-null instance.
      if ((object)x == null) {
        return ((object)y == null);
      }

      return x.Equals(y);
    }

    /// <summary>
    /// Overrides the system !=.
    /// </summary>
    public static bool operator !=(QueryStrategy x, QueryStrategy y) {
      return !(x == y);
    }

    /// <summary>
    /// Overrides the system GetHashCode.
    /// </summary>
    public override int GetHashCode() {
      // Hashes the same four values that Equals compares, so equal instances hash equally. Because
      // XOR is symmetric, different strategies can collide: merge 1 with fetch 2 and merge 2 with
      // fetch 1 both give 3.
      return (int) MergeStrategy
           ^ (int) FetchStrategy
           ^ (int) CacheSearchStrategy
           ^ TransactionSettings.GetHashCode();
    }
  }
}
