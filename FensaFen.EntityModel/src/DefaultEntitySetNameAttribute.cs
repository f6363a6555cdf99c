using System;

namespace FensaFen.EntityModel {

  /// <summary>
  /// Use to define a default <see cref="EntityManager"/> name on an <see cref="Entity"/>.
  /// </summary>
  [AttributeUsage(AttributeTargets.Class)]
  public sealed class DefaultEntitySetNameAttribute : Attribute {

    private string _name;

    /// <summary>
    /// Create a new instance.
    /// </summary>
    /// <param name="name">The default name of the <see cref="EntityManager"/>.</param>
    public DefaultEntitySetNameAttribute(string name) {
      // The name is stored unchecked; null or empty are kept as given.
      _name = name;
    }

    /// <summary>
    /// The Name of the <see cref="EntityManager"/>.
    /// </summary>
    public string Name { get { return _name; } }
  }
}
