using System;
using System.Collections;
using System.Data;
using System.Globalization;

namespace FensaFen.Persistence {
  /// <summary>
  /// Serializable image of one <see cref="EntityTable"/>: its schema, its rows with their
  /// <see cref="DataRowState"/>, current and original values, and row and column errors.
  /// </summary>
  /// <remarks>
  /// Used by <see cref="EntityDataSetSurrogate"/> so that a table crosses the persistence boundary as
  /// plain arrays rather than through DataTable's own serialization. The table is rebuilt through
  /// <see cref="EntityTable.CreateTable"/> for its entity type, so rows come back as Entities.
  /// </remarks>
  [Serializable]
  public class DataTableSurrogate {

    /// <summary>
    /// Column settings kept as plain fields. Expression is kept so that computed columns can be
    /// rebuilt and their values skipped.
    /// </summary>
    [Serializable]
    private class ColumnSurrogate {
      public string ColumnName;
      public Type DataType;
      public bool AllowDBNull;
      public bool AutoIncrement;
      public long AutoIncrementSeed;
      public long AutoIncrementStep;
      public bool ReadOnly;
      public int MaxLength;
      public object DefaultValue;
      public string Caption;
      public string Expression;
      public Hashtable ExtendedProperties;
    }

    private Type mRowType;
    private string mTableName;
    private bool mCaseSensitive;
    private string mLocale;
    private bool mIsSchemaInitialized;
    private Hashtable mExtendedProperties;
    private ColumnSurrogate[] mColumns;
    private int[] mPrimaryKey;
    private DataRowState[] mRowStates;
    private object[][] mCurrentValues;
    private object[][] mOriginalValues;
    private string[] mRowErrors;
    private string[][] mColumnErrors;

    /// <summary>
    /// Takes the image of the specified table.
    /// </summary>
    public DataTableSurrogate(DataTable pTable) {
      var entityTable = pTable as EntityTable;
      if (entityTable != null) {
        mRowType = entityTable.RowType;
        mIsSchemaInitialized = entityTable.IsSchemaInitialized;
      }
      mTableName = pTable.TableName;
      mCaseSensitive = pTable.CaseSensitive;
      // Kept as the culture name and turned back into a CultureInfo on rebuild.
      mLocale = pTable.Locale.Name;
      mExtendedProperties = CopyProperties(pTable.ExtendedProperties);

      int columnCount = pTable.Columns.Count;
      mColumns = new ColumnSurrogate[columnCount];
      for (int i = 0; i < columnCount; i++) {
        DataColumn column = pTable.Columns[i];
        mColumns[i] = new ColumnSurrogate {
          ColumnName = column.ColumnName, DataType = column.DataType, AllowDBNull = column.AllowDBNull,
          AutoIncrement = column.AutoIncrement, AutoIncrementSeed = column.AutoIncrementSeed,
          AutoIncrementStep = column.AutoIncrementStep, ReadOnly = column.ReadOnly, MaxLength = column.MaxLength,
          DefaultValue = column.DefaultValue, Caption = column.Caption, Expression = column.Expression,
          ExtendedProperties = CopyProperties(column.ExtendedProperties)
        };
      }
      // The key is recorded as ordinals into mColumns and resolved back by column name on rebuild,
      // so the rebuilt table may order its columns differently.
      mPrimaryKey = new int[pTable.PrimaryKey.Length];
      for (int i = 0; i < mPrimaryKey.Length; i++) {
        mPrimaryKey[i] = pTable.PrimaryKey[i].Ordinal;
      }

      int rowCount = pTable.Rows.Count;
      mRowStates = new DataRowState[rowCount];
      mCurrentValues = new object[rowCount][];
      mOriginalValues = new object[rowCount][];
      mRowErrors = new string[rowCount];
      mColumnErrors = new string[rowCount][];
      for (int r = 0; r < rowCount; r++) {
        DataRow row = pTable.Rows[r];
        mRowStates[r] = row.RowState;
        // A Deleted row has no Current version, and reading it would throw. Such a row keeps only
        // its original values.
        if (row.RowState != DataRowState.Deleted) {
          mCurrentValues[r] = GetValues(row, DataRowVersion.Current);
        }
        // Only Modified and Deleted rows need an Original version to replay their state. An Added
        // row has none.
        if (row.RowState == DataRowState.Modified || row.RowState == DataRowState.Deleted) {
          mOriginalValues[r] = GetValues(row, DataRowVersion.Original);
        }
        mRowErrors[r] = row.RowError;
        if (row.HasErrors) {
          // Indexed by column ordinal. Columns without an error stay null, and rows without errors
          // keep a null array.
          var columnErrors = new string[columnCount];
          foreach (DataColumn column in row.GetColumnsInError()) {
            columnErrors[column.Ordinal] = row.GetColumnError(column);
          }
          mColumnErrors[r] = columnErrors;
        }
      }
    }

    /// <summary>
    /// Rebuilds the table: an <see cref="EntityTable"/> of the recorded entity type (a plain
    /// <see cref="DataTable"/> if none was recorded) with the recorded rows and row states.
    /// </summary>
    public DataTable ConvertToDataTable() {
      // CreateTable may already define columns. Those are reused by name below, and only the
      // missing ones are added.
      DataTable table = mRowType != null ? EntityTable.CreateTable(mRowType) : new DataTable();
      table.TableName = mTableName;
      table.CaseSensitive = mCaseSensitive;
      table.Locale = new CultureInfo(mLocale);
      CopyProperties(mExtendedProperties, table.ExtendedProperties);

      foreach (ColumnSurrogate cs in mColumns) {
        DataColumn column = table.Columns[cs.ColumnName] ?? table.Columns.Add(cs.ColumnName, cs.DataType);
        column.AllowDBNull = cs.AllowDBNull;
        column.AutoIncrement = cs.AutoIncrement;
        column.AutoIncrementSeed = cs.AutoIncrementSeed;
        column.AutoIncrementStep = cs.AutoIncrementStep;
        // Only string columns take a MaxLength, and -1 (no limit) is left at the column's default.
        if (cs.MaxLength >= 0 && column.DataType == typeof(string)) column.MaxLength = cs.MaxLength;
        column.DefaultValue = cs.DefaultValue;
        column.Caption = cs.Caption;
        CopyProperties(cs.ExtendedProperties, column.ExtendedProperties);
      }
      var primaryKey = new DataColumn[mPrimaryKey.Length];
      for (int i = 0; i < primaryKey.Length; i++) {
        primaryKey[i] = table.Columns[mColumns[mPrimaryKey[i]].ColumnName];
      }
      table.PrimaryKey = primaryKey;

      var entityTable = table as EntityTable;
      // Holds the caller's setting so it can be restored after loading instead of being forced
      // back to false.
      bool suppress = false;
      if (entityTable != null) {
        suppress = entityTable.SuppressChangeEvents;
        entityTable.SuppressChangeEvents = true;
      }
      // Notifications, index upkeep and constraints are paused until EndLoadData. EndLoadData then
      // checks every row and can throw on a violating one.
      table.BeginLoadData();
      for (int r = 0; r < mRowStates.Length; r++) {
        DataRow row = table.NewRow();
        // Each state is replayed. Added rows are only added. Modified rows are added with their
        // originals, accepted, then given current values. Deleted rows are added with their
        // originals, accepted, then deleted. Everything else ends Unchanged.
        switch (mRowStates[r]) {
          case DataRowState.Added:
            SetValues(row, mCurrentValues[r]);
            table.Rows.Add(row);
            break;
          case DataRowState.Modified:
            SetValues(row, mOriginalValues[r]);
            table.Rows.Add(row);
            // Accepting turns the original values into the Original version, so the next SetValues
            // leaves the row Modified.
            row.AcceptChanges();
            SetValues(row, mCurrentValues[r]);
            break;
          case DataRowState.Deleted:
            SetValues(row, mOriginalValues[r]);
            table.Rows.Add(row);
            row.AcceptChanges();
            // The row must be accepted first. Deleting an Added row would remove it from the table
            // instead of marking it Deleted.
            row.Delete();
            break;
          default:
            SetValues(row, mCurrentValues[r]);
            table.Rows.Add(row);
            row.AcceptChanges();
            break;
        }
        if (!String.IsNullOrEmpty(mRowErrors[r])) {
          row.RowError = mRowErrors[r];
        }
        if (mColumnErrors[r] != null) {
          for (int c = 0; c < mColumns.Length; c++) {
            if (mColumnErrors[r][c] != null) row.SetColumnError(mColumns[c].ColumnName, mColumnErrors[r][c]);
          }
        }
      }
      table.EndLoadData();

      // Read-only and computed columns get their settings only once the values are in.
      foreach (ColumnSurrogate cs in mColumns) {
        DataColumn column = table.Columns[cs.ColumnName];
        if (!String.IsNullOrEmpty(cs.Expression)) column.Expression = cs.Expression;
        column.ReadOnly = cs.ReadOnly;
      }
      if (entityTable != null) {
        entityTable.SuppressChangeEvents = suppress;
        // Restored last, after the columns have been added and the rows loaded.
        entityTable.IsSchemaInitialized = mIsSchemaInitialized;
      }
      return table;
    }

    private object[] GetValues(DataRow pRow, DataRowVersion pVersion) {
      var values = new object[mColumns.Length];
      for (int c = 0; c < values.Length; c++) {
        // Computed columns are stored as null and recomputed from their expression on rebuild.
        values[c] = String.IsNullOrEmpty(mColumns[c].Expression) ? pRow[c, pVersion] : null;
      }
      return values;
    }

    /// <summary>
    /// Columns are matched by name, not ordinal. ReadOnly is lifted for the single assignment and
    /// then restored. A null value is stored as DBNull.
    /// </summary>
    private void SetValues(DataRow pRow, object[] pValues) {
      for (int c = 0; c < mColumns.Length; c++) {
        if (!String.IsNullOrEmpty(mColumns[c].Expression)) continue;
        DataColumn column = pRow.Table.Columns[mColumns[c].ColumnName];
        bool readOnly = column.ReadOnly;
        column.ReadOnly = false;
        pRow[column] = pValues[c] ?? DBNull.Value;
        column.ReadOnly = readOnly;
      }
    }

    /// <summary>
    /// Only entries whose key and value are of serializable types are copied. A null value counts
    /// as copyable, and other entries are dropped.
    /// </summary>
    private static Hashtable CopyProperties(PropertyCollection pProperties) {
      var result = new Hashtable();
      foreach (DictionaryEntry entry in pProperties) {
        if (entry.Key != null && entry.Key.GetType().IsSerializable && (entry.Value == null || entry.Value.GetType().IsSerializable)) {
          result[entry.Key] = entry.Value;
        }
      }
      return result;
    }

    private static void CopyProperties(Hashtable pSource, PropertyCollection pTarget) {
      if (pSource == null) return;
      foreach (DictionaryEntry entry in pSource) {
        pTarget[entry.Key] = entry.Value;
      }
    }
  }
}
