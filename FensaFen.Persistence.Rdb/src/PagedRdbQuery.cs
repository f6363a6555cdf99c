using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Xml.Serialization;

using log4net;
using Garvinex.Server.SessionManagement;
using FensaFen.Util;

namespace FensaFen.Persistence.Rdb {
  #region PagedRdbQuery class

  ///<summary>Returns a set of entities from an Rdb where there are a large number of matching entities.</summary>
  [Serializable()]
  public class PagedRdbQuery : IEntityQuery {

    #region Static Properties

    /// <summary>
    /// Stands for "last page not yet known"; mLastPage keeps this value until a fetch comes back
    /// short.
    /// </summary>
    const int MaxPages = 9999;

    static int msDefaultPageSize = 25;

    ///<summary>The number of entities to return per page.</summary>
    public static int DefaultPageSize {
      get { return msDefaultPageSize; }
      set {
        if (value < 1 || value > 10000)
          throw new ArgumentException("DefaultPageSize must be between 1 and 10000");
        msDefaultPageSize = value;
      }
    }

    #endregion

    #region Instance properties

    /// <summary>
    /// Stays at MaxPages until FindRows sees an empty or single overlap row page, then holds the
    /// real last index.
    /// </summary>
    private int mLastPage = MaxPages;
    /// <summary>
    /// One entry per page, holding the sort-key values of that page's boundary row in order-by
    /// column order; entry n marks the end of page n.
    /// </summary>
    private List<ArrayList> mPageRefValues = new List<ArrayList>();
    private RdbQuery mBaseQuery;
    private RdbQuery mCurrentQuery;

    /// <summary>
    /// Built lazily and cached; CurrentPage, PageSize, PagesShouldOverlap and Reset clear it so the
    /// next access rebuilds it.
    /// </summary>
    private EntityQuery CurrentQuery {
      get {
        if (this.mCurrentQuery != null)
          return this.mCurrentQuery;
        mCurrentQuery = new RdbQuery (mBaseQuery);
        mBaseQuery.GetOrderByClauses();
        //Full query is built as follows
        //  Include previous pages up to but not including the current page
        //  Add in current page
        //  Include reference columns in where clause
        int pagesToInclude = mCurrentPage - 1;
        // -1 means no boundary values are known yet, so the query must read from the first row.
        int pagesReferenced = mPageRefValues.Count - 1;
        // With nothing known, fetch every row up to the end of the wanted page; e.g. page 3 at
        // size 25 gives Top = 25 * (1 + 2 - (-1)) = 100.
        if (pagesReferenced == -1)
          mCurrentQuery.Top = this.PageSize * (1 + (pagesToInclude - pagesReferenced));
        else if (pagesToInclude == -1 && pagesReferenced != -1) {
          mCurrentQuery.Top = 0;
          this.AddRefClauses(0, false);
        }
        else if (pagesToInclude < pagesReferenced) {
          mCurrentQuery.Top = 0;
          this.AddRefClauses(pagesToInclude, true);
          this.AddRefClauses(pagesToInclude + 1, false);}
        else {
          // Beyond the last known boundary: start after it and read enough rows to reach the
          // wanted page; e.g. page 5 with two known boundaries at size 25 gives Top = 25 * (1 + 4
          // - 1) = 100.
          mCurrentQuery.Top = this.PageSize * (1 + (pagesToInclude - pagesReferenced));
          this.AddRefClauses(pagesReferenced, true);}
        return mCurrentQuery;
      }
    }

    private int mCurrentPage;
    ///<summary>The current page of entities to return</summary>
    /// <remarks>
    /// Must be locked while manipulating pages
    /// </remarks>
    public int CurrentPage {
      // Stored zero-based, exposed one-based.
      get { return mCurrentPage+1; }
      set {
        // Converts to zero-based and clamps to [0, mLastPage], so out-of-range page numbers land
        // on the first or last page instead of failing.
        value--;
        value = Math.Max(0,value);
        value = Math.Min(mLastPage,value);
        // Keeps the cached query when the page does not change.
        if (value == mCurrentPage)
          return;
        mCurrentPage = value;
        mCurrentQuery = null;
      }
    }

    ///<summary>Is the current page the first page</summary>
    public bool IsFirstPage {
      get {return mCurrentPage == 0;}
    }

    ///<summary>Is the current page the last page</summary>
    public bool IsLastPage {
      get {return mCurrentPage >= mLastPage;}
    }

    private int mPageSize;

    ///<summary>The number of entities to return per page.</summary>
    public int PageSize {
      get {
        // Zero means "not set" and falls back to the shared default, which may change later.
        if (mPageSize == 0)
          return DefaultPageSize;
        return mPageSize;
      }
      set {
        if (value == this.mPageSize) return;
        // Zero is allowed here but the getter turns it into DefaultPageSize.
        if (value < 0 || value > 10000)
          throw new ArgumentException("PageSize must be between 0 and 10000");
        this.mPageSize = value;
        // Known boundaries depend on page size, so all paging state is thrown away.
        this.Reset();
      }
    }

    private bool mPagesShouldOverlap = true;
    /// <summary>
    /// True (default) if the boundary row of a page is repeated at the start of the next page.
    /// </summary>
    public bool PagesShouldOverlap {
      get { return mPagesShouldOverlap; }
      set {
        if (value == mPagesShouldOverlap)
          return;
        mPagesShouldOverlap = value;
        // The boundary comparisons change between strict and inclusive, so recorded boundaries are
        // no longer valid.
        this.Reset();
      }
    }

    #endregion

    #region IEntityQuery Properties

    ///<summary>The type of <see cref="Entity">Entities</see> to query.</summary>
    public Type EntityType {
      get { return mBaseQuery.EntityType; }
    }

    ///<summary>
    ///Returns the <see cref="QueryStrategy"/> to use when querying the entities from
    /// the cache and/or the backing store.
    ///</summary>
    public QueryStrategy QueryStrategy {
      get { return mBaseQuery.QueryStrategy; }
      set {
        mBaseQuery.QueryStrategy = value;
      }
    }

    ///<summary>
    ///Returns the CommandTimeout value to use when querying the database
    /// </summary>
    public int CommandTimeout {
      get { return mBaseQuery.CommandTimeout; }
      set {
        mBaseQuery.CommandTimeout = value; }
    }

    ///<summary>
    ///Returns the FindRowsResultMode to use when querying the database
    /// </summary>
    public FindRowsResultMode FindRowsResultMode {
      get { return mBaseQuery.FindRowsResultMode; }
    }

    #endregion

    #region Constructor

    /// <summary>
    /// Creates an instance of the <see cref="PagedRdbQuery"/> class that is based on the specified <see cref="EntityQuery"/>.
    /// </summary>
    /// <param name="pEntityQuery">the <see cref="EntityQuery"/> to base paging on. The Top parameter of the supplied EntityQuery 
    /// is used to as the pageSize, and should not be used in conjunction with paging.</param>
    public PagedRdbQuery(EntityQuery pEntityQuery) {
      if (pEntityQuery == null)
        throw new ArgumentNullException("pEntityQuery");
      // Works on a copy so the caller's query is not changed by the clauses and ordering added
      // below.
      mBaseQuery = new RdbQuery(pEntityQuery);
      // A positive Top on the source query becomes the page size.
      if (mBaseQuery.Top > 0)
        this.PageSize = mBaseQuery.Top;
      else
        mBaseQuery.Top = DefaultPageSize;
      //Pull off the existing sort order
      IList<EntityOrderBy> origOrderBy = mBaseQuery.GetOrderByClauses();
      //Require that all order by columns are not null
      foreach (EntityOrderBy obc in origOrderBy) {
        // Boundary values may not be null, because GetPageRefValues throws on a null sort value.
        mBaseQuery.AddClause(obc.ColumnName,EntityQueryOp.IsNotNull);
      }
      //Append primary key columns to the back of the query to enforce uniqueness of ref columns
      List<DataColumn> remainingPKCols = new List<DataColumn>(EntityTypeInfo.GetPrototypeTable(
        pEntityQuery.EntityType).PrimaryKey);
      // Iterates over an isolated view so columns can be removed from the list during the loop.
      foreach (DataColumn col in new IterIsolate(remainingPKCols)) {
        foreach (EntityOrderBy obc in origOrderBy) {
          if (obc.ColumnName == col.ColumnName)
            remainingPKCols.Remove(col);
        }
      }
      // When the sort already covers the whole primary key it is unique, so no tie-breaker is
      // needed.
      if (remainingPKCols.Count <= 0)
        return;
      // Primary key columns added last make the sort order total, so a boundary row points to a
      // single place between pages.
      foreach (DataColumn col in remainingPKCols) {
          mBaseQuery.AddOrderBy(new EntityOrderBy(col.ColumnName,ListSortDirection.Ascending));
        }
    }
    #endregion

    ///<summary>
    /// Turns the current page to the next page
    /// </summary>
    ///<returns>The page number of the new current page</returns>
    public int NextPage() {
      // Going past the last page is clamped by CurrentPage, so the returned number may be higher
      // than the page actually shown.
      int ret = this.CurrentPage+1;
      this.CurrentPage = ret;
      return ret;
    }

    ///<summary>
    /// Turns the current page to the previous page
    /// </summary>
    ///<returns>The page number of the new current page</returns>
    public int PrevPage() {
      // Page 1 clamps to itself, but the returned value can still be 0.
      int ret = this.CurrentPage - 1;
      this.CurrentPage = ret;
      return ret;
    }

    /// <summary>
    /// Returns the <see cref="PagedRdbQuery"/> to its initial state, including the base query.
    /// </summary>
    public void Reset() {
      // The base query is left as it is; only paging state is cleared.
      this.mCurrentQuery = null;
      //Reset just clears the page ref values
      mPageRefValues.Clear();
      mCurrentPage = 0;
      mLastPage = MaxPages;
    }

    ///<summary>
    /// Queries the database or caches with criteria from the <see cref="EntityQuery"/>
    /// used to construct the class and replaces the contents of the supplied <see cref="DataSet"> data set </see>.
    /// </summary>
    /// <param name="pDataSet">The <see cref="DataSet">data set</see> to receive the <see cref="DataRow">data rows</see>.</param>
    ///<param name="pDataSourceKey">The fully specified <see cref="RdbKey"/> that identifies the Rdb datasource.</param>
    public virtual void Fetch(DataSet pDataSet, IDataSourceKey pDataSourceKey) {
      CurrentQuery.Fetch(pDataSet,pDataSourceKey);
    }

    /// <summary>
    /// Same as Fetch(DataSet pDataSet, IDataSourceKey pDataSourceKey), using the supplied Web session.
    /// </summary>
    /// <param name="pDataSet">The dataset to receive the fetched rows.</param>
    /// <param name="pDataSourceKey">The RdbKey representing the DataSource to query.</param>
    /// <param name="pWebSession">A valid Web session connected to a Web server.</param>
    public virtual void Fetch(DataSet pDataSet, IDataSourceKey pDataSourceKey, Session pWebSession) {
      CurrentQuery.Fetch(pDataSet, pDataSourceKey, pWebSession);
    }

    ///<summary>
    /// Finds the rows of the current page using the supplied <see cref="PersistenceManager"/>.
    /// </summary>
    ///<param name="pPersistenceManager">Instance of the <see cref="PersistenceManager">Persistence Manager</see> to search.</param>
    ///<returns>An array of <see cref="DataRow"/> that should be returned by this query.</returns>
    public virtual DataRow[] FindRows(PersistenceManager pPersistenceManager) {
      // The query runs before the page-exists check, so the query strategy still applies even when
      // an empty array is returned.
      DataRow[] rows = CurrentQuery.FindRows(pPersistenceManager);
      // Returns an empty array typed as EntityType, so callers can cast it to the entity array
      // type.
      if (mCurrentPage > mLastPage) //This page does not exist - there are no rows
        return (DataRow[])Array.CreateInstance(this.EntityType,0);
      // Once the last page is known, each page is bounded on both sides and returns exactly its
      // own rows.
      if (mLastPage != MaxPages) //No paging needed - we have all rows
        return rows;
      //The following two cases determine that we have the last page
      if (rows.Length == 0 || ((rows.Length == 1) && this.PagesShouldOverlap)) {
        mLastPage = Math.Max(0, mCurrentPage - 1); //The previous page is last
        // We have just learned that the previous page is the last, so drop the reference values
        if (mPageRefValues.Count > 0)
          mPageRefValues.RemoveAt(mPageRefValues.Count - 1);
        return rows;
      }
      //Get the indexes of the reference values
      int index = Math.Min(rows.Length-1,this.PageSize - 1);
      do {
        ArrayList refVals = GetPageRefValues(rows,index);
        // Only the boundary for the current page is recorded; later indexes in a multi-page fetch
        // add nothing.
        if (mPageRefValues.Count-1 < mCurrentPage)
          mPageRefValues.Add(refVals);
        index += this.PageSize;
      } while (index < rows.Length);
      // A Top fetch may return earlier pages too; the current page is the final PageSize rows.
      if (rows.Length <= this.PageSize)
        return rows;
      else {
        int pageBegin = rows.Length-this.PageSize;
        DataRow[] retRows = new DataRow[this.PageSize];
        Array.Copy(rows,pageBegin,retRows,0,this.PageSize);
        return retRows;
      }
    }

    /// <summary>
    /// Reads the boundary row's values in order-by column order, the same order AddRefClauses
    /// indexes them.
    /// </summary>
    private ArrayList GetPageRefValues(DataRow[] pRows, int pIndex) {
      ArrayList refVals = new ArrayList();
      Entity row = (Entity)pRows[pIndex];
      foreach (EntityOrderBy obc in mBaseQuery.GetOrderByClauses()) {
        object value = row[obc.ColumnName];
        if (value == null || value == Convert.DBNull)
          throw new FensaFenException("Paging error - Unable to locate a non null value to use as a page index");
        else
          refVals.Add(value);
      }
      return refVals;
    }

    ///<summary>
    /// Determines if the current query is in the supplied query cache.
    /// </summary>
    ///<returns>True if the cached query results are still valid.</returns>
    public bool InQueryCache(QueryCache pQueryCache) {
      return CurrentQuery.InQueryCache(pQueryCache);
    }

    ///<summary>
    /// Add the current query to the query cache
    /// </summary>
    public void AddToQueryCache(QueryCache pQueryCache) {
      CurrentQuery.AddToQueryCache(pQueryCache);
    }

    ///<summary>
    /// Adds the reference value clauses to the sql clause to get the current page
    /// </summary>
    private void AddRefClauses(int pPageIndex, bool pIsPageTop) {
      // Builds a lexicographic comparison across the sort columns: c1 op v1 OR (c1 = v1 AND c2 op
      // v2) OR ..., with only the last column inclusive when pages overlap.
      List<EntityQueryClause> clauses = new List<EntityQueryClause>();
      IList<EntityOrderBy> currOrderBy = mBaseQuery.GetOrderByClauses();
      int maxIndex = currOrderBy.Count - 1;
      for (int i=0; i <= maxIndex; i++) {
        EntityOrderBy obc = currOrderBy[i];
        Object value = mPageRefValues[pPageIndex][i];
        EntityQueryOp op;
        if (pIsPageTop) {
          // With overlap, the last (unique) key is compared inclusively, so the boundary row shows
          // up again at the top of the next page.
          if ((i == maxIndex) && PagesShouldOverlap)
            op = (obc.SortDirection == ListSortDirection.Ascending) ? EntityQueryOp.GE : EntityQueryOp.LE;
          else op = (obc.SortDirection == ListSortDirection.Ascending) ? EntityQueryOp.GT : EntityQueryOp.LT;
        }
        else { //pIsPageTop == false
          if ((i == maxIndex) && PagesShouldOverlap)
            op = (obc.SortDirection == ListSortDirection.Ascending) ? EntityQueryOp.LE : EntityQueryOp.GE;
          else op = (obc.SortDirection == ListSortDirection.Ascending) ? EntityQueryOp.LT : EntityQueryOp.GT;
        }
        mCurrentQuery.AddClause(obc.ColumnName, op, value);

        //Add And Ors in to ensure exclusion of previous page values
        if (clauses.Count > 0) {
          foreach (EntityQueryClause clause in clauses) {
            mCurrentQuery.AddClause(clause);
            mCurrentQuery.AddOperator(EntityBooleanOp.And);
          }
          mCurrentQuery.AddOperator(EntityBooleanOp.Or);
        }
        clauses.Add(new EntityQueryClause(obc.ColumnName,EntityQueryOp.EQ,value));

      }
    }

  }

  #endregion
}
