using System;

using FensaFen.Rdb;

namespace FensaFen.Persistence.Rdb {

  /// <summary>
  /// Helper class to mimic an Rdb query.
  /// </summary>
  public class CanonicalSqlQuery {
    #region Fields

    /// <summary>
    /// Plain holder for the parts of a select; nothing here checks or combines the values.
    /// </summary>
    private Type mEntityType;
    private bool mDistinct;
    /// <summary>
    /// Stored as given; zero or negative values are not rejected here.
    /// </summary>
    private int mTop;
    private string mColumnNames;
    private string mTableName;
    private ParameterizedSql mWhereClause;
    private string mOrderByClause;

    #endregion

    #region Properties

    ///<summary>The type of entity to query.</summary>
    public Type EntityType {
      get { return this.mEntityType; }
      set {
        this.mEntityType = value;
      }
    }

    ///<summary>If this is true a 'select distinct' query should be preformed.</summary>
    public bool Distinct {
      get { return this.mDistinct; }
      set {
        this.mDistinct = value;
      }
    }

    ///<summary>The number of rows to include at the top of the returned rows.</summary>
    public int Top {
      get { return this.mTop; }
      set {
        this.mTop = value;
      }
    }

    ///<summary>The names of the columns that should be returned.</summary>
    public string ColumnNames {
      get { return this.mColumnNames; }
      set {
        this.mColumnNames = value;
      }
    }

    ///<summary>The name of the table or view to query.</summary>
    public string TableName {
      get { return this.mTableName; }
      set {
        this.mTableName = value;
      }
    }

    ///<summary>The conditional clauses of the select statement.</summary>
    public ParameterizedSql WhereClause {
      get { return this.mWhereClause; }
      set {
        this.mWhereClause = value;
      }
    }

    ///<summary>String that can be used to order the query results.</summary>
    public string OrderByClause {
      get { return this.mOrderByClause; }
      set {
        this.mOrderByClause = value;
      }
    }
    #endregion

    /// <summary>
    /// Creates a blank instance of the <see cref="CanonicalSqlQuery"/> class.
    /// </summary>
    public CanonicalSqlQuery() {    
    }

    /// <summary>
    /// Creates a copy of the specified instance of the <see cref="CanonicalSqlQuery"/> class.
    /// </summary>
    /// <param name="pCq">the <see cref="CanonicalSqlQuery"/> to copy.</param>
    public CanonicalSqlQuery(CanonicalSqlQuery pCq) {
      // Copies every setting so the new query can be changed without touching the source; the
      // where clause is rebuilt through the ParameterizedSql copy constructor rather than shared.
      this.mEntityType = pCq.EntityType;
      this.mDistinct = pCq.Distinct;
      this.mTop = pCq.Top;
      this.mColumnNames = pCq.ColumnNames;
      this.mTableName = pCq.TableName;
      // The copy holds its own ParameterizedSql instance, so changing the copy's where clause
      // leaves pCq's alone.
      this.mWhereClause = new ParameterizedSql(pCq.WhereClause);
      this.mOrderByClause = pCq.OrderByClause;
    }
}
}
