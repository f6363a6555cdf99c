using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;

using FensaFen.Util;

namespace FensaFen.Persistence { 
  /// <summary>
  /// Static class that builds <see cref="EntityQuery" /> for use in retrieving objects inheriting from
  /// <see cref="BaseEntity" />.
  /// </summary>
  /// <remarks>
  /// Typically, developers will use the <c>mgr.Fetch()</c> methods to retrieve <c>IEntity</c>
  /// from the backing store.  However, when more control over the query is required,
  /// creating a subclass of <c>EntityQuery</c> allows developers to build more complex queries.
  /// </remarks>
  public static class EntityQueryBuilder {

    /// <summary>
    /// Builds a single entity query.
    /// </summary>
    /// <param name="pPrimaryKeyColumns">String array of column names marked the as the primary key.</param>
    /// <param name="pPrimaryKey">The <see cref="PrimaryKey" /></param>
    /// <returns>A new <c>EntityQuery</c> based on the primary key columns and primary key.</returns>
    public static EntityQuery BuildQuery(DataColumn[] pPrimaryKeyColumns, PrimaryKey pPrimaryKey) {
      // Each key column is matched by position with the key's values, so Values must hold at least
      // as many entries as there are columns. Consecutive EQ clauses are added with no boolean
      // operator between them; when the query is processed, leftover clauses are ANDed together.
      var query = new EntityQuery(pPrimaryKey.EntityType);
      for (var x = 0; x < pPrimaryKeyColumns.Length; x++) {
        query.AddClause(pPrimaryKeyColumns[x].ColumnName, EntityQueryOp.EQ, pPrimaryKey.Values[x]);
      }
      return query;
    }

    /// <summary>
    /// Builds an entity query from an array of primary keys.
    /// </summary>
    /// <param name="pPrimaryKeyColumns">The columns that represent the primary key of the entity.</param>
    /// <param name="pPrimaryKeys">An array of PrimaryKeys.</param>
    /// <returns>An entity query.</returns>
    public static EntityQuery BuildQuery(DataColumn[] pPrimaryKeyColumns, PrimaryKey[] pPrimaryKeys) {
      var pkList = new PrimaryKeyList(pPrimaryKeys);
      return BuildQuery(pPrimaryKeyColumns, pkList);
    }

    /// <summary>
    /// Builds an entity query from a <see cref="PrimaryKeyList"/>.
    /// </summary>
    /// <param name="pPrimaryKeyColumns">The columns that represent the primary key of the entity.</param>
    /// <param name="pPkList">A <see cref="PrimaryKeyList"/></param>
    /// <returns>An entity query.</returns>
    public static EntityQuery BuildQuery(DataColumn[] pPrimaryKeyColumns, PrimaryKeyList pPkList) {

      // A single key goes through the per-column EQ path rather than an In or OR query. The key's
      // own values are not checked for null here, so a null value becomes an IsNull clause instead
      // of being dropped.
      if (pPkList.Count == 1) return BuildQuery(pPrimaryKeyColumns, pPkList[0]);

      string[] columnNames = GetColumnNames(pPrimaryKeyColumns);
      IList values = new ArrayList();

      // With a single key column, each key contributes its first value, and the values are
      // combined into one In clause.
      if (columnNames.Length == 1) {
        foreach (PrimaryKey primaryKey in pPkList) {
          // Keys containing a null or DBNull value are skipped. If every key is skipped, the
          // overload called next throws because the value list is empty.
          if (IsValidPrimaryKey(primaryKey)) {
            values.Add(primaryKey.Values[0]);
          }
        }
        return BuildQuery(pPkList.EntityType, columnNames[0], (ICollection)values);
      } else {
        foreach (PrimaryKey primaryKey in pPkList) {
          if (IsValidPrimaryKey(primaryKey)) {
            // Each entry is the key's whole value array, and the multi-column overload reads it as
            // object[] by column position.
            values.Add(primaryKey.Values);
          }
        }
        return BuildQuery(pPkList.EntityType, columnNames, (ICollection)values);
      }
    }

    /// <summary>
    /// Returns false as soon as any component is null or DBNull, so a key counts as valid only when
    /// all of its values are present.
    /// </summary>
    private static bool IsValidPrimaryKey(PrimaryKey pPrimaryKey) {
      foreach (var value in pPrimaryKey.Values) {
        if (value == null || value == DBNull.Value) {
          return false;
        }
      }
      return true;
    }

    /// <summary>
    /// Builds an entity query from a collection of entity column values.
    /// </summary>  
    /// <remarks>
    /// Builds:
    /// <code>
    /// SELECT * FROM pEntityType where<br />
    /// ([pColumnName1]=[CollectionItem[0][0]] and [pColumnName2]=[CollectionItem[0][1]])<br />
    /// or<br />
    /// ([pColumnName1]=[CollectionItem[1][0]] and [pColumnName2]=[CollectionItem[1][1]])<br />
    /// or...
    /// </code>
    /// </remarks>
    /// <param name="pEntityType">The <see cref="Type"/> of <see cref="IEntity"/> to return.</param>
    /// <param name="pColumns">An array of primary key <see cref="EntityColumn"/>s to compare against the primary keys.</param>
    /// <param name="pValues">A collection of primary keys.</param>
    /// <returns>An entity query.</returns>
    public static EntityQuery BuildQuery(Type pEntityType, EntityColumn[] pColumns, ICollection pValues) {
      return BuildQuery(pEntityType, GetColumnNames(pColumns), pValues);
    }

    /// <summary>
    /// Builds an entity query from a collection of primary key values.
    /// </summary>  
    /// <remarks>
    /// Builds:
    /// <code>
    /// SELECT * FROM pEntityType where [pColumnName] in (pValues)
    /// </code>
    /// </remarks>
    /// <param name="pEntityType">The <see cref="Type"/> of <see cref="IEntity"/> to return.</param>
    /// <param name="pColumnName">Name of primary key column to compare against the primary key values.</param>
    /// <param name="pValues">A collection of primary key values.</param>
    /// <returns>An entity query.</returns>
    public static EntityQuery BuildQuery(Type pEntityType, string pColumnName, ICollection pValues) {
      // An In clause needs a non-empty collection, so an empty list is rejected here instead of
      // producing an In with nothing in it.
      if (pValues.Count <= 0) throw new ArgumentException("pValues must contain at least one value", "pValues");
      return new EntityQuery(pEntityType, pColumnName, EntityQueryOp.In, (object)pValues);
    }

    /// <summary>
    /// Builds an entity query from a collection of primary key values.
    /// </summary>  
    /// <remarks>
    /// Builds:
    /// <code>
    /// SELECT * FROM pEntityType where<br />
    /// ([pColumnName1]=[CollectionItem[0][0]] and [pColumnName2]=[CollectionItem[0][1]])<br />
    /// or<br />
    /// ([pColumnName1]=[CollectionItem[1][0]] and [pColumnName2]=[CollectionItem[1][1]])<br />
    /// or...
    /// </code>
    /// </remarks>
    /// <param name="pEntityType">The <see cref="Type"/> of <see cref="IEntity" /> to be returned.</param>
    /// <param name="pColumnNames">Array of string names representing your primary key columns.</param>
    /// <param name="pValues">A collection of primary key values.</param>
    /// <returns>A new <c>EntityQuery</c> based on the passed in primary key columns, list of primary key values, and the type.</returns>
    public static EntityQuery BuildQuery(Type pEntityType, string[] pColumnNames, ICollection pValues) {
      if (pColumnNames.Length == 0) {
        throw new ArgumentException("pColumnNames must include at least one column name", "pColumnNames");
      }
      if (pValues.Count == 0) {
        throw new ArgumentException("pValues must contain at least one value", "pValues");
      }
      // optimize for the case of a single column
      if (pColumnNames.Length == 1) return BuildQuery(pEntityType, pColumnNames[0], pValues);

      EntityQuery query = new EntityQuery(pEntityType);
      var index = 0;
      // Expressions are emitted in postfix order. For two columns A and B and keys k0 and k1, the
      // result is A=k0[0], B=k0[1], And, A=k1[0], B=k1[1], And, Or. The Or appears only after the
      // second key's group, so that it combines the two groups already on the stack.
      foreach (object[] values in pValues) {
        for (var x = 0; x < pColumnNames.Length; x++) {
          query.AddClause(pColumnNames[x], EntityQueryOp.EQ, values[x]);
          // The And comes after the second clause so that it pops the two preceding clauses. A
          // three-column key therefore chains as ((c0 And c1) And c2).
          if (x > 0) query.AddOperator(EntityBooleanOp.And);
        }
        if (index > 0) query.AddOperator(EntityBooleanOp.Or);
        index++;
      }
      return query;
    }

    /// <summary>
    /// Builds a single query for the passed in collection that matches
    /// on all primary keys.
    /// </summary>
    /// <param name="pEntities">A collections of <see cref="IFensaFenEntity" />.</param>
    /// <remarks>All entities passed in must have the same type for this method to work.</remarks>
    /// <returns>An <see cref="EntityQuery"/>.</returns>
    public static EntityQuery BuildRefetchQuery(ICollection pEntities) {
      // Returns null rather than a query when there is nothing to refetch. Callers must handle
      // null.
      if (pEntities.Count == 0) return null; 
      // The first entity supplies both the table schema and the query type for the whole
      // collection.
      var entity = (Entity) CollectionFns.GetFirst(pEntities);
      var pkColumns = entity.Table.PrimaryKey;
      if (pkColumns.Length == 0) throw new InvalidOperationException(string.Format("Cannot persist entities that do not have a primary Key: '{0}'", entity.GetType()));
      var pkColumnNames = GetColumnNames(pkColumns);
      
      ICollection pkValues;
      if (pkColumns.Length == 1) {
        pkValues = Entity.GetColumnValues(pEntities, pkColumns[0]);
        // If no key values were gathered, the method returns null instead of letting BuildQuery
        // throw on an empty collection.
        if (pkValues.Count == 0) return null;
        return BuildQuery(entity.GetType(), pkColumnNames[0], pkValues);
      } else {
        pkValues = Entity.GetColumnValues(pEntities, pkColumns);
        if (pkValues.Count == 0) return null;
        return BuildQuery(entity.GetType(), pkColumnNames, pkValues);
      }
   }

    /// <summary>
    /// Builds a list of queries for the passed in collection that matches
    /// on all primary keys.
    /// </summary>
    /// <param name="pEntities">A collections of <see cref="IFensaFenEntity" />.</param>
    /// <param name="pMaxEntitiesPerQuery">Controls how many queries are generated.</param>
    /// <remarks>All entities passed in must have the same type for this method to work.</remarks>
    /// <returns>An <see cref="EntityQuery"/>.</returns>
    public static IList<EntityQuery> BuildRefetchQueries(IEnumerable pEntities, int pMaxEntitiesPerQuery) {
      IList<EntityQuery> queries = new List<EntityQuery>();
      // Each batch holds at most pMaxEntitiesPerQuery entities. A batch from which
      // BuildRefetchQuery gathers no key values adds a null entry to the list.
      foreach (IList partition in Partition(pEntities, pMaxEntitiesPerQuery)) {
        queries.Add(BuildRefetchQuery(partition));
      }
      return queries;
    }

    private static IList<IList> Partition(IEnumerable pCollection, int pMaxPartitionSize) {
      var collections = new List<IList>();
      IList collection = null;
      // Starting above the limit forces a new batch to be created on the first item. For example,
      // with a limit of 2 and five items, the batches are [a,b], [c,d] and [e]. An empty input
      // produces no batches.
      int ndx = pMaxPartitionSize + 1;
      foreach (object obj in pCollection) {
        // A limit of zero or less still starts a new batch on every item, so each batch then holds
        // a single item.
        if (ndx >= pMaxPartitionSize) {
          collection = new ArrayList();
          collections.Add(collection);  
          ndx = 0;
        }
        collection.Add(obj);
        ndx++;
      }
      return collections;
    }

    private static string[] GetColumnNames(DataColumn[] pDataColumns) {
      var names = new string[pDataColumns.Length];
      for (var x = 0; x < pDataColumns.Length; x++) {
        names[x] = pDataColumns[x].ColumnName;
      }
      return names;
    }

    private static string[] GetColumnNames(EntityColumn[] pEntityColumns) {
      var names = new string[pEntityColumns.Length];
      for (var x = 0; x < pEntityColumns.Length; x++) {
        names[x] = pEntityColumns[x].ColumnName;
      }
      return names;
    }

  }
}
