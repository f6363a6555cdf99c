/*
 * Provider-neutral parameter that carries name, type, direction, size, precision, scale and value,
 * plus an optional provider-specific type code. Provider helpers such as the Oracle one apply that
 * code to their concrete parameters. Common members come from BaseParameter; this class adds Size
 * and the explicit IDbDataParameter Precision and Scale.
 */
using System;
using System.Data;
using FensaFen.Util;

namespace FensaFen.Rdb {
  [Serializable()]
  public class RdbParameter: BaseParameter, IDbDataParameter, IDataParameter {
    public object ProviderSpecificDbType {
      get { return mProviderSpecificDbType; }
      set { mProviderSpecificDbType = value; }
    }

    private object mProviderSpecificDbType;

    public int Size { get { return mSize; } set { mSize = value; } }

    private int mSize;

    /// <summary>
    /// Precision and Scale are explicit interface members, reachable only through an
    /// IDbDataParameter cast, which is why the copy constructor casts both sides.
    /// </summary>
    byte IDbDataParameter.Precision { get { return mPrecision; } set { mPrecision = value; } }

    private byte mPrecision;

    byte IDbDataParameter.Scale { get { return mScale; } set { mScale = value; } }

    private byte mScale;

    public RdbParameter(string pName, DbType pDbType) {
      ParameterName = pName;
      DbType = pDbType;
      Direction = ParameterDirection.Input;
      SourceColumn = string.Empty;
      SourceVersion = DataRowVersion.Current;
      IsNullable = false;
    }

    public RdbParameter(string pName, object pProviderSpecificDbType) {
      ParameterName = pName;
      // The unboxing cast accepts a boxed int or an int-based enum such as OracleType and stores
      // the value as a boxed int; other types throw InvalidCastException and null throws
      // NullReferenceException. DbType is not set by this constructor.
      ProviderSpecificDbType = (int)pProviderSpecificDbType;
      Direction = ParameterDirection.Input;
      SourceColumn = string.Empty;
      SourceVersion = DataRowVersion.Current;
      IsNullable = false;
    }

    public RdbParameter(string pName, DbType pDbType, int pSize)
      : this(pName, pDbType) { Size = pSize; }

    /// <summary>
    /// ProviderSpecificDbType is copied along with DbType.
    /// </summary>
    public RdbParameter(RdbParameter pParameter) {
      ParameterName = pParameter.ParameterName;
      IsNullable = pParameter.IsNullable;
      DbType = pParameter.DbType;
      ProviderSpecificDbType = pParameter.ProviderSpecificDbType;
      Direction = pParameter.Direction;
      ((IDbDataParameter)this).Precision = ((IDbDataParameter)pParameter).Precision;
      ((IDbDataParameter)this).Scale = ((IDbDataParameter)pParameter).Scale;
      Size = pParameter.Size;
      SourceColumn = pParameter.SourceColumn;
      SourceVersion = pParameter.SourceVersion;
      // Value is assigned, so a reference-typed value is shared with the source parameter.
      Value = pParameter.Value;
    }
  }
}
