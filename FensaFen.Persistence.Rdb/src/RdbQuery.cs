using System;
using System.Data;
using FensaFen.Util;
using FensaFen.Rdb;
using FensaFen.Persistence;

using log4net;
using System.Reflection;
using Garvinex.Server.SessionManagement;



namespace FensaFen.Persistence.Rdb {
  /// <summary>
  /// This class describes a database query. 
  /// </summary>
  [Serializable]
  public class RdbQuery : EntityQuery, ICloneable {


    private bool mSuppressQueryInversion;

    /// <summary>
    /// Determine whether the query will be inverted if it contains a sub-query.
    /// If this is set to <b>true</b>, the query results may contain rows whose parents
    /// do not match the query.  If this is <b>false</b>, the parents of all rows in the
    /// results will match the query criteria.
    /// </summary>
    /// <value>
    /// A <c>Boolean</c> value.  False by default.
    /// </value>
    /// <remarks>
    /// This property is external logic, and is ignored by the <see cref="EntityQuery.Equals">Equals</see> and <see cref="EntityQuery.GetHashCode">GetHashCode</see> methods.
    /// </remarks>
    public bool SuppressQueryInversion {
      get {
        return mSuppressQueryInversion;
      }
      set {
        mSuppressQueryInversion = value;
        // Turning suppression on marks the query as not cacheable, and turning it off marks it
        // cacheable again. This overwrites any earlier IsQueryCacheable value in both directions,
        // so set this property before setting cacheability explicitly.
        IsQueryCacheable = !value;
      }
    }

    /// <summary>
    /// Returns the current <see cref="FindRowsResultMode"/> for an EntityQuery.
    /// </summary>
    /// <value><see cref="FindRowsResultMode"/> Enumerated Type</value>
    /// <remarks>
    /// This command is run against the values currently in the database.
    /// </remarks>
    public override FindRowsResultMode FindRowsResultMode {
      get {
        // If SuppressQueryInversion is true and the query contains
        // a subquery then upgrade it to BothReturnParentsOnly
        if (this.SuppressQueryInversion && this.ContainsSubquery) {
          // This applies only when both conditions hold. Without a subquery there is nothing to
          // invert, so the base mode stands.
          return FindRowsResultMode.BothReturnParentsOnly;
        }
        else {
          return base.FindRowsResultMode;
        }
      }
    }



    /// <summary>
    /// Initializes a new instance of the <c>RdbQuery</c> class for a specified Entity type.
    /// </summary>
    /// <param name="pEntityType">The Entity type this query will return.</param>
    public RdbQuery(Type pEntityType)
      : base(pEntityType) {
    }
    /// <summary>
    /// Initializes a new instance of the <b>RdbQuery</b> class for a specified Entity type
    /// and initializes a new predicate on a specified property, a <see cref="EntityQueryOp">boolean operator</see>,
    /// and a value to be used with the operator.
    /// </summary>
    /// <param name="pEntityType">The Entity type this query will return.</param>
    /// <param name="pEntityColumn"><see cref="EntityColumn"/> describing the property to use for the first item in the predicate.</param>
    /// <param name="pOperator">The <see cref="EntityQueryOp">boolean operator</see> to be used in the new predicate.</param>
    /// <param name="pValue">The value to be used in the second part of the new predicate. This can be null, if the operator is a &quot;null operator&quot; (<see cref="EntityQueryOp.IsNotNull "/> or <see cref="EntityQueryOp.IsNull"/>).</param>
    public RdbQuery(Type pEntityType, EntityColumn pEntityColumn, EntityQueryOp pOperator, object pValue)
      : base(pEntityType, pEntityColumn, pOperator, pValue) {
    }
    /// <summary>
    /// Initializes a new instance of the <c>RdbQuery</c> class for a specified Entity type
    /// and initializes a new predicate on a specified column, a <see cref="FensaFen.Persistence.EntityQueryOp">boolean operator</see>,
    /// and a value to be used with the operator.
    /// </summary>
    /// <param name="pEntityType">The Entity type this query will return.</param>
    /// <param name="pColumnName">Name of the column to use for the first item in the predicate.</param>
    /// <param name="pOperator">The <see cref="FensaFen.Persistence.EntityQueryOp">boolean operator</see> to be used in the new predicate.</param>
    /// <param name="pValue">The value to be used in the second part of the new predicate. This can be null, if the operator is a &quot;null operator&quot; (<see cref="FensaFen.Persistence.EntityQueryOp.IsNotNull "/> or <see cref="FensaFen.Persistence.EntityQueryOp.IsNull"/>).</param>
    public RdbQuery(Type pEntityType, string pColumnName, EntityQueryOp pOperator, object pValue)
      : base(pEntityType, pColumnName, pOperator, pValue) {
    }
    /// <summary>
    /// Initializes a new instance of the <b>RdbQuery</b> class from another  query instance.
    /// </summary>
    /// <param name="pEntityQuery">An <see cref="EntityQuery"/>.</param>
    public RdbQuery(EntityQuery pEntityQuery)
      : base(pEntityQuery) {

      RdbQuery lRdbQuery = pEntityQuery as RdbQuery;

      if (lRdbQuery != null) {

        // The value is assigned through the property so that the copy's cacheability follows the
        // flag. For a source that is not an RdbQuery, the flag stays false and cacheability is
        // whatever the base constructor set.
        this.SuppressQueryInversion = lRdbQuery.SuppressQueryInversion;
      }

    }

    /// <summary>
    /// Defines a subquery.  Uses an <see cref="EntityRelation"/> to define the subquery.
    /// </summary>
    /// <param name="pEntityRelation">An <see cref="EntityRelation"/> that describes the subquery</param>
    /// <returns>Returns <see cref="RdbSubquery"/> that was added.</returns>
    public RdbSubquery AddSubquery(EntityRelation pEntityRelation) {

      // If the parent type is the root type we will add this subquery as a child
      // of this instance.  Conversely if the child type is the root type we will
      // add the subquery as a parent of this instance.   Note that one of these
      // choices has to apply or the EntityRelation is incorrectly configured
      // for what we are doing here.
      if (pEntityRelation.ChildType == EntityType) {

        // When the child type is the root, the subquery walks toward the parent. The next branch
        // handles the reverse case.
        return this.AddSubquery(new RdbSubquery(pEntityRelation.ToParent));
      }
      else if (pEntityRelation.ParentType == EntityType) {

        return this.AddSubquery(new RdbSubquery(pEntityRelation.ToChild));
      }
      else {
        Log.Error(String.Format("This EntityRelation '{0}' does not have a parent or a child type that matches '{1}'", pEntityRelation, EntityType));
        // Callers get null for a relation that touches neither side of EntityType and must check
        // for it.
        return null;
      }

    }

    /// <summary>
    /// Defines a subquery.  Uses an <see cref="EntityRelationLink"/> to define the subquery. The
    /// <see cref="FensaFen.Persistence.EntityQuery.EntityType"/> of this query must match the
    /// <see cref="FensaFen.Persistence.EntityRelationLink.FromType"/> of the <see cref="FensaFen.Persistence.EntityRelationLink"/>
    /// being added.
    /// </summary>
    /// <param name="pEntityRelationLink">An <see cref="EntityRelationLink"/> that describes the subquery</param>
    /// <returns>Returns the <see cref="RdbSubquery"/> that was added.</returns>
    public RdbSubquery AddSubquery(EntityRelationLink pEntityRelationLink) {

      return this.AddSubquery(new RdbSubquery(pEntityRelationLink));

    }

    /// <summary>
    /// Defines a subquery.
    /// </summary>
    /// <param name="pRdbSubquery">An <see cref="RdbSubquery"/>.</param>
    /// <returns>Returns <see cref="RdbSubquery"/> that was added.</returns>
    public new RdbSubquery AddSubquery(RdbSubquery pRdbSubquery) {
      return (RdbSubquery)base.AddSubquery((EntitySubquery)pRdbSubquery);
    }

    /// <summary>
    /// Creates a deep copy of this query
    /// </summary>
    /// <returns>A clone of this query.</returns>
    /// <remarks>This method is an explicit implementation of <see cref="ICloneable"/></remarks>
    public override object Clone() {

      // NOTE:    DualCloneable<T> is not the way to go for RdbQuery.
      //          This instance with the query connector set to null may later be changed to
      //          a child query instance and then we would be in trouble.

      return new RdbQuery(this);

    }

    /// <summary>
    /// Executes a query against a <see cref="RdbDataSource"/>.
    /// </summary>
    /// <param name="pDataSet">
    /// A <see cref="System.Data.DataSet"/> into which rows will be added.
    /// </param>
    /// <param name="pDataSourceKey">
    /// The <see cref="FensaFen.Rdb.RdbKey"/> used to connect to a <see cref="RdbDataSource"/>.
    /// </param>
    /// <param name="pWebSession">
    /// The session of the current user making the request
    /// </param>
    public override void Fetch(DataSet pDataSet, IDataSourceKey pDataSourceKey, Session pWebSession) {
      
      // The key must be an RdbKey, otherwise the cast throws InvalidCastException.
      AdoHelper lAdoHelper = ((RdbKey)pDataSourceKey).AdoHelper;
      
      RdbQuerySqlFormatter lRdbQuerySqlFormatter = new RdbQuerySqlFormatter(lAdoHelper, 
        QueryStrategy == null ? null : QueryStrategy.TransactionSettings, pWebSession);

      CanonicalSqlQuery lCq = lRdbQuerySqlFormatter.BuildCanonicalQuery(this);

      ParameterizedSql lPsql = lRdbQuerySqlFormatter.BuildSqlSelect(lCq);

	    // All fetches below share this formatter. It is disposed only after the spans and inverted
	    // rows have been loaded.
	    using (lRdbQuerySqlFormatter) {

        // Main rows come first. The span and inversion fetches then add rows of other types to the
        // same DataSet.
        lRdbQuerySqlFormatter.Fetch(EntityType, pDataSet, lPsql, CommandTimeout);

        FetchSpans(lCq, pDataSet, lAdoHelper, lRdbQuerySqlFormatter);

        // Handle query inversion if the query contains a sub-query
        if (ContainsSubquery && !SuppressQueryInversion) {
          FetchInverted(pDataSet, lRdbQuerySqlFormatter, this);
        }
      }
    }

    /// <summary>
    /// Performs eager loading of all relationships in this query.
    /// </summary>
    /// <param name="pCq">The graph of the query</param>
    /// <param name="pDataSet">The <see cref="DataSet"/> containing the data</param>
    /// <param name="pAdoHelper">The <see cref="AdoHelper"/> used to connect to the database.</param>
    /// <param name="formatter">The <see cref="RdbQuerySqlFormatter"/> that built the initial queries</param>
    protected void FetchSpans(CanonicalSqlQuery pCq, DataSet pDataSet, AdoHelper pAdoHelper,
        RdbQuerySqlFormatter formatter) {

      // With no spans, no extra queries are issued.
      if (!HasSpans) {
        return;
      }

      // This holds the paths already fetched across all spans in this call.
      Set lSet = new Set();

      foreach (EntitySpan lSpan in GetSpans()) {
        CanonicalSqlQuery lCq = pCq;
        string lKeyName = "";
        foreach (EntityRelationLink lLink in lSpan.EntityRelationLinks) {
          // Each link is filtered by the previous level's canonical query. For A→B→C, the B rows
          // are restricted to those related to the main results, and the C rows to that B query.
          ParameterizedSql lPsql = formatter.GetSubqueryWhereExpression(lLink.GetInverse(), lCq);
          lCq = formatter.BuildCanonicalQuery(lLink.ToType, lPsql, null);

          // The key is the link path so far, each link followed by " : ". Spans that share a
          // leading path, such as A→B→C and A→B→D, fetch the A and A→B levels once and then only
          // the differing last link.
          lKeyName += lLink + " : ";
          // lCq has already advanced even when the fetch is skipped, because deeper links in this
          // span are built on top of it.
          if (!lSet.Contains(lKeyName)) {
            lSet.Add(lKeyName);
            ParameterizedSql lPql = formatter.BuildSqlSelect(lCq);
            formatter.Fetch(lLink.ToType, pDataSet, lPql, CommandTimeout);
          }
        }
      }
    }

    /// <summary>
    /// Handles query inversion, for users who want the results of the query queryInvert.
    /// </summary>
    /// <param name="pDataSet">The <see cref="DataSet"/> containing the data</param>
    /// <param name="pFormatter">The <see cref="RdbQuerySqlFormatter"/> that built the initial queries</param>
    /// <param name="pQuery">The query, expressed as an <see cref="EntityQuery"/> object model</param>
    protected void FetchInverted(DataSet pDataSet, RdbQuerySqlFormatter pFormatter, EntityQuery pQuery) {

      EntitySubqueryProcessor lProcessor = new EntitySubqueryProcessor(pQuery);

      // Subqueries without NOT are processed first, then the negated ones. The flag decides
      // whether Not is added.
      foreach (EntitySubquery lSubquery in lProcessor.GetSubqueriesWithoutNot()) {
        this.FetchInvertedQuery(pDataSet, pFormatter, pQuery, lSubquery, false);
      }
      foreach (EntitySubquery lSubquery in lProcessor.GetSubqueriesWithNot()) {
        this.FetchInvertedQuery(pDataSet, pFormatter, pQuery, lSubquery, true);
      }
    }

    private void FetchInvertedQuery(DataSet pDataSet, RdbQuerySqlFormatter pFormatter, EntityQuery pQuery, EntitySubquery pSubquery, bool pIsSubqueryWithNot) {

      RdbQuery lInvertedQuery = new RdbQuery(pSubquery);

      // The back-link runs from the subquery's type to the outer type and is merged with the outer
      // query. It selects subquery-type rows related to rows that match the outer criteria.
      RdbSubquery lSubQuery = new RdbSubquery(pSubquery.EntityRelationLink.GetInverse());
      // The UDF setting is copied before Merge so the merged criteria are built with the outer
      // query's setting.
      lSubQuery.EnableUdfQueries = pQuery.EnableUdfQueries;
      lSubQuery.Merge(pQuery);
      lInvertedQuery.AddSubquery(lSubQuery);

      if (pIsSubqueryWithNot) {
        // A subquery reached under NOT gets Not appended after the back-link, so the inverted
        // fetch keeps that negation.
        lInvertedQuery.AddOperator(EntityBooleanOp.Not);
      }

      ParameterizedSql lPsql = pFormatter.BuildSqlSelect(lInvertedQuery);

      pFormatter.Fetch(lInvertedQuery.EntityType, pDataSet, lPsql, CommandTimeout);

      // Handle inversion for a sub-subquery
      EntitySubqueryProcessor lProcessor = new EntitySubqueryProcessor(pSubquery);

      // The recursion passes the inverted query as the outer query, so each nested level stays
      // constrained by the whole chain above it. Recursion depth equals the subquery nesting
      // depth.
      foreach (EntitySubquery lSubSubquery in lProcessor.GetSubqueriesWithoutNot()) {
        this.FetchInvertedQuery(pDataSet, pFormatter, lInvertedQuery, lSubSubquery, false);
      }
      foreach (EntitySubquery lSubSubquery in lProcessor.GetSubqueriesWithNot()) {
        this.FetchInvertedQuery(pDataSet, pFormatter, lInvertedQuery, lSubSubquery, true);
      }
    }

    /// <summary>
    /// Tests equality of two queries.
    /// </summary>
    /// <param name="pObject">An object to test for equality.</param>
    /// <returns>True if queries are logically equal</returns>
    public override bool Equals(object pObject) {

      RdbQuery lQuery = pObject as RdbQuery;

      if (lQuery == null) {
        return false;
      }

      // Only RdbQuery instances can be equal, and the suppression flag takes part in equality.
      return 
        base.Equals(pObject) && 
        this.SuppressQueryInversion == lQuery.SuppressQueryInversion;
    }
    /// <summary>
    /// Serves as a hash function for a particular type, suitable for use 
    /// in hashing algorithms and data structures like a hash table.
    /// </summary>
    /// <returns>A hash code for the current <see cref="EntityQuery"/>.</returns>
    public override int GetHashCode() {

      // bool.GetHashCode is 1 for true and 0 for false, so suppression flips only the lowest bit.
      // This is consistent with Equals comparing the flag.
      return 
        base.GetHashCode() ^ 
        this.SuppressQueryInversion.GetHashCode();
    }
    /// <summary>
    /// Logger
    /// </summary>
    private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
  }

}
