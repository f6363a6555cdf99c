/*
 * Pairs a SQL text with an ordered list of parameters so both travel together, and the class is
 * serializable. Constructors start empty, take one optional parameter, concatenate several
 * collections in argument order, or copy another instance. Callers read the parameters back only
 * through a read-only view, and ToString renders the SQL and every parameter as text.
 */
using System;
using System.Text;
using System.Data;
using System.Collections.Generic;

namespace FensaFen.Rdb {
  [Serializable()]
  public class ParameterizedSql {
    public static ParameterizedSql Empty = new ParameterizedSql(String.Empty);

    private string mSql;

    private List<IDbDataParameter> mParameterCollection;

    public string Sql { get { return mSql; } }

    public ICollection<IDbDataParameter> Parameters
      { get { return mParameterCollection.AsReadOnly(); } }

    public ParameterizedSql(ParameterizedSql pParamSql) {
      mSql = pParamSql.mSql;
      // The list is new but the parameter objects are shared with the source, so changing a
      // parameter's Value shows in both instances.
      mParameterCollection = new List<IDbDataParameter>(pParamSql.mParameterCollection);
    }

    public ParameterizedSql(string pSql) {
      mSql = pSql;
      mParameterCollection = new List<IDbDataParameter>();
    }

    public ParameterizedSql(string pSql, IDbDataParameter pParameter)
      : this(pSql) {
      if (pParameter != null) mParameterCollection.Add(pParameter);
    }

    public ParameterizedSql(string pSql,
        params ICollection<IDbDataParameter>[] pParameterCollections)
      : this(pSql) {
      // Collections are appended in argument order; a null collection makes AddRange throw
      // ArgumentNullException.
      foreach (ICollection<IDbDataParameter> parameterCollection in pParameterCollections) {
        mParameterCollection.AddRange(parameterCollection);
      }
    }

    public override string ToString() {
      StringBuilder sb = new StringBuilder(256);
      sb.AppendFormat("Sql:").Append(mSql).Append(" Params:");
      bool comma = false;
      foreach (IDbDataParameter dbparam in mParameterCollection) {
        if (comma) sb.Append(" ,");
        comma = true;
        // Listed types are wrapped in single quotes and all others are written bare, so
        // DbType.String is not quoted; for @id Int32 5 and @name AnsiString bob the text ends with
        // "Params:@id=5 ,@name='bob'".
        switch (dbparam.DbType) {
        case DbType.AnsiString:
        case DbType.Binary:
        case DbType.Date:
        case DbType.DateTime:
        case DbType.Guid:
        case DbType.Object:
        case DbType.AnsiStringFixedLength:
        case DbType.StringFixedLength:
        case DbType.DateTime2:
        case DbType.DateTimeOffset:
          sb.Append(dbparam.ParameterName).Append("='").Append(dbparam.Value).Append("'");
          break;
        default:
          sb.Append(dbparam.ParameterName).Append("=").Append(dbparam.Value);
          break;
        }
      }

      return sb.ToString();
    }
  }
}
