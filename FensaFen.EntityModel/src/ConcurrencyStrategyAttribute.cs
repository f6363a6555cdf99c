using System;

namespace FensaFen.EntityModel {

  /// <summary>
  /// An Entity Property level attribute that defines the concurrency strategy 
  /// for the property.
  /// </summary>
  [AttributeUsage(AttributeTargets.Property, AllowMultiple = false)]
  public sealed class ConcurrencyStrategyAttribute : Attribute {

    /// <summary>
    /// Construct this attribute to apply to an entity property.
    /// </summary>
    /// <param name="strategy">The concurrency strategy to use when checking for data integrity 
    /// when saving this property.
    /// </param>
    public ConcurrencyStrategyAttribute(ConcurrencyStrategy strategy) {
      Strategy = strategy;
    }

    /// <summary>
    /// Readonly <see cref="ConcurrencyStrategy"/>
    /// </summary>
    /// <value></value>
    public ConcurrencyStrategy Strategy { get; private set; }

    /// <summary>
    /// Equality depends only on Strategy, so two attributes with the same strategy are equal.
    /// </summary>
    public override bool Equals(Object obj) {
      if (this == obj) return true;
      var a = obj as ConcurrencyStrategyAttribute;
      if (a == null) return false;
      return object.Equals(this.Strategy, a.Strategy);
    }

    public override int GetHashCode() {
      // The hash is the enum's underlying value, so equal strategies always give equal hashes, as
      // Equals requires.
      return (int)Strategy;
    }
  }

}
