using System;
using System.Collections;

using FensaFen.Util;
using System.Xml.Serialization;

namespace FensaFen.Persistence {
/// <summary>
  /// Represents the smallest unit of query expression (i.e. x &lt; 25).
  /// </summary>
  /// <remarks>
  /// This class represents a single evaluatable query expression.  It consists of three
  /// components: the left operand, the operator, and the right operand.  The left operand
  /// is the column name; the operator is defined using an enumeration listed in
  /// <see cref="EntityQueryOp"/>; and the right operand is the value.
  /// </remarks>
  [Serializable]
  public class EntityQueryClause : IEntityQueryExpression {
    private string mColumnName;
    private EntityQueryOp mOperator;
    private object mValue;
    private Type mColumnDataType;
    private Type mUnderlyingColumnDataType;
    private object mTransformedValue;

    /// <summary>
    /// Gets the column name to which this <c>EntityQueryClause</c>
    /// is being applied.
    /// </summary>
    public string ColumnName {
      get { return mColumnName; }
    }

    /// <summary>
    /// Returns or (sets if not already set) the data type of the column specified by ColumnName.
    /// </summary>
    /// <remarks>
    /// This property will be set automatically during the actual execution of a EntityQuery. If the application
    /// is not actually at runtime (i.e. building queries as a pure code exercise), then the
    /// application can set this property manually (as long as it has not already been set).
    /// </remarks>
    public Type ColumnDataType {
      get { return mColumnDataType; }
      // Write-once: after a type has been set, later assignments are silently ignored.
      set { if (mColumnDataType == null) mColumnDataType = value; }
    }

    /// <summary>
    /// Returns or sets the underlying data type of the column specified by ColumnName.
    /// </summary>
    public Type UnderlyingColumnDataType {
      // When no underlying type has been set, this falls back to ColumnDataType, which makes
      // TransformedColumnValue return the raw value.
      get { return mUnderlyingColumnDataType == null ? mColumnDataType : mUnderlyingColumnDataType; }
      set {
        mUnderlyingColumnDataType = value;
        // Do a tranform if needed.
        if (mUnderlyingColumnDataType != mColumnDataType) {
          // A transform runs only when the types differ. Setting the underlying type equal to
          // ColumnDataType leaves any earlier transformed value in place, but the getter then
          // ignores it.
          TransformColumnValue();
        }
      }
    }

    /// <summary>
    /// Read-only property returning the column value after any needed translation based on the
    /// type of  the queried column and its nullable status.
    /// </summary>
    public object TransformedColumnValue {
      // This uses the getters, so an unset underlying type, or one equal to the column type,
      // returns ColumnValue untouched.
      get { return UnderlyingColumnDataType == ColumnDataType ? ColumnValue : mTransformedValue; }
    }

    /// <summary>
    /// Gets the query operator used for this <c>EntityQueryClause</c> expression.
    /// </summary>
    public EntityQueryOp Operator {
      get { return mOperator; }
    }

    /// <summary>
    /// Gets the value the <c>ColumnName</c> is being compared against.
    /// </summary>
    /// <remarks>
    /// For instance, given the expression "x &lt; 25", the column value is 25.
    /// </remarks>
    public object ColumnValue {
      get { return mValue; }
    }

    /// <summary>
    /// Constructs an instance of <c>EntityQueryClause</c> that is broken into
    /// column name, query operator, and column value.
    /// </summary>
    /// <param name="pEntityColumn">The <see cref="EntityColumn"/> to evaluate in the query.</param>
    /// <param name="pOperator">The operator to use when comparing the <c>EntityColumn</c> to
    /// <c>pValue</c>.</param>
    /// <param name="pValue">The value to compare against the <c>EntityColumn</c>'s column value.</param>
    public EntityQueryClause(EntityColumn pEntityColumn, EntityQueryOp pOperator, object pValue)
      : this(pEntityColumn.ColumnName, pOperator, pValue) {
      ColumnDataType = pEntityColumn.DataType;
    }

    /// <summary>
    /// Constructs an instance of <c>EntityQueryClause</c> that is broken into
    /// column names, query operator, and column values.
    /// </summary>
    /// <param name="pEntityColumn">The <see cref="EntityColumn"/> to evaluate in the query.</param>
    /// <param name="pOperator">The operator to use when comparing the <c>EntityColumn</c> to
    /// <c>pValues</c>.</param>
    /// <param name="pValues">The values to compare against the <c>EntityColumn</c>'s column value.</param>
    public EntityQueryClause(EntityColumn pEntityColumn, EntityQueryOp pOperator, params object[] pValues)
      : this(pEntityColumn.ColumnName, pOperator, (object)pValues) {
      ColumnDataType = pEntityColumn.DataType;
    }

    /// <summary>
    /// Constructs an instance of <c>EntityQueryClause</c> that is broken into
    /// column name, query operator, and column value.
    /// </summary>
    /// <param name="pColumnName">The name of the column to evaluate in the query.</param>
    /// <param name="pOperator">The operator to use when comparing the <c>ColumName</c> to
    /// <c>pValue</c>.</param>
    /// <param name="pValue">The value to compare against the <c>ColumnName</c>'s column value.</param>
    public EntityQueryClause(string pColumnName, EntityQueryOp pOperator, object pValue) {
      // Validate the constructor arguments.
      if (pOperator.OpType != EntityQueryOpType.Zero) {
        // In and Between must be given a collection, and every other valued operator must be given
        // a non-collection. For example, EQ with a list is rejected.
        if ((pOperator == EntityQueryOp.In || pOperator == EntityQueryOp.Between) != (pValue is ICollection)) {
          throw new FensaFenException("The 'In' and 'Between' operators can only be used with Collection values (and vice versa)");
        }
      }

      // This check runs before the null rewrite below, so a null value passed with a string-only
      // operator fails here.
      if (EntityQueryOp.StringOnlyOps.Contains(pOperator) && !(pValue is string)) {
        throw new FensaFenException("The " + pOperator.DisplayName + " operator can only be used with String values");
      }

      mColumnName = pColumnName;
      mOperator = pOperator;
      if (pOperator.OpType != EntityQueryOpType.Zero) {
        // Change any queries where the value is null into an IsNull or IsNotNull query.
        if (pValue == null || pValue == DBNull.Value) {
          // A null value cannot be compared with EQ-style operators, so the clause becomes IsNull.
          // Inequality operators become IsNotNull, and any other operator is rejected.
          if (EntityQueryOp.ValidEqualityOps.Contains(pOperator)) {
            mOperator = EntityQueryOp.IsNull;
            this.mValue = string.Empty;
          } else if (EntityQueryOp.ValidInequalityOps.Contains(pOperator)) {
            mOperator = EntityQueryOp.IsNotNull;
            this.mValue = string.Empty;
          } else {
            throw new FensaFenException("The " + pOperator.DisplayName + " operator cannot be used with <null> values");
          }
        }
        // copy collections or set value directly.
        var collection = pValue as ICollection;
        // The collection is copied into a new ArrayList, so that later changes to the caller's
        // collection do not change the clause.
        if (collection != null) {
          mValue = new ArrayList(collection);
        } else {
          // A null value is stored back into mValue after the rewrite above. This overwrites the
          // string.Empty set there, leaving the IsNull or IsNotNull clause holding null.
          mValue = pValue;
        }
      } else {
        this.mValue = string.Empty;
      }
    }

    /// <summary>
    /// Determines whether two <c>EntityQueryClause</c> instances are equal.
    /// </summary>
    /// <param name="pObject">The <see cref="Object"/> to compare with the current <c>EntityQueryClause</c>.</param>
    /// <returns>true if the specified <c>Object</c> is equal to the current <c>EntityQueryClause</c>; otherwise, false.</returns>
    public override bool Equals(object pObject)
		{
      if ((object)this == pObject) return true;
      var query = pObject as EntityQueryClause;
      if (query == null) return false;
      // Values are compared through CollectionFns, so two clauses holding separate list instances
      // can still compare equal.
      return CollectionFns.Equals(this.mValue, query.mValue) 
          && mColumnName.Equals(query.mColumnName)
          && mOperator.Equals(query.mOperator);
		}

    /// <summary>
    /// Gets the hashcode of this <c>EntityQueryClause</c>.
    /// </summary>
    /// <returns>The hash code.</returns>
    public override int GetHashCode()
		{
      // Any null part makes the hash 0. This keeps a null value, which the null-to-IsNull rewrite
      // can leave in mValue, from reaching CollectionFns.
      if (mValue == null || mColumnName == null || mOperator == null) return 0;
      return CollectionFns.GetHashCode(mValue) + mColumnName.GetHashCode() + mOperator.Value.GetHashCode();
   }

    /// <summary>
    /// String represenation of an <see cref="EntityQueryClause"/>.
    /// </summary>
    /// <returns>String</returns>
    public override string ToString() {
      return $"(EntityQueryClause: <{mColumnName}> {mOperator} <{mValue}>)";
    }

    private void TransformColumnValue() {
      try {
        // Non-valued operators by definition do not reference their value in the underlying
        // query. We use it only for our own purposes of deciding what to do with null values
        // so skip transforming it below.
        if (this.Operator.OpType == EntityQueryOpType.Zero) return;

        var collection = ColumnValue as ICollection;
        if (collection != null) {
          var values = new ArrayList();
          foreach (object value in collection) {
            // Each element of an In or Between collection is converted on its own, and the results
            // go into a new list.
            values.Add(TypeTransformManager.Instance.Transform(value,
              mUnderlyingColumnDataType, false, true, null));
          }
          mTransformedValue = values;
        } else {
          mTransformedValue = TypeTransformManager.Instance.Transform(ColumnValue,
            mUnderlyingColumnDataType, false, true, null);
        }
      } catch {
        throw new FensaFenException($"Unable to transform query clause column: '{ColumnName}' from '{mColumnDataType}' to '{mUnderlyingColumnDataType}'");
      }
    }
  }
}
