using System;

namespace FensaFen.Core.ComponentModel.DataAnnotations {
  /// <summary>
  /// Indicates that a data model class has associated buddy class.
  /// </summary>
  /// <remarks>
  /// Attach the <c>MetadataTypeAttribute</c> to a data model class to indicate that the class has associated
  /// metadata class.
  /// </remarks>
  [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
  public sealed class MetadataTypeAttribute : Attribute {
    /// <summary>
    /// Stored as given; null is not rejected. AllowMultiple is false, so a class has at most one.
    /// </summary>
    public MetadataTypeAttribute(Type metadataClassType) {
      MetadataClassType = metadataClassType;
    }
    /// <summary>
    /// Returns the <see cref="Type"/> of the metadata class.
    /// </summary>
    public Type MetadataClassType {
      get;
      // Private setter: the value is fixed at construction.
      private set;
    }
  }
}
