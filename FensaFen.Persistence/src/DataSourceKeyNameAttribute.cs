using System;

namespace FensaFen.Persistence {

  /// <summary>
  /// Specifies the associated <c>DataSourceKey</c>'s key name for an entity type.
  /// </summary>
  [AttributeUsage(AttributeTargets.Class)]
  public sealed class DataSourceKeyNameAttribute : System.Attribute {
    private string mName;

    /// <summary>
    /// The name of the data source key.
    /// </summary>
    public string Name { get { return mName; } }

    /// <summary>
    /// Class constructor.
    /// </summary>
    public DataSourceKeyNameAttribute(string pName) {
      // Stored as given with no check, so a null or empty name reaches every reader of Name.
      mName = pName;
    }
  }
}
