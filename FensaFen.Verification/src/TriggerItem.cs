using System;

namespace FensaFen.Verification {
  /// <summary>
  /// Represents a specific item on a type that causes a set of verifiers to be evaluated.
  /// </summary>
  [System.Diagnostics.DebuggerDisplay("Trigger: {Type};{MemberName}")]
  public class TriggerItem {
    #region Private Variables

    private Type mType;
    private string mMemberName;

    #endregion

    #region Properties

    /// <summary>
    /// Type containing the trigger.
    /// </summary>
    public Type Type {
      get { return mType; }
    }

    /// <summary>
    /// Name of the trigger item.
    /// </summary>
    /// <remarks>
    /// This name will typically correspoding to the property or method name when used with reflection.
    /// </remarks>
    public string MemberName {
      get { return mMemberName; }
    }

    #endregion

    #region Initialization

    /// <summary>
    /// Creates a new instance of a TriggerItem.
    /// </summary>
    /// <param name="pType">Type of the item being used as the trigger.</param>
    /// <param name="pMemberName">Name of the member being used as the trigger.</param>
    public TriggerItem(Type pType, string pMemberName) {
      this.mType = pType;
      this.mMemberName = pMemberName;
    }

    /// <summary>
    /// Creates a new instance of a TriggerItem.
    /// </summary>
    /// <param name="pPropertyDescriptor">Describes the type and member being used as the trigger.</param>    
    public TriggerItem(System.ComponentModel.PropertyDescriptor pPropertyDescriptor) {
      // The trigger belongs to the type that declares the property, not to the runtime type of an
      // instance.
      this.mType = pPropertyDescriptor.ComponentType;
      this.mMemberName = pPropertyDescriptor.Name;
    }

    #endregion Initialization

    #region Equality and Comparison

    ///<summary>
    ///Determines whether the specified object is equal to the current object.
    ///</summary>
    ///<param name="pObj">The object to compare with the current object. </param>
    ///<returns>
    ///true if the specified object  is equal to the current object; otherwise, false.
    ///</returns>
    public override bool Equals(object pObj) {
      TriggerItem item = pObj as TriggerItem;
      // The cast routes through the overloaded ==, which handles null without recursing into
      // Equals.
      if (item == (TriggerItem)null) {
        return false;
      }

      // MemberName is compared ordinally and case-sensitively; a null member name here throws.
      return item.mMemberName.Equals(mMemberName) && item.mType == mType;
    }

    ///<summary>
    ///Serves as a hash function for a particular type. 
    ///</summary>
    ///<returns>
    ///A hash code for the current <see cref="T:System.Object" />.
    ///</returns>
    public override int GetHashCode() {
      // Must agree with Equals, since items are compared by member name and type. A null member
      // name or type throws.
      return mMemberName.GetHashCode() ^ mType.GetHashCode();
    }

    ///<summary>
    ///Determines whether two specified TriggerItem objects have the same value.
    ///</summary>
    ///<param name="pA">First TriggerItem to compare.</param>
    ///<param name="pB">Second TriggerItem to compare.</param>
    ///<returns>
    ///True if the value of pA is the same as the value of pB; otherwise, false.
    ///</returns>
    public static bool operator ==(TriggerItem pA, TriggerItem pB) {
      // same object case
      if (System.Object.ReferenceEquals(pA, pB)) {
        // Also covers the case where both are null.
        return true;
      }

      // if either is null
      if (((object)pA == null) || ((object)pB == null)) {
        // The object casts avoid calling this operator again, which would recurse.
        return false;
      }

      return pA.Equals(pB);
    }

    ///<summary>
    ///Determines whether two specified TriggerItem objects have different values.
    ///</summary>
    ///<param name="pA">First TriggerItem to compare.</param>
    ///<param name="pB">Second TriggerItem to compare.</param>
    ///<returns>
    ///True if the value of pA is the different as the value of pB; otherwise, false.
    ///</returns>
    public static bool operator !=(TriggerItem pA, TriggerItem pB) {
      return (!(pA == pB));
    }

    #endregion Equality and Comparison
  }
}
