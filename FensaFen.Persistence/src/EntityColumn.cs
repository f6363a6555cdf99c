using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Data;
using System.Collections.ObjectModel;
using System.Reflection;

namespace FensaFen.Persistence {
  /// <summary>
  /// An EntityColumn is analogous to DataColumn, however it
  /// contains the type to which in associated and the type
  /// of data that it can contain.
  /// </summary>
  [Serializable]
  public class EntityColumn {
    private static object msLockObject = new object();
    private static Dictionary<Type, ReadOnlyCollection<EntityColumn>> msEntityColumnsMap =
      new Dictionary<Type, ReadOnlyCollection<EntityColumn>>();

    private Type mEntityType;
    private string mColumnName;
    private bool mIsAutoIncrementing;
    private Type mDataType;
    private bool mIsNullable;
    private bool mIsPrimaryKeyColumn;
    private DataSourceAccessType mSourceAccessType;

    /// <summary>
    /// Returns the type of the entity with which this column is associted.
    /// </summary>
    public Type EntityType {
      get { return mEntityType; }
    }
    /// <summary>
    /// Returns the name of this column
    /// </summary>
    public string ColumnName {
      get { return mColumnName; }
    }
    /// <summary>
    /// Returns the data type of values that this column contains.
    /// </summary>
    public Type DataType {
      get { return mDataType; }
    }
    /// <summary>
    /// Returns whether this column can contain null values.
    /// </summary>
    public bool IsNullable {
      get { return mIsNullable; }
    }
    /// <summary>
    /// Returns whether this column is a part of the primary key of the entity type.
    /// </summary>
    public bool IsPrimaryKeyColumn {
      get { return mIsPrimaryKeyColumn; }
    }
    /// <summary>
    /// Returns whether this column is a database auto-increment column.  This should only be set when the database specifies that the column is auto-incrementing. 
    /// </summary>
    public bool IsAutoIncrementing {
        get { return mIsAutoIncrementing; }
        internal set { mIsAutoIncrementing = value; }
    }
    /// <summary>
    /// Returns whether this is a read-only column or a read-write column.
    /// </summary>
    public DataSourceAccessType SourceAccessType {
      get { return mSourceAccessType; }
    }
    /// <summary>
    /// Returns the EntityColumn that refers to the specified column on the specified Entity
    /// </summary>
    /// <param name="pEntityType">Type of Entity</param>
    /// <param name="pColumnName">Column on Entity</param>
    /// <returns>EntityColumn or null</returns>
    public static EntityColumn GetEntityColumn(Type pEntityType, string pColumnName) {
      foreach (EntityColumn entityColumn in GetEntityColumns(pEntityType)) {
        if (entityColumn.ColumnName.Equals(pColumnName, StringComparison.InvariantCultureIgnoreCase)) {
          return entityColumn;
        }
      }
      return null;
    }

    /// <summary>
    /// Returns all EntityColumns associated with the specified Entity.
    /// </summary>
    /// <param name="pEntityType">Type of Entity</param>
    /// <returns>EntityColumns associated with this type</returns>
    public static ReadOnlyCollection<EntityColumn> GetEntityColumns(Type pEntityType) {
      ReadOnlyCollection<EntityColumn> entityColumns;
      lock (msLockObject) {
        if (msEntityColumnsMap.TryGetValue(pEntityType, out entityColumns)) {
          return entityColumns;
        }
      }

      List<EntityColumn> columns = new List<EntityColumn>();
      foreach (FieldInfo fieldInfo in pEntityType.GetFields(
          BindingFlags.Static | BindingFlags.Public | BindingFlags.FlattenHierarchy)) {
        if (fieldInfo.Name.EndsWith("EntityColumn")) {
          EntityColumn entityColumn = fieldInfo.GetValue(null) as EntityColumn;
          if (entityColumn != null) {
            columns.Add(entityColumn);
          }
        }
      }
      entityColumns = columns.AsReadOnly();
      lock (msLockObject) {
        msEntityColumnsMap[pEntityType] = entityColumns;
        return entityColumns;
      }
    }

    /// <summary>
    /// Constructs an EntityColumn initialized for a column that is not part of the primary key nor is an auto-incrementing column.
    /// </summary>
    /// <param name="pEntityType">Entity type this column refers to.</param>
    /// <param name="pColumnName">Name of column.</param>
    /// <param name="pDataType">Type of data contained in the column.</param>
    /// <param name="pIsNullable">Whether the column can be set to Null.</param>
    public EntityColumn(Type pEntityType, String pColumnName, Type pDataType, Boolean pIsNullable)
      : this(pEntityType, pColumnName, pDataType, pIsNullable, false, false, DataSourceAccessType.ReadWrite) {
    }

    /// <summary>
    /// Constructs an EntityColumn initialized for a column that is not an auto-incrementing column.
    /// </summary>
    /// <param name="pEntityType">Entity type this column refers to.</param>
    /// <param name="pColumnName">Name of column.</param>
    /// <param name="pDataType">Type of data contained in the column.</param>
    /// <param name="pIsNullable">Whether the column can be set to Null.</param>
    /// <param name="pIsPrimaryKeyColumn">Whether the column is a primary key value.</param>
    public EntityColumn(Type pEntityType, String pColumnName, Type pDataType, Boolean pIsNullable, Boolean pIsPrimaryKeyColumn)
      : this(pEntityType, pColumnName, pDataType, pIsNullable, pIsPrimaryKeyColumn, false, DataSourceAccessType.ReadWrite) {
    }

    /// <summary>
    /// Constructs an EntityColumn initialized for a column.
    /// </summary>
    /// <param name="pEntityType">Entity type this column refers to.</param>
    /// <param name="pColumnName">Name of column.</param>
    /// <param name="pDataType">Type of data contained in the column.</param>
    /// <param name="pIsNullable">Whether the column can be set to Null.</param>
    /// <param name="pIsPrimaryKeyColumn">Whether the column is a primary key value.</param>
    /// <param name="pIsAutoIncrementing">Whether the column is a database auto-incrementing value.</param>
    public EntityColumn(Type pEntityType, String pColumnName, Type pDataType, Boolean pIsNullable, Boolean pIsPrimaryKeyColumn, Boolean pIsAutoIncrementing)
      : this(pEntityType, pColumnName, pDataType, pIsNullable, pIsPrimaryKeyColumn, pIsAutoIncrementing, DataSourceAccessType.ReadWrite) {
    }

    /// <summary>
    /// Constructs an EntityColumn initialized for a column.
    /// </summary>
    /// <param name="pEntityType">Entity type this column refers to.</param>
    /// <param name="pColumnName">Name of column.</param>
    /// <param name="pDataType">Type of data contained in the column.</param>
    /// <param name="pIsNullable">Whether the column can be set to Null.</param>
    /// <param name="pIsPrimaryKeyColumn">Whether the column is a primary key value.</param>
    /// <param name="pIsAutoIncrementing">Whether the column is a database auto-incrementing value.</param>
    /// <param name="pSourceAccessType">Whether the column can be accessed in ReadOnly mode only or in ReadWrite mode.</param>
    public EntityColumn(Type pEntityType, String pColumnName, Type pDataType, Boolean pIsNullable,
      Boolean pIsPrimaryKeyColumn, Boolean pIsAutoIncrementing, DataSourceAccessType pSourceAccessType) {
      this.mEntityType = pEntityType;
      this.mColumnName = pColumnName;
      this.mDataType = pDataType;
      this.mIsNullable = pIsNullable;
      this.mIsPrimaryKeyColumn = pIsPrimaryKeyColumn;
      this.mIsAutoIncrementing = pIsAutoIncrementing;
      this.mSourceAccessType = pSourceAccessType;
    }

    /// <summary>
    /// Gets the data column represented by the entity column in the data set passed in.
    /// </summary>
    /// <param name="pDataSet">Entity data set.</param>
    /// <returns>The DataColumn mapped by this entity column.</returns>
    public DataColumn ToDataColumn(DataSet pDataSet) {
      string tableName = EntityTable.GetTableName(mEntityType);
      DataColumn result = pDataSet.Tables[tableName].Columns[mColumnName];
      if (result == null) {
        throw new System.ArgumentException("This dataset does not contain a column named: " + mColumnName, "pDataSet");
      }
      return result;
    }

    /// <summary>
    /// Gets all DataColumns in an EntityDataSet mapped to a single EntityColumn.
    /// </summary>
    /// <param name="pDataSet">Entity DataSet</param>
    /// <returns>A list of mapped DataColumns</returns>
    public List<DataColumn> ToDataColumns(DataSet pDataSet) {
      List<DataColumn> result = new List<DataColumn>();
      foreach (EntityTable table in pDataSet.Tables) {
        if (EntityType.IsAssignableFrom(table.RowType)) {
          DataColumn column = table.GetColumn(ColumnName, false);
          if (column != null) result.Add(column);
        }
      }
      return result;
    }

    /// <summary>
    /// Overrides <see cref="System.Object.ToString"/>.  Returns the string representation of this class in the format Entity.Property.
    /// </summary>
    /// <returns>The string representation of this object.</returns>
    public override string ToString() {
      return mEntityType + "." + mColumnName;
    }

    /// <summary>
    /// Overrides <see cref="System.Object.Equals(Object)"/>.  Returns whether this EntityColumn is Equal the object passed in.
    /// </summary>
    public override bool Equals(System.Object pObject) {
      if (this == pObject) {
        return true;
      }
      
      EntityColumn pEntityColumn = pObject as EntityColumn;
      if (pEntityColumn == null) {
        return false;
      }

      if (mEntityType != pEntityColumn.EntityType) return false;
      if (mColumnName != pEntityColumn.ColumnName) return false;
      if (mDataType != pEntityColumn.DataType) return false;
      if (mIsNullable != pEntityColumn.IsNullable) return false;
      if (mIsAutoIncrementing != pEntityColumn.IsAutoIncrementing) return false;

      return true;
    }
    /// <summary>
    /// Overrides <see cref="System.Object.GetHashCode"/>.  Returns the hash coded based on the code of the EntityType combined with the code of the ColumnName.
    /// </summary>
    public override int GetHashCode() {
      return mEntityType.GetHashCode() ^ mColumnName.GetHashCode();
    }
  }
}
