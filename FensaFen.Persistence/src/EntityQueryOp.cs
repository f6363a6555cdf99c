using System;
using System.Collections;

using FensaFen.Persistence;
using FensaFen.Util;

namespace FensaFen.Persistence
{
  /// <summary>
  /// Represents an operator within an EntityQuery - "=", "like", "&lt;", "is null" etc.
  /// </summary>
  /// <remarks>
  /// This class is immutable.
  /// </remarks>
  [Serializable]
  public class EntityQueryOp : IComparable
  {
    /// <summary>
    /// Fields are assigned only in the constructor, which keeps the class immutable as its remarks
    /// state.
    /// </summary>
    private string mDisplayName;
    private string mOperator;
    private EntityQueryOpType mEntityQueryOpType;

    /// <summary>
    /// Summary description for the operator.
    /// </summary>
    public string DisplayName {
      get { return mDisplayName; }
    }

    /// <summary>
    /// The operator value, represent the text used within a query.
    /// </summary>
    public string Value {
      // Not unique across ops, since several share " like ", so it cannot be used to identify an
      // op.
      get { return mOperator; }
    }

    /// <summary>
    /// How many paramaters this op consumes.
    /// </summary>
    public EntityQueryOpType OpType {
      // Zero for the null checks, Two for Between, OneOrMore for In, and One for the rest.
      get { return mEntityQueryOpType; }
    }

    #region FensaFen Static Properties

    /// <summary>
    /// Equals
    /// </summary>
    public static readonly EntityQueryOp EQ = new EntityQueryOp("Equal to", "=", EntityQueryOpType.One);

    /// <summary>
    /// Not Equal to
    /// </summary>
    public static readonly EntityQueryOp NE = new EntityQueryOp("Not Equal to", "<>", EntityQueryOpType.One);

    /// <summary>
    /// Greater than
    /// </summary>
    public static readonly EntityQueryOp GT = new EntityQueryOp("Greater than", ">", EntityQueryOpType.One);

    /// <summary>
    /// Greater than or equal
    /// </summary>
    public static readonly EntityQueryOp GE = new EntityQueryOp("Greater than or equal to", ">=", EntityQueryOpType.One);

    /// <summary>
    /// Less than
    /// </summary>
    public static readonly EntityQueryOp LT = new EntityQueryOp("Less than", "<", EntityQueryOpType.One);

    /// <summary>
    /// Less than or equal
    /// </summary>
    public static readonly EntityQueryOp LE = new EntityQueryOp("Less than or equal to", "<=", EntityQueryOpType.One);

    /// <summary>
    /// Between
    /// </summary>
    public static readonly EntityQueryOp Between = new EntityQueryOp("Between", " between ", EntityQueryOpType.Two);

    /// <summary>
    /// Starts with
    /// </summary>
    public static readonly EntityQueryOp StartsWith = new EntityQueryOp("Starts with", " like ", EntityQueryOpType.One);

    /// <summary>
    /// Ends with
    /// </summary>
    public static readonly EntityQueryOp EndsWith = new EntityQueryOp("Ends with", " like ", EntityQueryOpType.One);

    /// <summary>
    /// Contains
    /// </summary>
    public static readonly EntityQueryOp Contains = new EntityQueryOp("Contains", " like ", EntityQueryOpType.One);

    /// <summary>
    /// Like
    /// </summary>
    public static readonly EntityQueryOp Like = new EntityQueryOp("Like", " like ", EntityQueryOpType.One);

    /// <summary>
    /// Among the following...
    /// </summary>
    public static readonly EntityQueryOp In = new EntityQueryOp("Among the following ", " in ", EntityQueryOpType.OneOrMore);

    /// <summary>
    /// Is null
    /// </summary>
    public static readonly EntityQueryOp IsNull = new EntityQueryOp("Is Null", " is null ", EntityQueryOpType.Zero);

    /// <summary>
    /// Is not null
    /// </summary>
    public static readonly EntityQueryOp IsNotNull = new EntityQueryOp("Is Not Null", " is not null ", EntityQueryOpType.Zero);

    #endregion

    #region FensaFen Static Properties - Sorted EntityQueryOp arrays

    /// <summary>
    /// List of valid queries for strings.
    /// </summary>
    public static readonly IList ValidStringOps = SortOps(EntityQueryOp.EQ,
                                                         EntityQueryOp.NE, 
                                                         EntityQueryOp.GT, 
                                                         EntityQueryOp.GE, 
                                                         EntityQueryOp.LT, 
                                                         EntityQueryOp.LE, 
                                                         EntityQueryOp.Between, 
                                                         EntityQueryOp.In, 
                                                         EntityQueryOp.StartsWith, 
                                                         EntityQueryOp.EndsWith, 
                                                         EntityQueryOp.Contains, 
                                                         EntityQueryOp.IsNull,
                                                         EntityQueryOp.IsNotNull);

    /// <summary>
    /// List of valid queries for non-strings.
    /// </summary>
    public static readonly IList ValidNonStringOps = SortOps(EntityQueryOp.EQ,
                                                            EntityQueryOp.NE, 
                                                            EntityQueryOp.GT, 
                                                            EntityQueryOp.GE, 
                                                            EntityQueryOp.LT, 
                                                            EntityQueryOp.LE, 
                                                            EntityQueryOp.In, 
                                                            EntityQueryOp.Between, 
                                                            EntityQueryOp.IsNull, 
                                                            EntityQueryOp.IsNotNull);

    /// <summary>
    /// List of valid queries for numbers.
    /// </summary>
    public static readonly IList ValidNumericOps = SortOps(EntityQueryOp.EQ,
                                                           EntityQueryOp.NE, 
                                                           EntityQueryOp.GT, 
                                                           EntityQueryOp.GE, 
                                                           EntityQueryOp.LT, 
                                                           EntityQueryOp.LE, 
                                                           EntityQueryOp.In, 
                                                           EntityQueryOp.Between, 
                                                           EntityQueryOp.IsNull, 
                                                           EntityQueryOp.IsNotNull);

    /// <summary>
    /// List of valid queries for date times.
    /// </summary>
    public static readonly IList ValidDateTimeOps = SortOps(EntityQueryOp.EQ,
                                                            EntityQueryOp.NE, 
                                                            EntityQueryOp.GT, 
                                                            EntityQueryOp.GE, 
                                                            EntityQueryOp.LT, 
                                                            EntityQueryOp.LE, 
                                                            EntityQueryOp.In, 
                                                            EntityQueryOp.Between, 
                                                            EntityQueryOp.IsNull, 
                                                            EntityQueryOp.IsNotNull);

    /// <summary>
    /// List of valid queries for booleans.
    /// </summary>
    public static readonly IList ValidBooleanOps = SortOps(EntityQueryOp.EQ,
                                                           EntityQueryOp.NE, 
                                                           EntityQueryOp.IsNull, 
                                                           EntityQueryOp.IsNotNull);

    /// <summary>
    /// List of valid queries for strings only.
    /// </summary>
    public static readonly IList StringOnlyOps = SortOps(EntityQueryOp.StartsWith, 
                                                        EntityQueryOp.EndsWith, 
                                                        EntityQueryOp.Contains);

    /// <summary>
    /// List of valid queries for IList.
    /// </summary>
    public static readonly IList ValidListOps = SortOps(EntityQueryOp.EQ,
                                                        EntityQueryOp.NE, 
                                                        EntityQueryOp.In);

    /// <summary>
    /// List of valid queries for text.
    /// </summary>
    public static readonly IList ValidTextOps = SortOps(EntityQueryOp.IsNull, 
                                                        EntityQueryOp.IsNotNull, 
                                                        EntityQueryOp.StartsWith, 
                                                        EntityQueryOp.EndsWith, 
                                                        EntityQueryOp.Contains);

    /// <summary>
    /// List of valid queries for variants.
    /// </summary>
    public static readonly IList ValidVariantOps = SortOps(EntityQueryOp.IsNull, 
                                                          EntityQueryOp.IsNotNull);

    /// <summary>
    /// List of valid queries for GUIDs.
    /// </summary>
    public static readonly IList ValidGuidOps = SortOps(EntityQueryOp.IsNull, 
                                                        EntityQueryOp.IsNotNull, 
                                                        EntityQueryOp.EQ,
                                                        EntityQueryOp.NE, 
                                                        EntityQueryOp.In);

    /// <summary>
    /// List of valid operators for finding a particular match.
    /// </summary>
    internal static readonly IList ValidEqualityOps = SortOps(EntityQueryOp.EQ, EntityQueryOp.In);

    /// <summary>
    /// List of valid operators for excluding a particular match.
    /// </summary>
    internal static readonly IList ValidInequalityOps = SortOps(EntityQueryOp.NE);

    #endregion

    #region FensaFen Public Static Methods

    /// <summary>
    /// Sorts the EntityQueryOp array.
    /// </summary>
    /// <param name="pEntityQueryOps">The EntityQueryOps to sort.</param>
    public static IList SortOps(params EntityQueryOp[] pEntityQueryOps) {
      // Static list fields below call this while the type initializes, in declaration order, so
      // the individual op fields must stay declared above them or the lists would hold nulls. The
      // array is sorted in place, so an array passed in explicitly is reordered for the caller
      // too.
      Array.Sort(pEntityQueryOps);
      // The sorted array itself is returned. Each list field is therefore one shared instance, and
      // because it is fixed-size, Add or Remove through IList throws.
      return pEntityQueryOps;
    }

    /// <summary>
    /// Returns an list of sorted valid ops based on the passed in type.
    /// </summary>
    /// <param name="pType">Type to sort.</param>
    public static IList GetValidOps(Type pType) {
      // Matches exact types only. Subclasses, implementations of IList such as ArrayList, nullable
      // types like int?, and unlisted types like Single or Byte all reach the throw.
      if (pType == typeof(String)) return EntityQueryOp.ValidStringOps;
      if (pType == typeof(System.Int16)) return EntityQueryOp.ValidNumericOps;
      if (pType == typeof(System.Int32)) return EntityQueryOp.ValidNumericOps;
      if (pType == typeof(System.Int64)) return EntityQueryOp.ValidNumericOps;
      if (pType == typeof(System.Double)) return EntityQueryOp.ValidNumericOps;
      if (pType == typeof(System.Decimal)) return EntityQueryOp.ValidNumericOps;
      if (pType == typeof(System.DateTime)) return EntityQueryOp.ValidDateTimeOps;
      if (pType == typeof(System.Boolean)) return EntityQueryOp.ValidBooleanOps;
      // Only typeof(IList) itself matches here.
      if (pType == typeof(System.Collections.IList)) return EntityQueryOp.ValidListOps;
      if (pType == typeof(System.Guid)) return EntityQueryOp.ValidGuidOps;
      // Byte arrays get the text ops, which are the null checks plus the like-based ops.
      if (pType == typeof(System.Byte[])) return EntityQueryOp.ValidTextOps;
      // Object is treated as a variant and allows only the null checks.
      if (pType == typeof(object)) return EntityQueryOp.ValidVariantOps;
      // A null pType also ends here, since every comparison above is false.
      throw new FensaFenException("Invalid type: " + pType);
    }

    #endregion

    #region Public Operators

    /// <summary>
    /// The equals operator.
    /// </summary>
    /// <returns></returns>
    public static bool operator ==(EntityQueryOp x, EntityQueryOp y) {
      // The casts to Object force reference comparison. Without them these null checks would call
      // this operator again and recurse.
      if ((Object)x == null && (Object)y == null) return true;
      if ((Object)x == null || (Object)y == null) return false;
      // Equality uses DisplayName, not Value. StartsWith, EndsWith, Contains and Like all share
      // the value " like " and stay distinct only because their display names differ.
      return x.DisplayName == y.DisplayName;
    }

    /// <summary>
    /// The not equals operator.
    /// </summary>
    /// <returns></returns>
    public static bool operator !=(EntityQueryOp x, EntityQueryOp y) {
      // Defined through == so the two operators can never disagree.
      return !(x == y);
    }

    /// <summary>
    /// Determines whether the specified objects are equal.
    /// </summary>
    /// <param name="x">The first object to compare.</param>
    /// <param name="y">The second object to compare.</param>
    /// <returns><c>true</c>, if the specified objects are  equal, otherwise <c>false</c>.</returns>
    public static bool Equals(object x, object y) {
      // Anything that is not an EntityQueryOp becomes null through "as" before the comparison.
      return (x as EntityQueryOp) == (y as EntityQueryOp);
    }

    /// <summary>
    /// Determines whether the specified object is equal to an <c>EntityQueryOp</c>.
    /// </summary>
    /// <param name="pCandidate">The object to compare to this instance.</param>
    /// <returns><c>true</c>, if the object is equal to this <c>EntityQueryOp</c>, otherwise <c>false</c>.</returns>
    public override bool Equals(object pCandidate) {
      // A null or non-EntityQueryOp candidate becomes null here, and since this is non-null the
      // result is false.
      EntityQueryOp op = pCandidate as EntityQueryOp;
      return this == op;
    }

    /// <summary>
    /// Gets the hash code for this <c>EntityQueryOp</c>.
    /// </summary>
    /// <returns>The hash code for this <c>EntityQueryOp</c>.</returns>
    public override int GetHashCode() {
      // Hashes the same field that == compares, so equal ops always hash alike. This needs
      // DisplayName to be non-null.
      return DisplayName.GetHashCode();
    }

    /// <summary>
    /// Returns a string representation of this instance.
    /// </summary>
    /// <returns>A string representation of this instance.</returns>
    public override string ToString() {
      return DisplayName;
    }

    #endregion

    #region IComparable Members

    /// <summary>
    /// Compare to another <c>EntityQueryOp</c>.
    /// </summary>
    /// <param name="pCandidate">The object to compare to this instance.</param>
    /// <returns><c>-1</c> if the passed object is not an <c>EntityQueryOp</c> otherwise the result.</returns>
    public int CompareTo(Object pCandidate) {
      EntityQueryOp other = pCandidate as EntityQueryOp;
      // A null candidate or a non-EntityQueryOp sorts as greater than this instance.
      if (other == null) return -1;
      // Ordering is by display name using culture-sensitive string comparison, so lists sort
      // alphabetically rather than by operator text. For example, the boolean list becomes "Equal
      // to", "Is Not Null", "Is Null", "Not Equal to".
      return mDisplayName.CompareTo(other.mDisplayName);
    }

    #endregion

    /// <summary>
    /// Create this class.
    /// </summary>
    /// <param name="pDisplayName">Display name for this op.</param>
    /// <param name="pOperator">String representation of this class.</param>
    /// <param name="pEntityQueryOpType">The type of values for this class.</param>
    protected EntityQueryOp(string pDisplayName, string pOperator, EntityQueryOpType pEntityQueryOpType) {
      // The constructor is protected, so only this class and subclasses can create ops. A subclass
      // must supply a non-null display name, because hashing and comparison read it directly.
      mDisplayName = pDisplayName;
      mOperator = pOperator;
      mEntityQueryOpType = pEntityQueryOpType;
    }
  }
}
