using System.Xml.Serialization;

namespace FensaFen.DevTools.Orm {
  /// <summary>
  /// The stored procedure a class is read from.
  /// </summary>
  public class MetaProcedure : MetaBase {
    private string mOwner = string.Empty;
    private string mSqlProcedureName = string.Empty;

    public MetaProcedure() {
    }

    /// <summary>
    /// Copy constructor: copies the identity of the procedure.
    /// </summary>
    internal MetaProcedure(MetaProcedure pMetaProcedure)
      : this() {
      Owner = pMetaProcedure.Owner;
      SqlProcedureName = pMetaProcedure.SqlProcedureName;
    }

    [XmlAttribute(AttributeName = "owner")]
    public string Owner {
      get { return string.IsNullOrEmpty(mOwner) ? string.Empty : mOwner; }
      set { mOwner = value; }
    }

    [XmlAttribute(AttributeName = "procedureName")]
    public string SqlProcedureName {
      get { return mSqlProcedureName; }
      set { mSqlProcedureName = value; }
    }

    /// <summary>Owner-qualified name, e.g. dbo.GetOrders.</summary>
    [XmlIgnore]
    public string QualifiedName {
      get { return Owner.Length == 0 ? SqlProcedureName : Owner + "." + SqlProcedureName; }
    }

    public override string ToString() {
      return QualifiedName;
    }
  }
}
