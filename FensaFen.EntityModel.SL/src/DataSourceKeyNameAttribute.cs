using System;

namespace FensaFen.EntityModel {

  /// <summary>
  /// Defines a data source key name.
  /// </summary>
  [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
  public sealed class DataSourceKeyNameAttribute : Attribute {
    /// <summary>
    /// Constructor
    /// </summary>
    /// <param name="name">Name to assign.</param>
    public DataSourceKeyNameAttribute(string name) {
      // AllowMultiple lets a class carry several of these names; a null name is stored as given.
      _name = name;
    }

    private string _name;

    /// <summary>
    /// The user supplied name.
    /// </summary>
    public string Name {
      get { return _name; }
    }
  }

}
