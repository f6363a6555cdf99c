using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Linq.Expressions;
using FensaFen.Core;
using FensaFen.Linq;
using IPS = FensaFen.Linq.IPredicateDescription;

namespace FensaFen.EntityModel {
  /// <summary>
  /// An Entity query pager, keeping a pager reference for the query path for optimized typed query acccess.
  /// </summary>
  /// <typeparam name="T">Entity Type to query</typeparam>
  public class EntityQueryPager<T> : EntityQueryPager {

    /// <summary>
    /// Constructs an EntityQueryPager.
    /// </summary>
    /// <param name="baseQuery">The query to page through.</param>
    /// <param name="sortSelector">The <see cref="FensaFen.Core.ISortSelector"/> to use for ordering.</param>
    /// <param name="pageSize">Page size.</param>
    public EntityQueryPager(IEntityQuery<T> baseQuery, ISortSelector sortSelector, int pageSize) {
      // The pager needs the concrete EntityQuery<T> for Clone and With, so other IEntityQuery<T>
      // implementations are rejected.
      BaseQuery = baseQuery as EntityQuery<T>;
      if (BaseQuery == null) {
        throw new ArgumentException("The 'baseQuery' parameter must be an EntityQuery<T> and must not be null.", "baseQuery");
      }

      if (baseQuery.EntityManager == null) {
        throw new ArgumentException("The 'baseQuery' parameter must have an associated EntityManager.", "baseQuery");
      }

      if (sortSelector == null) {
        throw new ArgumentException("The 'sortSelector' parameter must not be null.", "sortSelector");
      }

      if (pageSize < 1) {
        throw new ArgumentException("The 'pageSize' parameter must be greater than 0.", "pageSize");
      }

      SortSelector = sortSelector;
      PageSize = pageSize;

      InitializePrivateVars();
    }

    #region Events

    /// <summary>
    /// Event published when the <see cref="PageIndex"/> property is about to be changed.
    /// </summary>
    public event EventHandler<EntityQueryPageChangingEventArgs> PageChanging;

    /// <summary>
    /// Event published when the <see cref="PageIndex"/> was changed.
    /// </summary>
    public event EventHandler<EntityQueryPageChangedEventArgs<T>> PageChanged;

    /// <summary>
    /// Event published when a query is about to be fetched from the datasource in order to retrieve the next page.
    /// </summary>
    /// <remarks>
    /// This event can be overriden by applying a custom query strategy to the <see cref="BaseQuery"/>, or from within an event handler.
    /// </remarks>
    public event EventHandler<EntityQueryPageFetchingEventArgs<T>> PageFetching;

    #endregion

    #region Properties

    /// <summary>
    /// The <see cref="EntityQuery{T}" /> used to initialize the query pager.
    /// </summary>
    public EntityQuery<T> BaseQuery { get; private set; }

    /// <summary>
    /// The <see cref="ISortSelector" /> associated with the query pager.
    /// </summary>
    public ISortSelector SortSelector { get; private set; }

    /// <summary>
    /// Whether the pager is in an asynchronous wait state.
    /// </summary>
    /// <remarks>
    /// Moving pages via a synchronous method call will throw an exception while in an asynchronous wait state.
    /// </remarks>
    public bool IsPageChanging { get; private set; }

    /// <summary>
    /// The current page index.
    /// </summary>
    /// <remarks>
    /// If there is no current page, then this will return -1.
    /// </remarks>
    public int PageIndex { get; private set; }

    /// <summary>
    /// The page size.
    /// </summary>
    public int PageSize { get; private set; }

    /// <summary>
    /// The current record count.  This could be the actual record count, if it has been determined, 
    /// or else it is the count as if all retrieved page results were contiguous.  As such, the record 
    /// count could be underestimated if the paging process contained gaps in the sequence of retrieved
    /// pages.  The record count may also decrease if after retrieving new pages, the expanded source
    /// information indicates that the previous count was over-estimated.
    /// </summary>
    public int TotalItemCount {
      get {
        // Until an exact count is known, the data-source count stands in; it is -1 if that count
        // has not been taken either.
        if (_totalItemCount == -1) {
          return _totalDsCount;
        }
        else {
          return _totalItemCount;
        }
      }
    }

    /// <summary>
    /// The current count obtained from the attached data source.
    /// </summary>
    public int TotalDataSourceItemCount {
      get { return _totalDsCount; }
    }

    #endregion

    #region Public page navigation methods

    /// <summary>
    /// Navigates to the first page.
    /// </summary>
    /// <returns>True if the requested page was returned, else false.</returns>
    public bool MoveToFirstPage() {
      return GetPage(0);
    }

    /// <summary>
    /// Navigates to the last page.
    /// </summary>
    /// <returns>True if the requested page was returned, else false.</returns>
    public bool MoveToLastPage() {
      // int.MaxValue is the sentinel for the last page; GetPageCore sends it to the last-page
      // routines.
      return GetPage(int.MaxValue);
    }

    /// <summary>
    /// Navigates to the previous page.
    /// </summary>
    /// <returns>True if the requested page was returned, else false.</returns>
    public bool MoveToPreviousPage() {
      return GetPage(PageIndex - 1);
    }
    /// <summary>
    /// Navigates to the next page.
    /// </summary>
    /// <returns>True if the requested page was returned, else false.</returns>
    public bool MoveToNextPage() {
      return GetPage(PageIndex + 1);
    }

    /// <summary>
    /// Navigates to the specified page.
    /// </summary>
    /// <param name="pageIndex">Zero-based page index.</param>
    /// <returns>True if the requested page was returned, else false.</returns>
    public bool MoveToPage(int pageIndex) {
      return GetPage(pageIndex);
    }

    /// <summary>
    /// Navigate to the first page asynchronously.
    /// </summary>
    /// <returns>A <see cref="PageChangedOperation{T}" />.</returns>
    public PageChangedOperation<T> MoveToFirstPageAsync() {
      return GetPageAsync(0);
    }

    /// <summary>
    /// Navigate to the last page asynchronously.
    /// </summary>
    /// <returns>A <see cref="PageChangedOperation{T}" />.</returns>
    public PageChangedOperation<T> MoveToLastPageAsync() {
      return GetPageAsync(int.MaxValue);
    }

    /// <summary>
    /// Navigate to the previous page asynchronously.
    /// </summary>
    /// <returns>A <see cref="PageChangedOperation{T}" />.</returns>
    public PageChangedOperation<T> MoveToPreviousPageAsync() {
      return GetPageAsync(PageIndex - 1);
    }

    /// <summary>
    /// Navigate to the next page asynchronously.
    /// </summary>
    /// <returns>A <see cref="PageChangedOperation{T}" />.</returns>
    public PageChangedOperation<T> MoveToNextPageAsync() {
      return GetPageAsync(PageIndex + 1);
    }

    /// <summary>
    /// Navigates to the specified page asynchronously.
    /// </summary>
    /// <param name="pageIndex">Page index to navigate to.</param>
    /// <returns>A <see cref="PageChangedOperation{T}" />.</returns>
    public PageChangedOperation<T> MoveToPageAsync(int pageIndex) {
      return GetPageAsync(pageIndex);
    }

    #endregion

    #region Private paging methods

    /// <summary>
    /// Resets the query pager to its initial state.
    /// </summary>
    /// <remarks>
    /// Note that events do not fire until a page has been requested.
    /// </remarks>
    public void Reset() {
      // -1 means no current page, so a later request for page 0 is not treated as the same page.
      PageIndex = -1;
      _currentPageResults = Enumerable.Empty<T>().ToList();
      _pageMarkers = new List<object>();
      // int.MaxValue means the end of the data source is not yet known.
      _lastDsPageIndex = int.MaxValue;
      _totalDsCount = -1;
      _totalItemCount = -1;
    }

    /// <summary>
    /// The page of results for the current page.
    /// </summary>
    public IEnumerable<T> CurrentPageResults {
      get { return _currentPageResults; }
    }

    /// <summary>
    /// Raises the <see cref="PageChanging"/> event.
    /// </summary>
    /// <param name="args">The <see cref="EntityQueryPageChangingEventArgs"/> instance containing the event data.</param>
    protected virtual bool OnPageChanging(EntityQueryPageChangingEventArgs args) {
      var handler = PageChanging;
      if (handler != null) {
        handler(this, args);
      }
      return !args.Cancel;
    }

    /// <summary>
    /// Raises the <see cref="PageChanged"/> event.
    /// </summary>
    /// <param name="args">The <see cref="EntityQueryPageChangedEventArgs{T}"/> instance containing the event data.</param>
    protected virtual void OnPageChanged(EntityQueryPageChangedEventArgs<T> args) {
      var handler = PageChanged;
      if (handler != null) {
        handler(this, args);
      }
    }

    /// <summary>
    /// Raises the <see cref="PageFetching"/> event.
    /// </summary>
    /// <param name="args">The <see cref="EntityQueryPageFetchingEventArgs{T}"/> instance containing the event data.</param>
    protected virtual void OnPageFetching(EntityQueryPageFetchingEventArgs<T> args) {
      var handler = PageFetching;
      if (handler != null) {
        handler(this, args);
      }
    }

    private bool GetPage(int pageIndex) {
      if (IsPageChanging) {
        throw new InvalidOperationException("A synchronous page move cannot be made while an asynchronous page change is pending.");
      }
      _isAsync = false;
      if (pageIndex < 0) {
        return false;
      }
      // Requesting the current page returns at once without raising PageChanging.
      if (PageIndex == pageIndex) {
        return true;
      }
      if (!OnPageChanging(new EntityQueryPageChangingEventArgs(pageIndex))) {
        return false;
      }
      return GetPageCore(pageIndex).PageWasFound;
    }

    private PageChangedOperation<T> GetPageAsync(int pageIndex) {
      _isAsync = true;
      if (pageIndex < 0) {
        return new PageChangedOperation<T>(null, pageIndex);
      }
      if (PageIndex == pageIndex) {
        return new PageChangedOperation<T>(_currentPageResults, PageIndex);
      }
      if (!OnPageChanging(new EntityQueryPageChangingEventArgs(pageIndex))) {
        return new PageChangedOperation<T>(null, -1);
      }

      // This is cleared only when the operation completes, so a synchronous move while a fetch is
      // pending can be detected.
      IsPageChanging = true;
      var op = GetPageCore(pageIndex);
      op.Completed += (s, e) => IsPageChanging = false;
      return op;
    }

    private PageChangedOperation<T> GetPageCore(int pageIndex) {
      // case of Enumerating through entire query
      if (_isDsOnly) {
        if (pageIndex != int.MaxValue) {
          return GetPageDsOnly(pageIndex);
        }
        else {
          return GetLastPageDsOnly();
        }
      }
      // Case of query is CacheOnly, or as if it were since we expect the result to be cached
      else if (_isCacheOnly) {
        if (pageIndex != int.MaxValue) {
          return GetPageCacheOnly(pageIndex);
        }
        else {
          return GetLastPageCacheOnly();
        }
      }
      else {
        if (pageIndex != int.MaxValue) {
          return GetPageDsThenCache(pageIndex);
        }
        else {
          return GetLastPageDsThenCache();
        }
      }
    }

    #region DataSource then Cache

    private PageChangedOperation<T> GetPageDsThenCache(int pageIndex) {
      List<T> results;
      if (IsPageInCache(pageIndex)) {
        if (IsPageContiguous(pageIndex)) {
          results = RetrieveFromCacheWithIndex(pageIndex);
        }
        else {
          results = RetrieveFromCacheWithKey(pageIndex);
        }
        return ProcessCacheResults(results, pageIndex);
      }

      return StartCoroutine(() => FetchFromSourceThenRegetCo(pageIndex));
    }

    private List<T> RetrieveFromCacheWithIndex(int pageIndex) {
      var query = BuildPageQuery(_baseCacheQuery.OrderBySelector(SortSelector), pageIndex);
      var results = query.Execute().ToList();
      return results;
    }

    private List<T> RetrieveFromCacheWithKey(int pageIndex) {
      var pageMarkers = GetPageMarkers(pageIndex);

      // Create composite (nested) predicate
      var pd = CreatePredicateDescription(pageMarkers);
      IEntityQuery<T> query;
      var skipCount = GetSkipCountIfDupKeys(pageIndex);
      if (skipCount > 0) {
        query = _baseCacheQuery.Where(pd).OrderBySelector(SortSelector).Skip(skipCount).Take(PageSize);
      }
      else {
        query = _baseCacheQuery.Where(pd).OrderBySelector(SortSelector).Take(PageSize);
      }
      var results = query.Execute().ToList();
      return results;
    }

    private PageChangedOperation<T> GetLastPageDsThenCache() {
      return StartCoroutine(GetLastPageDsThenCachCo);
    }

    private IEnumerable<INotifyCompleted> GetLastPageDsThenCachCo() {
      if (_totalDsCount == -1) {
        if (_isAsync) {
          // The count is stored from the callback before the coroutine continues.
          var countOp = _baseDsQuery.AsScalarAsync().Count((Action<EntityScalarQueryOperation<int>>)(op2 => _totalDsCount = op2.Result), null);
          yield return countOp;
        }
        else {
          _totalDsCount = _baseDsQuery.Count();
        }
      }

      _lastDsPageIndex = CalcPageCount(_totalDsCount) - 1; // page numbers are 0-based
      var pageIndex = _lastDsPageIndex;
      var op = GetPageDsThenCache(pageIndex);
      yield return op;
      if (op.PageWasFound) {
        // A short last page means the data-source count was exact, so there is nothing beyond it
        // to probe and TotalItemCount comes from the partial-page path.
        if (_currentPageResults.Count != PageSize) {
          yield break;
        }
        // A full last page means rows may have been added since the count, so the item count is
        // raised to a lower bound and later pages are probed until one is not found. For example,
        // with page 4 full and a size of 10, the estimate becomes 50.
        _totalItemCount = (pageIndex + 1) * PageSize;
        // a full last page may be followed by further records
        while (op.PageWasFound) {
          pageIndex++;
          op = GetPageDsThenCache(pageIndex);
          yield return op;
        }
        yield return NotifyPageChanged(CurrentPageResults.ToList(), PageIndex);
        yield break;
      }

      // The estimated last page was empty (rows were removed since the count), so earlier pages
      // are tried one at a time until one returns results.
      pageIndex--;
      while (!op.PageWasFound) {
        op = GetPageDsThenCache(pageIndex);
        yield return op;
        pageIndex--;
        if (pageIndex < 0 && !op.PageWasFound) {
          // iterated through all pages already - no results found
          PageIndex = -1;
          _totalItemCount = 0;
          yield return NotifyPageChanged(null, -1);
          yield break;
        }
      }
    }

    private PageChangedOperation<T> ProcessCacheResults(List<T> results, int pageIndex) {
      if (results.Count == PageSize) {
        return ProcessCacheResultsForNormalPage(results, pageIndex);
      }
      else {
        return ProcessCacheResultsForPartialPage(results, pageIndex);
      }
    }

    private PageChangedOperation<T> ProcessCacheResultsForNormalPage(List<T> results, int pageIndex) {
      // check for empty page at end.
      if (_currentPageResults.Count == PageSize && _currentPageResults.SequenceEqual(results)) {
        if (pageIndex > PageIndex) {
          return GetPageDsThenCache(pageIndex + 1);
        }
        else {
          return GetPageDsThenCache(pageIndex - 1);
        }
      }

      if (_totalItemCount != -1) {
        // This only raises a count that is already known; a full page proves at least (pageIndex +
        // 1) * PageSize items. For example, page 2 with a size of 10 proves 30 items.
        _totalItemCount = Math.Max(_totalItemCount, PageSize * (pageIndex + 1));
      }

      return NotifyPageChanged(results, pageIndex);
    }

    private PageChangedOperation<T> ProcessCacheResultsForPartialPage(List<T> results, int pageIndex) {
      // A short cache result may only mean that later pages have not been fetched yet. The gap is
      // filled from the data source before the page is treated as the end.
      int nextPage = GetNextUnfetchedPageIndex(pageIndex);
      if (nextPage != -1) {
        return StartCoroutine(() => FetchFromSourceThenRegetCo(nextPage));
      }

      if (results.Count == 0) {
        if (pageIndex > 0) {
          // The page is empty and lies past the current page, so it is reported as it is.
          // NotifyPageChanged leaves PageIndex unchanged for an empty result.
          if (PageIndex < pageIndex) {
            return NotifyPageChanged(results, pageIndex);
          }
          return GetPageDsThenCache(pageIndex - 1);
        }
        else {
          _totalItemCount = 0;
          return NotifyPageChanged(results, 0);
        }

      }
      else {
        // A partial page is the true end, so the exact count is known. For example, page 3 with a
        // size of 10 and 4 rows gives 34.
        _totalItemCount = (PageSize * pageIndex) + results.Count;
        return NotifyPageChanged(results, pageIndex);
      }
    }


    private int GetNextUnfetchedPageIndex(int pageIndex) {
      var nextPage = pageIndex + 1;
      while (true) {
        // Pages past the last known data-source page have nothing to fetch. _lastDsPageIndex stays
        // int.MaxValue until the end has been found.
        if (nextPage >= _lastDsPageIndex) {
          return -1;
        }
        if (_pageMarkers.Count <= nextPage) {
          return nextPage;
        }
        if (_pageMarkers[nextPage] == null) {
          return nextPage;
        }
        nextPage++;
      }
    }

    private IEnumerable<INotifyCompleted> FetchFromSourceThenRegetCo(int pageIndex) {
      // retrieve data from data source
      var query = BuildPageQuery(_baseDsQuery.OrderBySelector(SortSelector), pageIndex);
      var args = new EntityQueryPageFetchingEventArgs<T>(query, pageIndex);
      OnPageFetching(args);
      List<T> results;

      if (_isAsync) {
        var op = query.ExecuteAsync();
        yield return op;
        results = op.Results.ToList();
      }
      else {
        results = query.Execute().ToList();
      }
      yield return PostFetchOperationDsThenCache(results, pageIndex);
    }


    private PageChangedOperation<T> PostFetchOperationDsThenCache(List<T> results, int pageIndex) {
      var count = results.Count();
      if (count == 0) {
        // An empty fetch shows the data source ends on the page before this one.
        _lastDsPageIndex = pageIndex - 1; // pages are 0-based
      }
      else if (count < PageSize) {
        _lastDsPageIndex = pageIndex;
        UpdatePageMarkers(results.First(), pageIndex);
      }
      else {
        UpdatePageMarkers(results.First(), pageIndex);
      }

      // The fetched rows are now in the cache and the marker is recorded, so the page is read
      // again through the cache path. This merges local changes with the fetched data.
      return GetPageDsThenCache(pageIndex);
    }

    /// <summary>
    /// When earlier pages begin with the same sort key as this page, the key predicate (&gt;=) also
    /// matches their rows, so those pages are skipped. For example, if pages 3 and 4 share page 5's
    /// key, the skip is 2 * PageSize. Pages with no marker are passed over.
    /// </summary>
    private int GetSkipCountIfDupKeys(int pageIndex) {
      var key = GetPageMarkers(pageIndex);

      var skipCount = 0;
      while (true) {
        pageIndex--;
        if (pageIndex < 0) {
          break;
        }
        var prevKey = GetPageMarkers(pageIndex);
        if (prevKey != null) {
          if (!prevKey.SequenceEqual(key)) {
            break;
          }
          else {
            skipCount += PageSize;
          }
        }
      }
      return skipCount;
    }

    private void UpdatePageMarkers(T firstRecordOnPage, int pageIndex) {
      object key = ExtractKey(firstRecordOnPage);
      // The marker list is padded with nulls so that non-contiguous pages can be recorded. A null
      // means the page has not been fetched.
      var addCount = 1 + pageIndex - _pageMarkers.Count;

      if (addCount > 0) {
        _pageMarkers.AddRange(Enumerable.Repeat<object>(null, addCount).ToList());
      }
      _pageMarkers[pageIndex] = key; // Page index is 0 based
    }

    private List<object> GetPageMarkers(int pageIndex) {
      // Each marker is the list of sort-key values taken from the first row of the page, in
      // sort-selector order. The caller must make sure that pageIndex has a non-null marker.
      var key = (List<object>)_pageMarkers[pageIndex];
      return key;
    }

    // Created a composite predicate to get the next contiguous group of records 
    // Predicate looks like this
    // ([HireDate] > '1/1/1990'  
    //    Or ([HireDate] = '1/1/1990'  And [LastName] > "Adams") 
    //    Or ([HireDate] = '1/1/1990'  And [LastName] = "Adams" And _ 
    //          ([FirstName] > 'Nancy' Or ([FirstName] = 'Nancy' And [EmployeeID] >= 1))))
    // It would be easier is an "is > key then ThenIs >= key" operator was available

    private IPS CreatePredicateDescription(List<object> keyValues) {
      IPS cumulativePd = null; // (Predicate1 Or Predicate2 ...)
      // Clause i fixes the first i-1 keys as equal and compares key i. This builds a lexicographic
      // "at or after the marker" filter.
      for (int i = 1; i <= _sortSelectors.Count; i++) {
        var isLastClause = i == _sortSelectors.Count;
        var pd = BuildPredicateClause(_sortSelectors.Take(i).ToList(), keyValues.Take(i).ToList(), isLastClause);
        cumulativePd = ComposePredicate(PredicateDescriptionOperator.Or, cumulativePd, pd);
      }
      return cumulativePd;
    }

    private IPS BuildPredicateClause(List<SortSelector> sortSelectors, List<object> keyValues, bool isLastClause) {
      int lastIndex = sortSelectors.Count - 1;
      IPS cumulativePd = null;
      for (int i=0; i < sortSelectors.Count; i++) {
        FilterOperator op;
        var sortSelector = sortSelectors[i];
        var keyValue = keyValues[i];
        if (i == lastIndex) {
          if (isLastClause) {
            // Only the final, all-keys clause is inclusive, so the marker row itself falls on this
            // page. Descending sorts reverse the comparison.
            op = sortSelector.SortDirection == ListSortDirection.Ascending ? FilterOperator.IsGreaterThanOrEqualTo : FilterOperator.IsLessThanOrEqualTo;
          }
          else {
            op = sortSelector.SortDirection == ListSortDirection.Ascending ? FilterOperator.IsGreaterThan : FilterOperator.IsLessThan;
          }
        }
        else {
          op = FilterOperator.IsEqualTo;
        }

        var pd = new PredicateDescription(new ProjectionSelector(sortSelector, null), op, keyValue, true);
        cumulativePd = ComposePredicate(PredicateDescriptionOperator.And, cumulativePd, pd);
      }
      return cumulativePd;
    }

    private IPS ComposePredicate(PredicateDescriptionOperator op, IPS cumulativePd, IPS pd) {
      if (cumulativePd == null) {
        return pd;
      }
      else {
        return new CompositePredicateDescription(op, cumulativePd, pd);
      }
    }


    private List<Func<T, object>> GetKeyExtractFuncs(List<SortSelector> sortSelectors) {
      return sortSelectors.Select(s => {
        var le = ToLambdaExpression(s);
        var f = (Func<T, object>)le.Compile();
        return f;
      })
      .ToList();
    }

    private LambdaExpression ToLambdaExpression(SortSelector selector) {
      ParameterExpression param = Expression.Parameter(selector.InstanceType, "t");
      Expression exp = selector.BuildMemberExpression(param);
      var unaryExpr = Expression.Convert(exp, typeof(object));
      var lambdaExpr = Expression.Lambda(unaryExpr, param);
      return lambdaExpr;
    }

    private object ExtractKey(T item) {
      var keyValues = _keyFuncs.Select(f => f(item)).ToList();
      return keyValues;
    }

    private bool IsPageContiguous(int pageIndex) {
      // Pages are contiguous while every earlier page has a marker; only then does Skip/Take by
      // index line up with the data source. Pages past the data-source end also qualify.
      var count = _pageMarkers.TakeWhile(o => o != null).Count();
      return pageIndex < count || pageIndex > _lastDsPageIndex;
    }

    private bool IsPageInCache(int pageIndex) {
      // Pages beyond the known data-source end are served from the cache alone, because the data
      // source has no more rows to give for them.
      return (pageIndex < _pageMarkers.Count && _pageMarkers[pageIndex] != null) || pageIndex > _lastDsPageIndex;
    }

    #endregion

    #region DataSource Only

    private PageChangedOperation<T> GetPageDsOnly(int pageIndex) {
      return StartCoroutine(() => GetPageDsOnlyCo(pageIndex));

    }

    private IEnumerable<INotifyCompleted> GetPageDsOnlyCo(int pageIndex) {
      // Past the known end there are no rows, so the change is reported with no results and no
      // query is run.
      if (pageIndex > _lastDsPageIndex) {
        yield return NotifyPageChanged(null, pageIndex);
      }
      else {
        var query = BuildPageQuery(_baseDsQuery.OrderBySelector(SortSelector), pageIndex);
        List<T> results;

        if (_isAsync) {
          var op = query.ExecuteAsync(null, pageIndex);
          yield return op;
          results = op.Results.ToList();
        }
        else {
          results = query.Execute().ToList();
        }

        // A short or empty page fixes where the data source ends. Later requests past that point
        // then skip the query.
        if (results.Count != PageSize) {
          if (results.Count == 0) {
            _lastDsPageIndex = pageIndex - 1; // pages indices are 0-based
          }
          else {
            // last page count required if at end.
            _lastDsPageIndex = pageIndex;
          }
        }
        yield return NotifyPageChanged(results, pageIndex);
      }
    }

    private PageChangedOperation<T> GetLastPageDsOnly() {
      return StartCoroutine(GetLastPageDsOnlyCo);

    }

    private IEnumerable<INotifyCompleted> GetLastPageDsOnlyCo() {
      if (_totalDsCount == -1) {
        if (_isAsync) {
          var countOp = _baseDsQuery.AsScalarAsync().Count((Action<EntityScalarQueryOperation<int>>)(op2 => _totalDsCount = op2.Result), null);
          yield return countOp;
        }
        else {
          _totalDsCount = _baseDsQuery.Count();
        }
      }
      _lastDsPageIndex = CalcPageCount(_totalDsCount) - 1; // pages indices are 0-based
      yield return GetPageDsOnly(_lastDsPageIndex);
    }

    #endregion

    #region Cache Only

    private PageChangedOperation<T> GetPageCacheOnly(int pageIndex) {
      var query = BuildPageQuery(_baseCacheQuery.OrderBySelector(SortSelector), pageIndex);
      var results = query.Execute().ToList();
      return NotifyPageChanged(results, pageIndex);
    }

    private PageChangedOperation<T> GetLastPageCacheOnly() {
      _totalItemCount = _baseCacheQuery.Count();
      // An empty cache gives -1 here; BuildPageQuery would then compute a negative Skip.
      var pageIndex = CalcPageCount(_totalItemCount) - 1; // pages indices are 0-based
      return GetPageCacheOnly(pageIndex);
    }

    #endregion

    #endregion

    #region Private Methods & Variables

    private int _lastDsPageIndex = int.MaxValue;
    private int _totalDsCount = -1;
    private int _totalItemCount = -1;
    private bool _isDsOnly;
    private bool _isCacheOnly;
    private EntityQuery<T> _baseCacheQuery;
    private EntityQuery<T> _baseDsQuery;
    private List<SortSelector> _sortSelectors;
    private List<Func<T, object>> _keyFuncs;
    private bool _isAsync;
    private List<T> _currentPageResults;
    private List<object> _pageMarkers;


    private void InitializePrivateVars() {
      // The query is cloned so that the strategy and ordering set below do not change the caller's
      // query.
      BaseQuery = (EntityQuery<T>)BaseQuery.Clone();

      // valida query
      var fetchStrategy = GetFetchStrategy(BaseQuery);
      _isCacheOnly = fetchStrategy == FetchStrategy.CacheOnly;
      // Queries that do not use the default entity set are always paged from the data source only.
      if (!BaseQuery.IsDefaultEntitySet) {
        if (fetchStrategy != FetchStrategy.Optimized && fetchStrategy != FetchStrategy.DataSourceOnly) {
          throw new Exception("Named queries must have a FetchStrategy of either DataSourceOnly or Optimized");
        }
        _isDsOnly = true;
      }
      else {
        _isDsOnly = fetchStrategy == FetchStrategy.DataSourceOnly;
      }

      if (AnonymousFns.IsAnonymousType(typeof(T)) && !_isCacheOnly && !_isDsOnly) {
        throw new ArgumentException("With anonymously type queries, only DataSourceOnly or CacheOnly FetchStrategies may be used. " +
          "This is because the local cache does not store instances of anonymous types.");
      }

      // SortSelector is applied to the base query so that the cache and data-source queries
      // derived from it share the same ordering.
      BaseQuery.OrderBySelector(SortSelector);
      _sortSelectors = SelectorToList(SortSelector);
      _keyFuncs = GetKeyExtractFuncs(_sortSelectors);

      if (!_isDsOnly) {
        _baseCacheQuery = BaseQuery.With(QueryStrategy.CacheOnly);
      }
      if (!_isCacheOnly) {
        _baseDsQuery = BaseQuery.With(BuildDataSourceQueryStrategy());
      }
      // Clearing the EntityManager empties the cache, so the markers and counts would no longer
      // hold. They are reset here.
      BaseQuery.EntityManager.Cleared += (s, e) => Reset();
      Reset();
    }

    private List<SortSelector> SelectorToList(ISortSelector sortSelector) {
      var compSelector = sortSelector as CompositeSortSelector;
      List<SortSelector> selectors;
      if (compSelector != null) {
        selectors = compSelector.Selectors;
      }
      else {
        selectors = new List<SortSelector> { (SortSelector)SortSelector };
      }
      return selectors;
    }

    private FetchStrategy GetFetchStrategy(IEntityQuery<T> query) {
      FetchStrategy fetchStrategy;
      if (query.QueryStrategy == null) {
        fetchStrategy = query.EntityManager.DefaultQueryStrategy.FetchStrategy;
      }
      else {
        fetchStrategy = query.QueryStrategy.FetchStrategy;
      }
      return fetchStrategy;
    }

    private QueryStrategy BuildDataSourceQueryStrategy() {
      QueryStrategy queryStrategy;
      if (BaseQuery.QueryStrategy == null) {
        queryStrategy = BaseQuery.EntityManager.DefaultQueryStrategy.With(FetchStrategy.DataSourceOnly);
      }
      else {
        queryStrategy = BaseQuery.QueryStrategy.With(FetchStrategy.DataSourceOnly);
      }
      return queryStrategy;
    }

    private PageChangedOperation<T> NotifyPageChanged(List<T> results, int pageIndex) {
      var op = new PageChangedOperation<T>(results, pageIndex);
      // An empty result still raises PageChanged, but it keeps the previous page as the current
      // one.
      if (op.Results.Count > 0) {
        PageIndex = pageIndex;
        _currentPageResults = op.Results;
      }
      OnPageChanged(op.PcArgs);
      return op;
    }

    private int CalcPageCount(int itemCount) {
      // This is ceiling division; for example, 25 items with a size of 10 give 3 pages. A count of
      // 0 gives 0 pages, so the last index is -1.
      var count = itemCount / PageSize;
      var remainder = itemCount % PageSize;
      if (remainder != 0) {
        count++;
      }
      return count;
    }

    private IEntityQuery<T> BuildPageQuery(IEntityQuery<T> query, int pageIndex) {
      return query.Skip(pageIndex * PageSize).Take(PageSize);
    }

    private PageChangedOperation<T> StartCoroutine(Func<IEnumerable<INotifyCompleted>> func) {
      var coOp = Coroutine.Start(func);
      return new PageChangedOperation<T>(coOp);
    }

    #endregion

  }
}
