using System;
using System.ComponentModel;

namespace FensaFen.Persistence {
  /// <summary>
  /// Defines a sort order for a particular column.
  /// </summary>
  [Serializable]
  public class EntityOrderBy {

    private string mColumnName;
    private ListSortDirection mSortDirection;

    /// <summary>
    /// Returns the Name of the column to order by (maps to a property name)
    /// </summary>
    public string ColumnName {
      get { return mColumnName; }
      set { mColumnName = value; }
    }
    /// <summary>
    /// Returns the sort order
    /// </summary>
    public ListSortDirection SortDirection {
      get { return mSortDirection; }
      set { mSortDirection = value; }
    }

    /// <summary>
    /// Constructs an EntityOrderBy
    /// </summary>
    /// <param name="pColumn">EntityColumn indicating the column to order by. This column may not be associated with the type that this instance of EntityQuery is working with. If that is the case no sorting will be performed.</param>
    /// <param name="pSortDirection">The SortDirection to apply to the specified column.</param>
    public EntityOrderBy(EntityColumn pColumn, ListSortDirection pSortDirection) {
      // Only the name is kept, so an instance built from a column equals one built from the same
      // name string.
      this.mColumnName = pColumn.ColumnName;
      this.mSortDirection = pSortDirection;
    }

    /// <summary>
    /// Constructs an EntityOrderBy
    /// </summary>
    /// <param name="pColumnName">ColumnName indicating the column (property) to order by.</param>
    /// <param name="pSortDirection">The SortDirection to apply to the specified column.</param>
    public EntityOrderBy(string pColumnName, ListSortDirection pSortDirection) {
      mColumnName = pColumnName;
      mSortDirection = pSortDirection;
    }

    /// <summary>
    /// Determines if this instance is equal to the passed in object.
    /// </summary>
    public override bool Equals(object obj) {
      if (obj == this) {
        return true;
      }

      EntityOrderBy otherOrderBy = obj as EntityOrderBy;
      if (otherOrderBy == null) {
        return false;
      }

      // String == is ordinal and case-sensitive, so "Name" and "name" are not equal.
      return (otherOrderBy.mColumnName == this.mColumnName) && (otherOrderBy.mSortDirection == this.mSortDirection);
    }
    /// <summary>
    /// Generates a hash code for this instance.
    /// </summary>
    public override int GetHashCode() {
      // Equal name and direction give equal hashes, which matches Equals. ColumnName must not be
      // null here. The setters change the hash, so an instance used as a dictionary key must not
      // be changed.
      return this.mColumnName.GetHashCode() ^ this.mSortDirection.GetHashCode();
    }
  }
}
