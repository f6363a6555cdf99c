using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace FensaFen.Persistence {
  /// <summary><c>PrimaryKey</c> is an immutable value type that encapsulates the primary key for an <c>Entity</c> instance.</summary>
  /// <remarks><para><c>PrimaryKey</c> is the type of the value returned by <see cref="Entity.PrimaryKey" /> on an instance of
  /// <see cref="Entity" />. Each time <see cref="Entity.PrimaryKey" /> is accessed, a new <c>PrimaryKey</c> is constructed.</para />
  /// <para>Two <c>PrimaryKey</c> values can be checked for equality with <see cref="Equals(object)" />.</para>
  /// <para>The <c>PrimaryKey</c> is most often used as a way to retrieve an <c>Entity</c> instance from a local <see cref="EntityList" />.
  /// <example>The following example illustrates the two uses of the <c>PrimaryKey</c>. The first local <see cref="EntityList" />
  /// (<c>employees</c>) is loaded with three employees and the <c>PrimaryKey</c> of the middle employee, <c>employee2</c> is
  /// saved. The <c>EntityList.Remove</c> method is called in the very next statement, ensuring that third employee,
  /// <c>employee3</c>, is no longer in the first (source) <see cref="EntityList" />, but is present in the second
  /// (target) <see cref="EntityList" />. The second <see cref="EntityList" /> (<c>supervisors</c>) is loaded with three
  /// supervisors. The <see cref="EntityList.Contains" /> method is called to verify that the second supervisor, <c>supervisor2</c>,
  /// is present in the second <see cref="EntityList" />. One of two <see cref="EntityList.Contains" /> methods is selected based
  /// on whether <see cref="EntityList.ItemType" /> returns <see cref="Entity" /> or a sub-type. In this case
  /// <see cref="EntityList.Contains" /> (<c>PrimaryKey</c>) is called since the <see cref="EntityList.ItemType" /> returns <c>Supervisor</c>.
  /// <code lang="cs">
  /// [C#]
  /// EntityList&lt;Employee&gt; employees = new EntityList&lt;Employee&gt;(ParkingLot.Employee);
  /// employees.Add(CreateTestEmployee());
  /// Entity employee2 = employees.Add(CreateTestEmployee());
  /// employees.Add(CreateTestEmployee());
  /// PrimaryKey pk = employee2.PrimaryKey;
  /// // Move employee from 1st EntityList to 2nd EntityList
  /// EntityList&lt;Supervisor&gt; supervisors = new EntityList&lt;Supervisor&gt;(ParkingLot.Supervisor);
  /// Entity supervisor1 = supervisors.FindOrAdd(CreateTestSupervisor("Sue", "Supervisor"));
  /// supervisors.FindOrAdd(CreateTestSupervisor("Supe", "Rvisor"));
  /// supervisors.Add(CreateTestSupervisor("Super", "Visor"));
  /// Assert.IsTrue(employees.Remove(pk), "'employee2' should have been deleted");
  /// Assert.IsTrue(supervisors.Contains(pk), "Missing supervisor should have been found by primary key");
  /// </code>
  /// <code lang="vb">
  /// [Visual Basic]
  /// Dim employees As EntityList(Of Employee) = New EntityList(Of Employee)(ParkingLot.Employee)
  /// employees.Add(CreateTestEmployee())
  /// Dim employee2 As Entity = employees.Add(CreateTestEmployee())
  /// employees.Add(CreateTestEmployee())
  /// Dim pk As PrimaryKey = employee2.PrimaryKey
  /// " Move employee from 1st EntityList to 2nd EntityList
  /// Dim supervisors As EntityList(Of Supervisor) = New EntityList(Of Supervisor)(ParkingLot.Supervisor)
  /// Dim supervisor1 As Entity = supervisors.FindOrAdd(CreateTestSupervisor("Sue", "Supervisor"))
  /// supervisors.FindOrAdd(CreateTestSupervisor("Supe", "Rvisor"))
  /// supervisors.Add(CreateTestSupervisor("Super", "Visor"))
  /// Assert.IsTrue(employees.Remove(pk), "'employee2' should have been deleted")
  /// Assert.IsTrue(supervisors.Contains(pk), "Missing supervisor should have been found by primary key")
  /// </code>
  /// </example></para></remarks>
  /// <seealso cref="Entity.PrimaryKey" />
  /// <seealso cref="Entity.PrimaryKeys" />
  /// <seealso cref="PrimaryKeyList" />
  [Serializable]
  public class PrimaryKey : IComparable {
    private Type mEntityType;
    private Object[] mValues;

    /// <summary>The type (<c>Entity</c> subclass) associated with this primary key.</summary>
    public Type EntityType {
      get { return this.mEntityType; }
    }
    /// <summary>An array of objects that represent the unique primary field values.</summary>
    public Object[] Values {
      get { return this.mValues; }
    }

    /// <summary>Construct a <c>PrimaryKey</c> instance using an <see cref="Entity" />-derived <c>Type</c> and a single primary key value.</summary>
    /// <param name="pEntityType">An <c>Entity</c> type.</param>
    /// <param name="pValue">An object that represents the primary key value.</param>
    public PrimaryKey(Type pEntityType, object pValue)
      : this(pEntityType, pValue, false) {
    }

    /// <summary> Construct a <c>PrimaryKey</c> instance using an <see cref="Entity" />-derived <c>Type</c> and the value of the primary key.</summary>
    /// <param name="pEntityType">An <c>Entity</c> type.</param>
    /// <param name="pValue">An object array that represents the primary key values.</param>
    public PrimaryKey(Type pEntityType, object pValue, bool pConvertValue) {
      mEntityType = pEntityType;

      // A single value is wrapped in a one-element array. An array argument must be an object[],
      // because the cast here does not convert arrays of value types.
      Object[] lValue = pValue is Array ? (Object[])pValue : new Object[] { pValue };
      if(pConvertValue) {
        // Values are converted by position against the prototype table's key columns, so value i
        // must match column i. For example, "42" becomes 42 when that column is Int32.
        EntityTable lTable = EntityTypeInfo.GetPrototypeTable(pEntityType);
        for(int i = 0; i < lValue.Length; i++) {
          Type lToType = lTable.PrimaryKey[i].DataType;
          // Targets that implement IConvertible, such as primitives, string and DateTime, use
          // Convert.ChangeType. Other types, such as Guid, go through their TypeConverter.
          if(typeof(IConvertible).IsAssignableFrom(lToType)) {
            lValue[i] = Convert.ChangeType(lValue[i], lToType);
          }
          else {
            TypeConverter tc = TypeDescriptor.GetConverter(lToType);
            lValue[i] = tc.ConvertFrom(lValue[i]);
          }
        }
      }
      mValues = lValue;
    }
    /// <summary>Construct a <c>PrimaryKey</c> instance using an <see cref="Entity" />-derived <c>Type</c> and the value of the primary key.</summary>
    /// <param name="pEntityType">An <c>Entity</c> type.</param>
    /// <param name="pValues">An object array that represents the primary key values.</param>
    public PrimaryKey(Type pEntityType, params object[] pValues) {
      mEntityType = pEntityType;
      // A params array passed in directly is kept by reference, not copied.
      mValues = pValues;
    }

    /// <summary>Public override of the .NET standard <see cref="Object.Equals(Object)" /> method.</summary>
    /// <remarks>Returns true if the <c>PrimaryKey.EntityType</c> of this instance is the same as the <c>PrimaryKey.EntityType</c> of
    /// the <c>PrimaryKey</c> instance, <i>pObject</i>, and all <c>Values</c> are equal.</remarks>
    /// <param name="pObject">Instance of <c>PrimaryKey</c> to compare with this instance.</param>
    /// <returns>True if the <c>EntityType</c> and all <c>Values</c> are equal; otherwise false.</returns>
    public override bool Equals(Object pObject) {
      // This reference check returns early when both sides are the same instance.
      if(this == pObject) return true;

      PrimaryKey lOtherPk = pObject as PrimaryKey;
      if(lOtherPk == null) return false;

      // Keys of different entity types are never equal, even when their values match.
      if(!this.mEntityType.Equals(lOtherPk.mEntityType)) return false;

      Object[] lOtherValues = lOtherPk.Values;
      // Values are compared one by one with Object.Equals, so boxed int 5 equals int 5 but not
      // long 5.
      for(int i = 0; i < this.mValues.Length; i++) {
        if(!Object.Equals(mValues[i], lOtherValues[i]))
          return false;
      }

      return true;
    }

    /// <summary>Returns an integer valule that indicates whether the <c>PrimaryKey</c> value contains a value that is lesser than,
    /// equal or greater than another <c>PrimaryKey</c>.</summary>
    /// <remarks>Returns 0 if <c>PrimaryKey</c> values are identical.</remarks>
    /// <param name="pObject">Instance of <c>PrimaryKey</c> to compare to this instance.</param>
    /// <returns>-1 <c>PrimaryKey</c> value in this instance is less than <i>pObject</i>,
    /// 0 <c>PrimaryKey</c> value in this instance is equal to <i>pObject</i>,
    /// 1 <c>PrimaryKey</c> value in this instance is greater than <i>pObject</i>.</returns>
    public virtual int CompareTo(object pObject) {
      if(this == pObject) return 0;

      PrimaryKey lOtherPk = pObject as PrimaryKey;
      // Any object that is not a PrimaryKey, including null, sorts after this key.
      if(lOtherPk == null) return -1;

      int lResult = -1;
      for(int i = 0; i < this.Values.GetLength(0); i++) {
        // Ordering uses the string form of each value, not its numeric value. For example, 10
        // sorts before 9 because "10" compares below "9".
        lResult = this.Values[i].ToString().CompareTo(lOtherPk.Values[i].ToString());
        if(lResult != 0)
          return lResult;
      }
      return lResult;
    }

    /// <summary>Public override of the .NET standard <see cref="Object.GetHashCode" /> method.</summary>
    /// <returns>An integer value, based upon all the <c>PrimaryKey</c> values, used by .NET to store and retrieve the object in otherwise unordered collections.</returns>
    public override int GetHashCode() {
      // The hash XORs the type hash with each non-null value's hash. Null values add nothing, and
      // keys whose values differ only in order hash the same.
      int hashCode = mEntityType.GetHashCode();
      foreach(var value in mValues)
        if(value != null) hashCode ^= value.GetHashCode();

      return hashCode;
    }

    /// <summary>Returns a <c>String</c> containg the Name of this <c>PrimaryKey</c>'s <see cref="EntityType">entity type</see>.</summary>
    /// <returns><c>String</c> representation of the <c>PrimaryKey</c> instance.</returns>
    public override string ToString() {
      // This gives, for example, "Employee: 7" for a single value; values are joined with ",".
      return mEntityType.Name + ": " + FensaFen.Util.CollectionFns.ToString(mValues, ",");
    }
  }
}
