using System;
using System.Linq;

namespace FensaFen.EntityModel {
  /// <summary>
  /// Used to override the default behavior for determining the EntitySetName for 
  /// generated extension classes for EDM entities that are in a derived context.
  /// This attribute can also be used to provide this information when using a model
  /// from a static, compiled library (for example if you are hand authoring entity extension classes
  /// that have been 'optionally' derived from an auto-generated base class.)
  /// </summary>
  [AttributeUsage(AttributeTargets.Class)]
  public sealed class DefaultEntitySetNameAttribute : Attribute {

    /// <summary>
    /// Stored as given; a null or empty name is not rejected.
    /// </summary>
    string _name;

    /// <summary>
    /// DefaultEntitySetName Constructor. 
    /// </summary>
    /// <param name="name">When used for EDM, this is the EntitySet name as defined in the EDM.</param>
    public DefaultEntitySetNameAttribute(string name) {
      _name = name;
    }

    /// <summary>
    /// Returns the name specified in the constructor.
    /// </summary>
    public string Name {
      get { return _name; }
    }
  }
}
