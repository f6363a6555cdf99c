using System;

namespace FensaFen.EntityModel {
  /// <summary>
  /// Attribute class used to specify the desired concurrency checking behavior for a property.
  /// </summary>
  [AttributeUsage(AttributeTargets.Property, AllowMultiple = false)]
  public sealed class ConcurrencyStrategyAttribute : Attribute {
    /// <summary>
    /// Initializes a new instance of the ConcurrencyStrategyAttribute class.
    /// </summary>
    /// <param name="strategy">The strategy to use for concurrency checking.</param>
    public ConcurrencyStrategyAttribute(ConcurrencyStrategy strategy) {
      // The strategy is fixed at construction, so Equals and GetHashCode stay stable while an
      // attribute is used as a key.
      Strategy = strategy;
    }

    /// <summary>
    /// Gets the ConcurrencyStrategy to use.
    /// </summary>
    public ConcurrencyStrategy Strategy { get; private set; }

    /// <summary>
    /// Checks to see if this strategy is equal to another.
    /// </summary>
    /// <param name="obj">The other strategy.</param>
    /// <returns>Whether they are equal.</returns>
    public override bool Equals(object obj) {
      if (object.ReferenceEquals(this, obj)) { return true; }
      var other = obj as ConcurrencyStrategyAttribute;
      // Equality depends only on Strategy. Two attributes with the same strategy are equal even
      // though they are different instances.
      return !object.ReferenceEquals(other, null)
        && Object.Equals(Strategy, other.Strategy);
    }

    /// <summary>
    /// Gets a hashcode for this strategy.
    /// </summary>
    /// <returns>
    /// A hashcode value.
    /// </returns>
    public override int GetHashCode() {
      // The hash is the enum's underlying value, which stays consistent with Equals because both
      // use only Strategy.
      return (int)Strategy;
    }
  }
}
