using System;
using System.Collections;

namespace FensaFen.Persistence {
  /// <summary>
  /// The <c>QueryCache</c> is used internally to keep track of queries
  /// </summary>
  public class QueryCache {

    #region Fields
    /// <summary>
    /// One table holds keys of mixed kinds: entity Types, PrimaryKeys, queries and raw objects. The
    /// DateTime value records the time of the last add and is not read by this class.
    /// </summary>
    private IDictionary mExistingQueryMap = new Hashtable();
    #endregion

    /// <summary>
    /// A collection of all queries that exist within the cache.
    /// </summary>
    public ICollection Keys {
      get { return mExistingQueryMap.Keys; }
    }

    /// <summary>
    /// Checks to see if an <see cref="IEntityQuery" /> has been previously added to the <c>QueryCache</c> or a related <see cref="Entity" />
    /// added via its <see cref="Entity.PrimaryKey" />.
    /// </summary>
    /// <remarks>When querying, if the <c>EntityQuery</c> or <c>PrimaryKey</c> already exists in the <c>QueryCache</c>, that query
    /// is skipped. If <c>ForceRefresh</c> is true, the query will be executed and the results still skipped if already present in the
    /// <c>EntityManager</c>.
    /// <para><see cref="IEntityQuery" /> is either an <see cref="EntityQuery" /> or <see cref="RelationQuery" /> instance.</para>
    /// <para>Using the <see cref="IEntityQuery.InQueryCache" /> method, the check is performed on all children of the root
    /// instance of <see cref="IEntityQuery" />. In the case of a <see cref="RelationQuery" />, the query cache checks for the
    /// <see cref="RelationQuery" />, the <see cref="EntityRelationLink" /> and all parameters passed to execute it.</para>
    /// <para>This method does not apply to <see cref="SavedQuery" />.</para>
    /// <example>This example shows that when a <see cref="RelationQuery" /> with parameters is added to the <c>QueryCache</c>,
    /// that another <see cref="RelationQuery" /> won't be added for the same <see cref="RelationQuery" />, the same
    /// <see cref="EntityRelationLink" />, with the same parameters.
    /// <code lang="cs">
    /// [C#]
    /// RelationQuery customerOrdersQuery = new RelationQuery&lt;Order&gt;(Customer.Orders, Customer.LastName);
    /// customerOrdersQuery.AddToQueryCache(mPersistenceManager.QueryCache);
    /// Assert.IsTrue(customerOrdersQuery.InQueryCache(mPersistenceManager.QueryCache));
    /// Assert.IsTrue(mPersistenceManager.QueryCache.Contains(customerOrdersQuery));
    /// Assert.IsTrue(Customer.Orders.IsLoaded(Customer.LastName));
    /// </code>
    /// <code lang="vb">
    /// [Visual Basic]
    /// Dim customerOrdersQuery As RelationQuery(Of Order) = New RelationQuery(Of Order)(Customer.Orders, Customer.LastName)
    /// customerOrdersQuery.AddToQueryCache(mPersistenceManager.QueryCache)
    /// Assert.IsTrue(customerOrdersQuery.InQueryCache(mPersistenceManager.QueryCache))
    /// Assert.IsTrue(mPersistenceManager.QueryCache.Contains(customerOrdersQuery))
    /// Assert.IsTrue(Customer.Orders.IsLoaded(Customer.LastName))
    /// </code>
    /// <code lang="cs">
    /// [C#]
    /// [TestFixtureSetup]
    /// public void TestFixtureSetup() {
    ///   // use the MsAccess test db.
    ///   mDb = TestDb.CreateMsAccessTestDb();
    ///   // turn on logging to see how database access is minimized.
    ///   // FYI, ctrl+shift+L swaps between .NET and FensaFen logging.
    ///   mLogOn = FensaFenConfig.Instance.Debug.LogSql;
    ///   FensaFenConfig.Instance.Debug.LogSql = true;
    /// }
    ///
    /// [Test]
    /// public void RelationQueryCaching() {
    ///   // initial query for the customer with last name "Lang" plus contained relations (orders, paymentType).
    ///   Customer lang = 
    ///     mdb.Customer.ExpandRelationsQuery().WhereEquals(Db.Customer.LastName, "Lang").First();
    ///   // cache is empty so the query will be executed and return a result.
    ///   Assert.IsTrue(dbLog.QueryExecutedLine.Length > 0, "1st: Expected count query to be executed");
    ///
    ///   // grab the entities in the RelationQuery property and add state change events.
    ///   EntityList&lt;Order&gt; orders = lang.Orders;
    ///   int fetchCount = orders.Count;
    ///   orders.StateChanged += new EntityCollectionChangedHandler(OnOrdersStateChanged);
    ///   orders.CollectionChanged += new CollectionChangeEventHandler(OnOrdersCollectionChanged);
    ///
    ///   // execute the same query; nothing happens because the cache already has this info.
    ///   lang.Orders.QueryIfNotLoaded();
    ///   Assert.IsFalse(dbLog.QueryExecutedLine.Length > 0, "2nd: No SQL to run, all restults already in cache");
    /// }   
    /// </code></example></remarks>
    /// <param name="pEntityQuery">Any type of <see cref="IEntityQuery" /> instance.</param>
    /// <returns>True if the <c>IEntityQuery</c> has been added or does not need to be added.</returns>
    public bool Contains(IEntityQuery pEntityQuery) {
      // The query itself decides which keys to test, including those of its child queries.
      return pEntityQuery.InQueryCache(this);
    }

    /// <summary>
    /// Checks to see if an <see cref="RelationQuery" /> instance has already been
    /// cached or a <see cref="PrimaryKey" /> on another <see cref="RelationQuery" /> or <see cref="EntityQuery{T}" /> has cached.
    /// </summary>
    /// <remarks>When querying, if the <c>RelationQuery</c> or <c>PrimaryKey</c> already exists in the <c>QueryCache</c>, that query
    /// is skipped. If <c>ForceRefresh</c> is true, the query will be executed and the results still skipped if already present in the
    /// <c>EntityManager</c>.<para>This method does not apply to <see cref="SavedQuery" />.</para></remarks>
    /// <param name="pRelationQuery">Any type of <see cref="RelationQuery" /> instance.</param>
    /// <returns>True if the <c>RelationQuery</c> has been added or does not need to be added.</returns>
    public bool Contains(RelationQuery pRelationQuery) {
      // A cached entity Type covers every query into that type, so the relation query itself does
      // not need to be present.
      if(this.mExistingQueryMap.Contains(pRelationQuery.EntityRelationLink.ToType)) return true;
      return this.mExistingQueryMap.Contains(pRelationQuery);
    }

    /// <summary>
    /// Checks to see if a <see cref="PrimaryKey" /> instance has already been
    /// cached by a previous <see cref="RelationQuery" /> or <see cref="EntityQuery{T}" />.
    /// </summary>
    /// <remarks>When querying, if the <c>PrimaryKey</c> already exists in the <c>QueryCache</c>, that query
    /// is skipped. If <c>ForceRefresh</c> is true, the query will be executed and the results still skipped if already present in the
    /// <c>EntityManager</c>.<para>This method does not apply to <see cref="SavedQuery" />.</para></remarks>
    /// <param name="pPrimaryKey"><c>PrimaryKey</c> to check for presence in the <c>QueryCache</c>.</param>
    /// <returns>True if the <c>PrimaryKey</c> has been added or does not need to be added.</returns>
    public bool Contains(PrimaryKey pPrimaryKey) {
      // Adding a whole Type marks every key of that type as loaded.
      if(this.mExistingQueryMap.Contains(pPrimaryKey.EntityType)) return true;
      return this.mExistingQueryMap.Contains(pPrimaryKey);
    }

    /// <summary>
    /// Checks to see if an <c>Object</c> has been previously added to the <c>QueryCache</c>.
    /// </summary>
    /// <remarks>When querying, if an <c>Object</c> is found in the <c>QueryCache</c> that Object is skipped.</remarks>
    /// <param name="pObject"><c>Object</c> to check for presence in the <c>QueryCache</c>.</param>
    /// <returns>True if the <c>Object</c> is present in the <c>QueryCache</c>.</returns>
    public bool ContainsRaw(Object pObject) {
      return this.mExistingQueryMap.Contains(pObject);
    }

    /// <summary>Add the <see cref="Type" /> onto the <c>QueryCache</c>.</summary>
    /// <remarks>This method is rarely called by the client.</remarks>
    /// <param name="pEntityType">A <c>Type</c> to add to the <c>QueryCache</c>.</param>
    public void Add(Type pEntityType) {
      // Adding the same key again overwrites its timestamp rather than throwing.
      this.mExistingQueryMap[pEntityType] = DateTime.Now;
    }

    /// <summary>Add the <see cref="PrimaryKey" /> onto the <c>QueryCache</c></summary>
    /// <remarks>This method is rarely called by the client.</remarks>
    /// <param name="pPrimaryKey"><see cref="PrimaryKey" /> instance to add.</param>
    public void Add(PrimaryKey pPrimaryKey) {
      this.mExistingQueryMap[pPrimaryKey] = DateTime.Now;
    }

    /// <summary>Add the <see cref="PrimaryKeyList" /> onto the <c>QueryCache</c></summary>
    /// <remarks>This method is rarely called by the client.</remarks>
    /// <param name="pPkList"><see cref="PrimaryKeyList" /> instance to add.</param>
    public void Add(PrimaryKeyList pPkList) {
      // Each key is added separately. The list's EntityType itself is not added, so a Contains
      // check by type stays false.
      foreach(PrimaryKey lPk in pPkList) {
        this.Add(lPk);
      }
    }

    /// <summary>Add an <see cref="IEntityQuery" /> onto the <c>QueryCache</c></summary>
    /// <param name="pEntityQuery">Any <see cref="IEntityQuery" />, including <see cref="EntityQuery" />,
    /// <see cref="Entity.QueryCompiled" />, <see cref="PersistenceManager.Fetch{T}(PrimaryKeyList,MergeStrategy)" />,
    /// <see cref="PersistenceManager.Fetch{T}(PrimaryKeyList)" /> and <see cref="RelationQuery" />.</param>
    public void Add(IEntityQuery pEntityQuery) {
      pEntityQuery.AddToQueryCache(this);
    }

    /// <summary>Add an <c>Object</c> onto the <c>QueryCache</c></summary>
    /// <remarks>This method is rarely called by the client.</remarks>
    /// <param name="pObject">.NET <c>Object</c> instance.</param>
    public void AddRaw(Object pObject) {
      // A match depends on the object's own Equals and GetHashCode.
      this.mExistingQueryMap[pObject] = DateTime.Now;
    }

    /// <summary>Add an <see cref="RelationQuery" /> onto the <c>QueryCache</c></summary>
    /// <remarks>This method is rarely called by the client. This method is not related to <see cref="SavedQuery" />.</remarks>
    /// <param name="pRelationQuery">The <see cref="RelationQuery" /> instance.</param>
    public void Add(RelationQuery pRelationQuery) {
      this.mExistingQueryMap[pRelationQuery] = DateTime.Now;
    }

    /// <summary>Remove an item based upon the <c>Type</c>.</summary>
    /// <remarks>This method is rarely called by the client.</remarks>
    /// <param name="pEntityType">Any <see cref="Entity" />-derived <c>Type</c>.</param>
    public void Remove(System.Type pEntityType) {
      // Removing a Type does not remove PrimaryKeys or queries cached for it, so those still
      // answer Contains.
      mExistingQueryMap.Remove(pEntityType);
    }

    /// <summary>Remove an item based upon the <see cref="PrimaryKey" />.</summary>
    /// <remarks>This method is rarely called by the client.</remarks>
    /// <param name="pPkList"><see cref="PrimaryKeyList" /> to remove from the query cache.</param>
    public void Remove(PrimaryKeyList pPkList) {
      foreach(PrimaryKey lPk in pPkList) {
        this.Remove(lPk);
      }
    }

    /// <summary>Remove an item based upon the <see cref="PrimaryKey" />.</summary>
    /// <remarks>This method is rarely called by the client.</remarks>
    /// <param name="pPrimaryKey"><see cref="PrimaryKey" /> to remove from the query cache.</param>
    public void Remove(PrimaryKey pPrimaryKey) {
      // Lookup uses PrimaryKey's Equals and GetHashCode, so a new key with the same type and
      // values removes the stored one.
      this.mExistingQueryMap.Remove(pPrimaryKey);
    }

    /// <summary>Remove an item associated with an <see cref="EntityQuery" />.</summary>
    /// <remarks>This method is rarely called by the client.</remarks>
    /// <param name="pEntityQuery"><see cref="EntityQuery" /> to remove from the query cache.</param>
    public void Remove(EntityQuery pEntityQuery) {
      this.mExistingQueryMap.Remove(pEntityQuery);
    }

    /// <summary>Remove an item associated with a <see cref="RelationQuery" />.</summary>
    /// <remarks>This method is rarely called by the client. This method is not related to <see cref="SavedQuery" />.</remarks>
    /// <param name="pRelationQuery"><see cref="RelationQuery" /> to remove from the query cache.</param>
    public void Remove(RelationQuery pRelationQuery) {
      this.mExistingQueryMap.Remove(pRelationQuery);
    }

    /// <summary>Empty the query cache.</summary>
    public void Clear() {
      // After Clear, every query runs again, since nothing is marked as loaded.
      this.mExistingQueryMap.Clear();
    }

  }
}
