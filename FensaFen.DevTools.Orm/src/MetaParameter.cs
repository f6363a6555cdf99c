using System.Data;
using System.Xml.Serialization;

namespace FensaFen.DevTools.Orm {
  /// <summary>
  /// A parameter of the stored procedure (or web method) a class is read from.
  /// </summary>
  public class MetaParameter : MetaBase {
    private string mName;
    private DbType mDbType;
    /// <summary>
    /// Input unless set otherwise.
    /// </summary>
    private ParameterDirection mDirection = ParameterDirection.Input;
    private bool mIsNullable;
    private int mSize;

    [XmlAttribute(AttributeName = "name")]
    public string Name {
      get { return mName; }
      set { mName = value; }
    }

    [XmlAttribute(AttributeName = "dbType")]
    public DbType DbType {
      get { return mDbType; }
      set { mDbType = value; }
    }

    /// <summary>The .NET type of the parameter's DbType.</summary>
    [XmlAttribute(AttributeName = "dataType")]
    public string DataTypeName {
      // Derived from DbType on every read, for example Int32 gives "System.Int32". The setter
      // discards its value, so the attribute is output only and reading a file cannot change it.
      get { return DbTypeToType(mDbType).FullName; }
      set { }
    }

    [XmlAttribute(AttributeName = "direction")]
    public ParameterDirection Direction {
      get { return mDirection; }
      set { mDirection = value; }
    }

    [XmlAttribute(AttributeName = "isNullable")]
    public bool IsNullable {
      get { return mIsNullable; }
      set { mIsNullable = value; }
    }

    [XmlAttribute(AttributeName = "size")]
    public int Size {
      get { return mSize; }
      set { mSize = value; }
    }

    private static System.Type DbTypeToType(DbType pDbType) {
      switch (pDbType) {
        // Xml maps to string like the text types.
        case DbType.AnsiString: case DbType.AnsiStringFixedLength: case DbType.String: case DbType.StringFixedLength: case DbType.Xml: return typeof(string);
        case DbType.Binary: return typeof(byte[]);
        case DbType.Boolean: return typeof(bool);
        case DbType.Byte: return typeof(byte);
        // Currency and VarNumeric map to decimal.
        case DbType.Currency: case DbType.Decimal: case DbType.VarNumeric: return typeof(decimal);
        // Date and DateTime2 map to DateTime.
        case DbType.Date: case DbType.DateTime: case DbType.DateTime2: return typeof(System.DateTime);
        case DbType.DateTimeOffset: return typeof(System.DateTimeOffset);
        case DbType.Double: return typeof(double);
        case DbType.Guid: return typeof(System.Guid);
        case DbType.Int16: return typeof(short);
        case DbType.Int32: return typeof(int);
        case DbType.Int64: return typeof(long);
        case DbType.SByte: return typeof(sbyte);
        case DbType.Single: return typeof(float);
        case DbType.Time: return typeof(System.TimeSpan);
        case DbType.UInt16: return typeof(ushort);
        case DbType.UInt32: return typeof(uint);
        case DbType.UInt64: return typeof(ulong);
        // Object and any unlisted DbType give System.Object.
        default: return typeof(object);
      }
    }
  }
}
