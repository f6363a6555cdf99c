namespace FensaFen.Persistence {
  using System;
  using System.Collections;
  using System.Collections.Generic;
  using System.Data;
  using System.Reflection;
  using System.Text;
  using log4net;
  using System.ComponentModel;
  using FensaFen.Util;
  using FensaFen.Persistence.Internal;
  using Garvinex.Server.SessionManagement;

  /// <summary>
  /// A class containing all the criteria for an Entity based query.
  /// </summary>
  [Serializable]
  public class EntityQuery : IEntityQuery, ICloneable, IMakeDynamic {
    private List<IEntityQueryExpression> mQueryExpressions = new List<IEntityQueryExpression>();
    private Type mEntityType;
    private bool mIsQueryCacheable = true;
    private QueryStrategy mQueryStrategy;
    private QueryStrategy mInternalQueryStrategy;
    private bool mIsSchemaQuery;
    private List<EntitySpan> mSpans = new List<EntitySpan>();
    private List<EntityOrderBy> mOrderByList = new List<EntityOrderBy>();
    private bool mEnableUdfQueries;
    private int mCommandTimeout = 0;
    private int mTop = 0;

    /// <summary>
    /// Setting this to true will enable queries against "user defined" columns and will disable certain
    /// validations at the time of query execution.
    /// </summary>
    public bool EnableUdfQueries {
      get {
        return mEnableUdfQueries;
      }
      set {
        // Only enabling is checked; disabling needs no right. The constructor enables this for
        // DynamicEntity types, so creating such a query runs the check.
        if (value == true) {
          AuthHelper.Instance.FailIfNotAuthorized(AuthorizationRight.UserDefinedColumns);
        }
        mEnableUdfQueries = value;
      }
    }
    /// <summary>
    /// Gets / sets the limit on how many entities that should be fetched for a given query.
    /// </summary>
    public int Top {
      get { return mTop; }
      set { mTop = value; }
    }
    /// <summary>
    /// The IsSchemaQuery property allows you to determine whether a query just fetches
    /// the schema for the specified type, but returns no actual data.
    /// </summary>
    public bool IsSchemaQuery {
      get { return mIsSchemaQuery; }
    }
    /// <summary>
    /// Returns true if this query has no restrictions - no top, no query expressions
    /// </summary>
    public bool HasNoRestrictions {
      // Ordering, spans and the schema flag are not counted as restrictions.
      get {
        if (mTop > 0) return false;
        if (mQueryExpressions.Count > 0) return false;
        return true;
      }
    }
    /// <summary>
    /// Whether this query has any spans.
    /// </summary>
    public bool HasSpans {
      get { return mSpans.Count > 0; }
    }

    /// <summary>
    /// List of EntityQueryClauses and EntityBooleanOps that make up the query.
    /// </summary>
    public IList<IEntityQueryExpression> QueryExpressions {
      get { return mQueryExpressions; }
    }

    public bool ContainsSubquery {
      get { return GetSubqueries().Count > 0; }
    }

    public bool ContainsSpans {
      get { return mSpans.Count > 0; }
    }

    /// <summary>
    /// Gets or sets whether the results from this query should be stored on the client or kept on the server.
    /// </summary>
    public virtual bool IsQueryCacheable {
      get { return mIsQueryCacheable; }
      set { mIsQueryCacheable = value; }
    }

    /// <summary>
    /// The entity type of this query.
    /// </summary>
    public Type EntityType {
      get { return mEntityType; }
    }

    /// <summary>
    /// The QueryStrategy to use when executing this query.
    /// </summary>
    public QueryStrategy QueryStrategy {
      get { return mQueryStrategy; }
      // Setting the public strategy also resets the internal one. After that, the internal one can
      // be changed on its own through InternalQueryStrategy.
      set {
        mQueryStrategy = value;
        mInternalQueryStrategy = value;
      }
    }

    /// <summary>
    /// The command timeout for the query.
    /// </summary>
    public virtual int CommandTimeout {
      get { return mCommandTimeout; }
      set { mCommandTimeout = value; }
    }

    public virtual FindRowsResultMode FindRowsResultMode {
      get {
        if (ContainsSubquery) return FindRowsResultMode.Implemented | FindRowsResultMode.InvolvesSubqueries;
        return FindRowsResultMode.Implemented;
      }
    }

    internal QueryStrategy InternalQueryStrategy {
      get {
        return mInternalQueryStrategy;
      }
      set {
        mInternalQueryStrategy = value;
      }
    }

    #region Private class Sorter
    internal class Sorter : IComparer {
      public static DataRow[] Sort(DataRow[] pRows, List<EntityOrderBy> pOrderByList) {
        // Returns early because the table is taken from the first row. Sorts the given array in
        // place and returns the same array.
        if (pRows.Length == 0) return pRows;
        var sorter = new Sorter(pRows[0].Table, pOrderByList);
        ArrayList.Adapter(pRows).Sort(sorter);
        return pRows;
      }

      // list of column indices as ordered. 
      private List<int> mColumnIndices;
      private List<EntityOrderBy> mOrderByList;

      // private so the only way to sort is to use the static Sort() function.
      private Sorter(DataTable pTable, List<EntityOrderBy> pOrderByList) {
        mOrderByList = pOrderByList;

        mColumnIndices = new List<int>();
        foreach (var entityOrderBy in mOrderByList) {
          mColumnIndices.Add(pTable.Columns.IndexOf(entityOrderBy.ColumnName));
        }
      }

      #region IComparer Members
      public int Compare(object pX, object pY) {
        var row1 = (DataRow)pX;
        var row2 = (DataRow)pY;

        int indexer = 0;
        // The first order-by column with a difference decides the result; descending negates it.
        foreach (var entityOrderBy in mOrderByList) {
          var index = mColumnIndices[indexer++];
          var comparison = Comparer.Default.Compare(row1[index], row2[index]);
          if (comparison != 0) {
            return entityOrderBy.SortDirection == ListSortDirection.Ascending ? comparison : comparison * -1;
          }
        }
        return 0;
      }
      #endregion
    }
    #endregion

    /// <summary>
    /// Constructor the creates a 'Match all' query based on the specified entity type.
    /// </summary>
    /// <param name="pEntityType">An IEntity type.</param>
    public EntityQuery(Type pEntityType) {
      if (typeof(DynamicEntity).IsAssignableFrom(pEntityType)) {
        EnableUdfQueries = true;
      }
      mEntityType = pEntityType;
    }

    /// <summary>
    /// Constructor the creates a 'Match all' query based on the specified entity type.
    /// </summary>
    /// <param name="pEntityType">An IEntity type.</param>
    /// <param name="pEntityColumn">An EntityColumn</param>
    /// <param name="pOperator">The EntityCompareOp.</param>
    /// <param name="pValue">The value</param>
    public EntityQuery(Type pEntityType, EntityColumn pEntityColumn, EntityQueryOp pOperator, object pValue) :
      this(pEntityType) {
      this.AddClause(new EntityQueryClause(pEntityColumn, pOperator, pValue));
    }

    /// <summary>
    /// Constructor the creates a 'Match all' query based on the specified entity type.
    /// </summary>
    /// <param name="pEntityType">An IEntity type.</param>
    /// <param name="pColumnName">Any valid column in the specified IEntity type.</param>
    /// <param name="pOperator">The EntityCompareOp.</param>
    /// <param name="pValue">The value</param>
    public EntityQuery(Type pEntityType, string pColumnName, EntityQueryOp pOperator, object pValue): 
      this(pEntityType) {
      AddClause(new EntityQueryClause(pColumnName, pOperator, pValue));
    }

    /// <summary>
    /// Copy constructor for an EntityQuery, copies the target entity type, selection criteria.
    /// </summary>
    public EntityQuery(EntityQuery pEntityQuery): this(pEntityQuery.EntityType) {
      // Assigned to the field directly, so the authorization in the setter is not run again. It is
      // set before AddExpressions so that AddClause accepts UDF columns without logging errors.
      // IsQueryCacheable is not copied; the copy starts at true.
      this.mEnableUdfQueries = pEntityQuery.EnableUdfQueries;
      this.mIsSchemaQuery = pEntityQuery.IsSchemaQuery;
      this.mTop = pEntityQuery.Top;
      this.mCommandTimeout = pEntityQuery.CommandTimeout;
      AddExpressions(pEntityQuery.mQueryExpressions);
      this.mQueryStrategy = pEntityQuery.QueryStrategy;
      this.mInternalQueryStrategy = pEntityQuery.InternalQueryStrategy;
      foreach (EntitySpan span in pEntityQuery.GetSpans()) {
        this.AddSpan(span);
      }
      foreach (var entityOrderBy in pEntityQuery.mOrderByList) {
        this.mOrderByList.Add(entityOrderBy);
      }
    }

    /// <summary>
    /// Adds an ascending order by clause to the query based on the specified column.
    /// </summary>
    /// <param name="pColumn">A valid EntityColumn for the query's entity type.</param>
    public void AddOrderBy(EntityColumn pColumn) {
      mOrderByList.Add(new EntityOrderBy(pColumn, ListSortDirection.Ascending));
    }
    /// <summary>
    /// Adds a sorted order by clause to the query based on the specified column.
    /// </summary>
    /// <param name="pColumn">A valid EntityColumn for the query's entity type.</param>
    /// <param name="pSortDirection">How to sort the results.</param>
    public void AddOrderBy(EntityColumn pColumn, ListSortDirection pSortDirection) {
      mOrderByList.Add(new EntityOrderBy(pColumn, pSortDirection));
    }
    /// <summary>
    /// Adds a sorted order by clause to the query based on the specified column.
    /// </summary>
    public void AddOrderBy(EntityOrderBy pOrderBy) {
      mOrderByList.Add(pOrderBy);
    }
    /// <summary>
    /// Remove the specified EntityOrderBy from the list of order by's.
    /// </summary>
    /// <param name="pOrderBy">EntityOrderBy clause to remove.</param>
    public void RemoveOrderBy(EntityOrderBy pOrderBy) {
      mOrderByList.Remove(pOrderBy);
    }
    /// <summary>
    /// Remove any EntityOrderBy referencing the specified EntityColumn. 
    /// </summary>
    /// <param name="pColumn">EntityColumn to remove.</param>
    public void RemoveOrderBy(EntityColumn pColumn) {
      foreach (var orderBy in mOrderByList) {
        if (orderBy.ColumnName == pColumn.ColumnName) {
          // Returning right after Remove avoids moving the enumerator on after the list changed,
          // which List<T> would reject. Only the first order by on that column is removed.
          mOrderByList.Remove(orderBy);
          return;
        }
      }
    }

    /// <param name="pEntityColumn">An EntityColumn to use in the criteria statement.</param>
    /// <param name="pOperator">An EntityCompareOp to use with the specified value.</param>
    /// <param name="pValue">The value to test the entity property.</param>
    public void AddClause(EntityColumn pEntityColumn, EntityQueryOp pOperator, object pValue) {
      this.AddClause(new EntityQueryClause(pEntityColumn, pOperator, pValue));
    }
    /// <param name="pEntityColumn">An EntityColumn to use in the criteria statement.</param>
    /// <param name="pOperator">An EntityCompareOp to use with the specified value.</param>
    /// <param name="pValues">The value to test the entity property.</param>
    public void AddClause(EntityColumn pEntityColumn, EntityQueryOp pOperator, params object[] pValues) {
      this.AddClause(new EntityQueryClause(pEntityColumn, pOperator, pValues));
    }
    /// <param name="pColumnName">$The string value of a column whose underlying type is IComparable.</param>
    /// <param name="pOperator">An EntityCompareOp to use with the specified value.</param>
    /// <param name="pValue">The value to test the entity property.</param>
    public void AddClause(string pColumnName, EntityQueryOp pOperator, object pValue) {
      this.AddClause(new EntityQueryClause(pColumnName, pOperator, pValue));
    }
    /// <param name="pColumnName">$The string value of a column whose underlying type is IComparable.</param>
    /// <param name="pOperator">An EntityCompareOp to use with the specified value.</param>
    /// <param name="pValues">The value to test the entity property.</param>
    public void AddClause(string pColumnName, EntityQueryOp pOperator, params object[] pValues) {
      // The array is cast to object, so it reaches the single-value clause constructor as one
      // value. The EntityColumn overload above passes it to the params constructor.
      this.AddClause(new EntityQueryClause(pColumnName, pOperator, (object)pValues));
    }
    /// <summary>
    /// Adds a subquery that represents the current EntityQuery's entity type with relation to
    /// a parent or child entity.
    /// </summary>
    /// <example>
    /// 	<code>
    /// 		EntityQuery kittyQuery = new EntityQuery(typeof(Kitty));
    /// 		kittyQuery.AddSubquery(Kitty.SuperRelation);
    ///   </code>
    /// </example>
    public EntitySubquery AddSubquery(EntityRelation pEntityRelation) {
      // A self relation matches the first branch and becomes a parent link. A relation that does
      // not touch this type returns null and adds nothing.
      if (pEntityRelation.ChildType == this.EntityType) {
        return this.AddSubquery(new EntitySubquery(pEntityRelation.ToParent));
      }
      else if (pEntityRelation.ParentType == this.EntityType) {
        return this.AddSubquery(new EntitySubquery(pEntityRelation.ToChild));
      }
      else {
        return null;
      }
    }

    /// <summary>
    /// Create a new subquery using an EntityRelationLink. 
    /// </summary>
    /// <param name="pEntityRelationLink">The relation link from which to construct the subquery.</param>
    /// <returns>EntitySubquery</returns>
    public EntitySubquery AddSubquery(EntityRelationLink pEntityRelationLink) {
      return this.AddSubquery(new EntitySubquery(pEntityRelationLink));
    }
    [Obsolete("Use EntityRelationLink overload instead")]
    public EntitySubquery AddSubquery(EntityRelation pEntityRelation, QueryDirection pQueryDirection) {
      return this.AddSubquery(new EntitySubquery(pEntityRelation, pQueryDirection));
    }

    /// <summary>
    /// Adds the specified operator to the query.
    /// </summary>
    /// <param name="pEntityBooleanOp">An KeyOperator.</param>
    public void AddOperator(EntityBooleanOp pEntityBooleanOp) {
      this.mQueryExpressions.Add(pEntityBooleanOp);
    }
    /// <summary>
    /// Add the specified query clause to the query.
    /// </summary>
    /// <param name="pEntityQueryClause">An QueryClause</param>
    public void AddClause(EntityQueryClause pEntityQueryClause) {
      // An unknown column is only logged, and only when UDF queries are off; the clause is still
      // added. The same applies to an EntityColumn value of another entity type.
      var entityColumn = EntityColumn.GetEntityColumn(this.EntityType, pEntityQueryClause.ColumnName);
      if (entityColumn != null) {
        pEntityQueryClause.ColumnDataType = entityColumn.DataType;
      }
      else {
        if (!EnableUdfQueries) {
          Log.Error(string.Format("Column: '{0}' is not a valid column name for type: {1}. If this is a UDF field you must call EnableUDFQueries before adding any QueryClauses", pEntityQueryClause.ColumnName, this.EntityType));
        }
      }
      if (pEntityQueryClause.ColumnValue is EntityColumn && this.EntityType != ((EntityColumn)pEntityQueryClause.ColumnValue).EntityType) {
        Log.Error("The entity type of the EntityColumn is not valid for this query.");
      }
      this.mQueryExpressions.Add(pEntityQueryClause);
    }

    public static EntityQuery GetSchemaQuery(Type pEntityType) {
      // The only place a new query gets the schema flag; the copy constructor carries it over.
      return new EntityQuery(pEntityType) { mIsSchemaQuery = true };
    }

    public EntitySubquery AddSubquery(EntitySubquery pEntitySubquery) {
      if (pEntitySubquery.EntityRelation.ChildType != this.EntityType &&
        pEntitySubquery.EntityRelation.ParentType != this.EntityType) {
        Log.Error(string.Format("This EntityRelation '{0}' does not have a parent or a child type that matches '{1}'",
          pEntitySubquery.EntityRelation, this.EntityType));
        return null;
      }
      // A subquery whose type is this query's own type is rejected unless the relation links a
      // type to itself.
      if (this.EntityType == pEntitySubquery.EntityType && pEntitySubquery.EntityRelation.ParentType != pEntitySubquery.EntityRelation.ChildType) {
        Log.Error("Invalid query direction for this relation.");
        return null;
      }
      mQueryExpressions.Add(pEntitySubquery);
      return pEntitySubquery;
    }

    /// <summary>
    /// Get all EntitySpans in the this EntityQuery.
    /// </summary>
    /// <returns>A readonly list of all EntitySpans.</returns>
    public IList<EntitySpan> GetSpans() {
      return this.mSpans.AsReadOnly();
    }

    /// <summary>
    /// Add an EntitySpan constructed from the specified EntityRelationLinks.
    /// </summary>
    /// <param name="pEntityRelationLinks">List of EntityRelationLinks to add to a new EntitySpan.</param>
    public void AddSpan(params EntityRelationLink[] pEntityRelationLinks) {
      mSpans.Add(new EntitySpan(pEntityRelationLinks));
    }

    /// <summary>
    /// Add an EntitySpan constructed from the specified EntityRelations.
    /// </summary>
    /// <param name="pEntityRelations">List of EntityRelations to add to a new EntitySpan.</param>
    public void AddSpan(params EntityRelation[] pEntityRelations) {
      mSpans.Add(new EntitySpan(this.mEntityType, pEntityRelations));
    }

    /// <summary>
    /// Add an EntitySpan.
    /// </summary>
    /// <param name="pEntitySpan">EntitySpan to add.</param>
    public void AddSpan(EntitySpan pEntitySpan) {
      mSpans.Add(pEntitySpan);
    }

    /// <summary>
    /// Remove the EntitySpan constructed from the specified EntityRelationLinks.
    /// </summary>
    /// <param name="pEntityRelationLinks">List of EntityRelationLinks to use to construct a new EntitySpan for removal.</param>
    public void RemoveSpan(params EntityRelationLink[] pEntityRelationLinks) {
      // Works only if EntitySpan.Equals matches this new instance to a stored span.
      RemoveSpan(new EntitySpan(pEntityRelationLinks));
    }
    /// <summary>
    /// Remove the specified EntitySpan.
    /// </summary>
    /// <param name="pEntitySpan">The EntitySpan to remove.</param>
    public void RemoveSpan(EntitySpan pEntitySpan) {
      if (mSpans != null) {
        mSpans.Remove(pEntitySpan);
      }
    }

    public IList<EntityOrderBy> GetOrderByClauses() {
      return mOrderByList.AsReadOnly();
    }
    public void Merge(EntityQuery pQuery) {
      if (this.EntityType != pQuery.EntityType) {
        throw new ArgumentException("EntityQuery.Merge requires that the entity type of both queries be the same", "pQuery");
      }
      // Each side is completed first so that it reduces to one operand. The And joining the two is
      // only added by a later ResolveMissingOperators call. pQuery is changed too.
      this.ResolveMissingOperators();
      pQuery.ResolveMissingOperators();
      AddExpressions(pQuery.mQueryExpressions);
    }
    public void Clear() {
      this.mQueryExpressions.Clear();
    }
    public void ClearSpans() {
      mSpans.Clear();
    }
    public void ClearOrderBy() {
      mOrderByList.Clear();
    }
    public void UpdateUnderlyingTypes(string pDataSourceExtension) {
      EntityTable table = EntityTypeInfo.GetPrototypeTable(this.EntityType, pDataSourceExtension);
      // A prototype table with no columns leaves every clause's underlying type untouched.
      if (table.Columns.Count == 0) { // Empty type
        return;
      }
      foreach (var expr in this.QueryExpressions) {
        var clause = expr as EntityQueryClause;
        if (clause != null) {
          DataColumn col = table.Columns[clause.ColumnName];
          clause.UnderlyingColumnDataType = col.DataType;
        }
        else {
          EntitySubquery subquery = expr as EntitySubquery;
          if (subquery != null) {
            subquery.UpdateUnderlyingTypes(pDataSourceExtension);
          }
        }
      }
    }
    public virtual object Clone() {
      return new EntityQuery(this);
    }
    /// <summary>
    /// Counts operands of the postfix expression and appends one And for each operand left
    /// unjoined. A binary operator joins two operands into one; Not does not change the count.
    /// Example: [A, B, Or, C] gives A→1, B→2, Or→1, C→2, so one And is appended: [A, B, Or, C,
    /// And].
    /// </summary>
    public void ResolveMissingOperators() {
      int count = 0;
      foreach (IEntityQueryExpression expr in QueryExpressions) {
        if (expr is EntityQueryClause || expr is EntitySubquery) {
          count++;
        }
        else if (!EntityBooleanOp.Not.Equals(expr) && count >= 2) {
          count--;
        }
      }
      for (int i = 1; i < count; i++) {
        this.AddOperator(EntityBooleanOp.And);
      }
    }
    public IList<Type> GetSubqueryEntityTypes() {
      List<Type> entityTypes = new List<Type>();
      // Depth first, including nested subqueries; duplicate types are kept.
      foreach (EntitySubquery subquery in GetSubqueries()) {
        entityTypes.Add(subquery.EntityType);
        if (subquery.GetSubqueries().Count > 0) {
          entityTypes.AddRange(subquery.GetSubqueryEntityTypes());
        }
      }
      return entityTypes;
    }
    public IList<EntitySubquery> GetSubqueries() {
      List<EntitySubquery> subqueries = new List<EntitySubquery>();

      foreach (IEntityQueryExpression expr in this.mQueryExpressions) {
        EntitySubquery msq = expr as EntitySubquery;
        if (msq != null) {
          subqueries.Add(msq);
        }
      }
      return subqueries;
    }

    /// <summary>
    /// Get all the entity types of the EntitySpans in this EntityQuery.
    /// These are the entity types that will be returned in the query result, if
    /// the EntityQuery has any EntitySpans.
    /// </summary>
    public IList<Type> GetSpanEntityTypes() {
      List<Type> entityTypes = new List<Type>();
      foreach (EntitySpan span in GetSpans()) {
        foreach (EntityRelationLink link in span.EntityRelationLinks) {
          // One entry per link, so a type reached twice appears twice.
          entityTypes.Add(link.ToType);
        }
      }
      return entityTypes;
    }

    internal void ProcessFetchResult(PersistenceManager pPm, DataSet pDataSet) {
      if (GetSpans().Count == 0) return;

      DataTable table = pDataSet.Tables[EntityTable.GetTableName(this.EntityType)];
      List<DataRow> subrows = new List<DataRow>();
      // Walks each span one link at a time and records a RelationQuery in the query cache for
      // every row at that level. Rows for the next level are only gathered before the last link,
      // since nothing follows it.
      foreach (var span in GetSpans()) {
        IEnumerable rows = table.Rows;
        int count = span.EntityRelationLinks.Count;
        for (int i = 0; i < count; i++) {
          EntityRelationLink link = span.EntityRelationLinks[i];
          DataRelation dr = link.EntityRelation.ToDataRelation(pDataSet, false);
          foreach (DataRow row in rows) {
            PrimaryKey key = GetPrimaryKey(link.FromType, row);
            pPm.QueryCache.Add(new RelationQuery(key, link));
            if (i < count - 1) {
              // The link's direction decides whether the next level is the child rows or the
              // parent rows of the DataRelation.
              if (link.QueryDirection == QueryDirection.ChildQuery) {
                subrows.AddRange(row.GetChildRows(dr));
              }
              else {
                subrows.AddRange(row.GetParentRows(dr));
              }
            }
          }
          rows = subrows;
          subrows = new List<DataRow>();
        }
      }
    }

    private static PrimaryKey GetPrimaryKey(Type pType, DataRow pRow) {
      DataColumn[] cols = pRow.Table.PrimaryKey;
      object[] keyValues = new object[cols.Length];
      // Values follow the column order of the table's primary key.
      for (int i = 0; i < cols.Length; i++) {
        keyValues[i] = pRow[cols[i]];
      }
      return new PrimaryKey(pType, keyValues);
    }

    /// <summary>
    /// Determines whether the specified Object is equal to the current Object.
    /// </summary>
    /// <param name="pObject">The Object to compare with the current Object.</param>
    /// <returns>
    /// true if the specified Object is equal to the current Object; otherwise, false.
    /// </returns>
    public override bool Equals(Object pObject) {
      if (this == pObject) {
        return true;
      }

      EntityQuery query = pObject as EntityQuery;
      if (query == null) {
        return false;
      }

      if (query.EntityType != this.EntityType) {
        return false;
      }

      if (query.IsSchemaQuery != this.IsSchemaQuery) {
        return false;
      }

      if (!CollectionFns.Equals(query.mSpans, this.mSpans)) {
        return false;
      }

      if (!CollectionFns.Equals(query.mOrderByList, this.mOrderByList)) {
        return false;
      }

      if (query.mTop != this.mTop) {
        return false;
      }

      var otherList = query.QueryExpressions;
      var thisList = this.QueryExpressions;
      IList<IEntityQueryExpression> list;
      int count;
      if (otherList.Count > thisList.Count) {
        list = otherList;
        count = thisList.Count;
      }
      else {
        list = thisList;
        count = otherList.Count;
      }
      // Expressions must match position by position. Extra trailing entries on the longer list may
      // only be And, so [A, B] equals [A, B, And], which is the shape ResolveMissingOperators
      // produces.
      for (int i = 0; i < count; i++) {
        if (!otherList[i].Equals(thisList[i])) return false;
      }
      for (int i = count; i < list.Count; i++) {
        if (!EntityBooleanOp.And.Equals(list[i])) return false;
      }

      return true;
    }

    /// <summary>
    /// Serves as a hash function for a particular type.
    /// </summary>
    /// <returns>
    /// A hash code for the current Object.
    /// </returns>
    public override int GetHashCode() {
      int code = this.EntityType.GetHashCode() ^ this.mTop.GetHashCode();
      foreach (var expr in mQueryExpressions) {
        // Compared by reference so every And entry is left out of the hash, matching Equals, which
        // treats trailing Ands as not significant.
        if ((Object)expr != (Object)EntityBooleanOp.And) {
          code ^= expr.GetHashCode();
        }
      }
      foreach (var entityOrderBy in mOrderByList) {
        code ^= entityOrderBy.GetHashCode();
      }
      return code;
    }

    /// <summary>
    /// Returns a <see cref="T:System.String"/> that represents the current <see cref="T:System.Object"/>.
    /// </summary>
    /// <returns>
    /// A <see cref="T:System.String"/> that represents the current <see cref="T:System.Object"/>.
    /// </returns>
    public override string ToString() {
      StringBuilder sb = new StringBuilder(256);
      sb.Append("EntityQuery: [");
      sb.Append(EntityType.Name);
      sb.Append("] ");
      if (mTop > 0) {
        sb.Append(string.Format(" Top:{0} ", mTop));
      }
      sb.Append(EntityQueryDataFormatter.GetWhereExpression(this));
      return sb.ToString();
    }

    public virtual DataRow[] FindRows(PersistenceManager pPersistenceManager) {
      // Sorting and Top are applied in memory here, after the set evaluation. Example: Top 10 with
      // 25 rows returns the first 10 after sorting.
      if (ContainsSubquery) {
        DataRow[] dataRows = FindRowsInvolvingSubquery(pPersistenceManager);
        if (mOrderByList.Count > 0) {
          dataRows = EntityQuery.Sorter.Sort(dataRows, mOrderByList);
        }
        if (mTop == 0 || dataRows.Length <= mTop) {
          return dataRows;
        }
        else {
          DataRow[] dataRows2 = new DataRow[mTop];
          Array.Copy(dataRows, dataRows2, mTop);
          return dataRows2;
        }
      }

      String queryStr = EntityQueryDataFormatter.GetWhereExpression(this);
      // Only a DataSourceOnly query logs and returns no rows; any other strategy throws.
      if (queryStr.Length > 8000) {
        if (this.QueryStrategy == QueryStrategy.DataSourceOnly) {
          Log.Error("Query exceeds 8000 characters and cannot be executed against cache.");
          return new DataRow[0];
        }
        throw new System.InvalidOperationException("Unable to construct in-memory query expression - expression is more than 8000 chars long. " +
        "Please try to restrict the size of this query expression.");
      }
      EntityTable table = pPersistenceManager.GetTable(EntityType);
      String sortOrder = this.BuildSortOrder();
      if (this.InternalQueryStrategy != null && CacheSearchStrategy.DynamicIndexing == this.InternalQueryStrategy.CacheSearchStrategy) {
        // Use DataView b/c it uses an index on the local cache only when DataViewRowState.CurrentRows is specified
        DataView filteredRows = new DataView(table, queryStr, sortOrder, DataViewRowState.CurrentRows);
        // Top 0 means no limit. Example: Top 5 with 3 matching rows gives 3; Top 5 with 20 rows
        // gives 5.
        int count = (mTop == 0 || mTop > filteredRows.Count) ? filteredRows.Count : mTop;
        // The array's element type is the entity type, so the cast to DataRow[] needs EntityType
        // to derive from DataRow. Storing a row of any other type into it raises
        // ArrayTypeMismatchException.
        DataRow[] returnRows = (DataRow[])Array.CreateInstance(this.EntityType, count);
        for (int i = 0; i < count; i++) {
          returnRows[i] = filteredRows[i].Row;
        }
        return returnRows;
      }
      else {
        DataRow[] filteredRows = (sortOrder == String.Empty) ? table.Select(queryStr) : table.Select(queryStr, sortOrder);
        int count = (mTop == 0 || mTop > filteredRows.Length) ? filteredRows.Length : mTop;
        DataRow[] returnRows = (DataRow[])Array.CreateInstance(this.EntityType, count);
        Array.Copy(filteredRows, returnRows, count);
        return returnRows;
      }
    }

    public bool InQueryCache(QueryCache pQueryCache) {
      // If the whole entity type is cached, any plain query can be answered from cache. Spans and
      // subqueries need related rows, so they are excluded.
      if (!ContainsSpans && !ContainsSubquery && pQueryCache.ContainsRaw(this.EntityType)) {
        return true;
      }
      var hasOrderBy = mOrderByList.Count > 0;
      var hasTop = Top > 0;
      // The same query without Top and order by covers every row this one can return. With only an
      // order by, no exact match can exist, because AddToQueryCache strips the order by when there
      // is no Top.
      if (hasTop || hasOrderBy) {
        // If there is a top or an orderby then check for a range
        var copy = new EntityQuery(this);
        copy.ClearOrderBy();
        copy.Top = 0;
        if (pQueryCache.ContainsRaw(copy)) return true;
        if (!hasTop) return false;
      }
      return pQueryCache.ContainsRaw(this);
    }

    public void AddToQueryCache(QueryCache pQueryCache) {
      // Schema queries are never cached.
      if (!IsSchemaQuery) {
        // The copy has its own lists, so later changes to this query do not alter the cached
        // entry. Clause objects are shared, but subqueries are cloned.
        EntityQuery copy = (EntityQuery)this.Clone();
        // Without a Top, ordering does not change which rows are returned, so the entry is stored
        // unordered. With a Top, the order decides which rows are kept, so it stays.
        if ((Top == 0) && (mOrderByList.Count > 0)) {
          //If there is an orderBy, and no top then clear orderBy when adding to cache - effectively ignoring it
          copy.ClearOrderBy();
        }
        pQueryCache.AddRaw(copy);
      }
    }

    private String BuildSortOrder() {
      if (mOrderByList.Count == 0 && mTop == 0) {
        return String.Empty;
      }

      StringBuilder sortOrder = new StringBuilder();
      foreach (var entityOrderBy in mOrderByList) {
        if (sortOrder.Length > 0) {
          sortOrder.Append(", ");
        }
        sortOrder.Append(entityOrderBy.ColumnName);
        sortOrder.Append(' ');
        sortOrder.Append((entityOrderBy.SortDirection == ListSortDirection.Ascending) ? "ASC" : "DESC");
      }

      // With a Top, primary key columns not already ordered on are appended ascending, so the rows
      // cut off by Top are fixed. Example: order by Name DESC on a type keyed by Id gives "Name
      // DESC, Id ASC". With Top but no order by, it gives "Id ASC".
      if (mTop != 0) {
        var  prototypePk = new List<DataColumn>(EntityTypeInfo.GetPrototypeTable(EntityType).PrimaryKey);
        foreach (DataColumn column in new IterIsolate(prototypePk)){
          foreach (var entityOrderBy in mOrderByList) {
            if (entityOrderBy.ColumnName == column.ColumnName) {
              prototypePk.Remove(column);
            }
          }
        }
        if (prototypePk.Count > 0) {
          foreach (DataColumn column in prototypePk) {
            if (sortOrder.Length > 0) {
              sortOrder.Append(", ");
            }
            sortOrder.Append(column.ColumnName);
            sortOrder.Append(" ASC");
          }
        }
      }

      return sortOrder.ToString();
    }

    /// <summary>
    /// Throws because this type only searches the local cache through FindRows; it is virtual so
    /// subclasses can fetch from a data source.
    /// </summary>
    public virtual void Fetch(DataSet pDataSet, IDataSourceKey pDataSourceKey) {
      throw new FensaFenException("This EntityQuery cannot be used against the back-end datasource");
    }
    public virtual void Fetch(DataSet pDataSet, IDataSourceKey pDataSourceKey, Session pGarvinexSession) {
      throw new FensaFenException("This EntityQuery cannot be used against the back-end datasource");
    }

    [NonSerialized]
    private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

    private void AddExpressions(ICollection<IEntityQueryExpression> pExpressions) {
      foreach (var entityQueryExpression in pExpressions) {
        this.AddExpression(entityQueryExpression);
      }
    }
    private void AddExpression(IEntityQueryExpression pExpr) {
      if (pExpr is EntityQueryClause) {
        AddClause((EntityQueryClause)pExpr);
      }
      else if (pExpr is EntityBooleanOp) {
        AddOperator((EntityBooleanOp)pExpr);
      }
      else if (pExpr is EntitySubquery) {
        EntitySubquery sq = (EntitySubquery)pExpr;
        AddSubquery((EntitySubquery)sq.Clone());
      }
      else {
        throw new FensaFenException("Invalid object type for Add: " + pExpr.GetType());
      }
    }

    private DataRow[] FindRowsInvolvingSubquery(PersistenceManager pPersistenceManager) {
      // This appends Ands to this query's own expression list. Equals and GetHashCode ignore
      // trailing Ands, so cached equality is unchanged.
      this.ResolveMissingOperators();

      // Evaluates the postfix list with a stack of row collections. A clause or subquery pushes
      // its rows, Not replaces the top with every other row of the table, and And/Or pop two and
      // push their intersection or union. An operator without enough operands is skipped.
      Stack stack = new Stack();
      ICollection ic;
      foreach (var qexpr in QueryExpressions) {
        if (qexpr is EntityQueryClause) {
          EntityQueryClause qc = (EntityQueryClause)qexpr;
          // A single-clause query with no subquery, so FindRows takes the cache-filter path. It
          // carries over the internal strategy and the UDF flag; setting that flag to true runs
          // the authorization check again.
          EntityQuery lq = new EntityQuery(EntityType) {
            InternalQueryStrategy = this.InternalQueryStrategy,
            EnableUdfQueries = this.EnableUdfQueries
          };
          lq.AddClause(qc);
          ic = lq.FindRows(pPersistenceManager);
          stack.Push(ic);
        }
        else if (qexpr is EntitySubquery) {
          EntitySubquery subquery = (EntitySubquery)qexpr;
          subquery.InternalQueryStrategy = this.InternalQueryStrategy;
          ic = subquery.FindSuperRows(pPersistenceManager);
          stack.Push(ic);
        }
        else if (qexpr is EntityBooleanOp) {
          EntityBooleanOp op = (EntityBooleanOp)qexpr;
          if (op == EntityBooleanOp.Not) {
            if (stack.Count < 1) {
              continue;
            }
            DataRowCollection queryRows = pPersistenceManager.GetTable(EntityType).Rows;
            ICollection pop = (ICollection)stack.Pop();
            ic = Set.Subtract(queryRows, pop).Items;
          }
          else {
            if (stack.Count < 2) {
              continue;
            }
            ICollection rs1 = (ICollection)stack.Pop();
            ICollection rs2 = (ICollection)stack.Pop();
            ic = (op == EntityBooleanOp.And) ? Set.Intersect(rs1, rs2).Items : Set.Union(rs1, rs2).Items;
          }
          stack.Push(ic);
        }
        else {
          throw new FensaFenException("Invalid query clause");
        }
      }
      // The stack is non-empty here, because this path only runs when at least one subquery is
      // present and each one pushes a result.
      ic = (ICollection)stack.Pop();
      return (DataRow[])new Set(ic).ToArray(EntityType);
    }
    void IMakeDynamic.MakeSerializable() {
      // Until Reset is called, EntityType is null.
      this.mEntityType = null;
    }
    void IMakeDynamic.Reset(Type pType) {
      this.mEntityType = pType;
    }
  }
}
