using System;

namespace FensaFen.EntityModel {
  /// <summary>
  /// Attribute used to design-time indicate that a particular <see cref="EntityManager"/> type
  /// should use a specific <see cref="IEntityStore"/> name.
  /// </summary>
  [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
  public sealed class DataSourceKeyNameAttribute : Attribute {
    private string _name;

    /// <summary>
    /// Constructs a new DataSourceKeyNameAttribute, specifying the target entity store name.
    /// </summary>
    /// <param name="name">The name of the target entity store.</param>
    public DataSourceKeyNameAttribute(string name) {
      _name = name;
    }

    /// <summary>
    /// The name of the entity store to use.
    /// </summary>
    public string Name {
      get {
        // A null name is reported as an empty string, so Equals and GetHashCode never see null.
        return this._name == null ? "" : this._name;
      }
    }

    /// <summary>
    /// Indicates whether this instance and a specified object are equal.
    /// </summary>
    /// <param name="obj"></param>
    /// <returns></returns>
    public override bool Equals(object obj) {
      // This is a reference comparison, a shortcut for the same instance.
      if (this == obj) {
        return true;
      }
      var att = obj as DataSourceKeyNameAttribute;
      if (att == null) {
        return false;
      }
      // Compares the names with the static object.Equals, so a null name and an empty name count
      // as equal.
      return Equals(this.Name, att.Name);
    }

    /// <summary>
    /// Returns the hash code for this instance.
    /// </summary>
    /// <returns></returns>
    public override int GetHashCode() {
      // Built from the same normalised Name as Equals, so equal attributes hash alike.
      return this.Name.GetHashCode();
    }
  }
}
