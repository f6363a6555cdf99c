using System;

namespace FensaFen.Persistence {
  /// <summary>
  /// A logical operator used in complex expressions.
  /// </summary>
  [Serializable]
  public class EntityBooleanOp : IEntityQueryExpression {
    /// <summary>
    /// Holds the operator text with a space on each side, for example " and ", so it can be joined
    /// directly between query fragments.
    /// </summary>
    private string mValue;

    /// <summary>
    /// String that represents boolean operator
    /// </summary>
    public string Value {
      get { return mValue; }
    }

    /// <summary>
    /// And
    /// </summary>
    public static readonly EntityBooleanOp And = new EntityBooleanOp(" and ");

    /// <summary>
    /// Or
    /// </summary>
    public static readonly EntityBooleanOp Or = new EntityBooleanOp(" or ");

    /// <summary>
    /// Not
    /// </summary>
    public static readonly EntityBooleanOp Not = new EntityBooleanOp(" not ");

    /// <summary>
    /// Hidden constructor
    /// </summary>
    protected EntityBooleanOp(string pValue) {
      // The constructor is protected, so outside code gets only And, Or and Not unless it
      // subclasses. Equality still compares text, so a subclass instance with " and " equals And.
      mValue = pValue;
    }

    /// <summary>
    /// Returns whether two <see cref="EntityBooleanOp" /> instances are equal.
    /// </summary>
    /// <param name="pValue">An object to compare, or <see langword="null" />.</param>
    /// <returns><see langword="true" /> if the specified object is equal to this
    /// instance; <see langword="false" />, otherwise.</returns>
    public override bool Equals(object pValue) {
      // The 'as' cast lets subclass instances compare equal by text. The object cast below avoids
      // calling the overloaded ==, which would recurse back into Equals.
      var op = pValue as EntityBooleanOp;
      if ((object)op == null) {
        return false;
      }
      return mValue.Equals(op.mValue);
    }

    /// <summary>
    /// Compares the specified operands and returns a value indicating whether
    /// two <see cref="EntityBooleanOp" /> instances are equal.
    /// </summary>
    /// <param name="pOp1">The first <see cref="EntityBooleanOp" />
    /// to compare, or <see langword="null" />.</param>
    /// <param name="pOp2">The second <see cref="EntityBooleanOp" />
    /// to compare, or <see langword="null" />.</param>
    /// <returns><see langword="true" /> if the two <see cref="EntityBooleanOp" />
    /// instances are equal; otherwise, <see langword="false" />.</returns>
    public static bool operator ==(EntityBooleanOp pOp1, EntityBooleanOp pOp2) {
      // Two nulls are equal, and null never equals an instance. The object casts keep this
      // operator from calling itself.
      if ((object)pOp1 == null) {
        return (object)pOp2 == null;
      }
      return pOp1.Equals(pOp2);
    }

    /// <summary>
    /// Compares the specified operands and returns a value indicating whether
    /// two <see cref="EntityBooleanOp" /> instances are not equal.
    /// </summary>
    /// <param name="pOp1">The first <see cref="EntityBooleanOp" />
    /// to compare, or <see langword="null" />.</param>
    /// <param name="pOp2">The second <see cref="EntityBooleanOp" />
    /// to compare, or <see langword="null" />.</param>
    /// <returns><see langword="true" /> if the two <see cref="EntityBooleanOp" />
    /// instances are not equal; otherwise, <see langword="false" />.
    ///</returns>
    public static bool operator !=(EntityBooleanOp pOp1, EntityBooleanOp pOp2) {
      return !(pOp1 == pOp2);
    }

    /// <summary>
    /// Returns the hash code for this instance.
    /// </summary>
    /// <returns>The hash code for the <see cref="EntityBooleanOp" />.</returns>
    public override int GetHashCode() {
      // The hash comes from the same text that Equals compares, so equal operators hash alike. A
      // null value would throw here and in Equals, but And, Or and Not are never null.
      return mValue.GetHashCode();
    }
  }
}
