/*
 * Packages entity rows into a DataSet that can be saved to and loaded from a file or stream with
 * BinaryFormatter, then merged into a PersistenceManager. Building from entities copies their rows
 * into cloned tables. It then checks that every pending row in the manager that refers to a
 * temporary id used in the set is included too. The id columns, data source resolver and default
 * options travel with the data. On Merge, temporary ids are first remapped to fresh ones from the
 * target manager's generators.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;

using FensaFen.Util;

namespace FensaFen.Persistence {
  /// <summary>
  /// Holder class for a set of Entities.
  /// </summary>
  [Serializable]
  public class EntitySet {
    /// <summary>
    /// Holds the rows; Merge rebuilds a DataSet from it through ToEntityDataSet.
    /// </summary>
    private EntityDataSetSurrogate mEntityDataSetSurrogate;
    private DataSourceResolver mDataSourceResolver;
    /// <summary>
    /// Id columns whose values come from id generators; FixupTempIds walks them, and Merge appends
    /// them to the target.
    /// </summary>
    private Set<EntityColumn> mIdEntityColumns;
    private SaveOptions mDefaultSaveOptions;
    private QueryStrategy mDefaultQueryStrategy;

    /// <summary>
    /// Create an empty EntitySet.
    /// </summary>
    public EntitySet(PersistenceManager pPersistenceManager) {
      // Takes the manager's whole DataSet and its id columns unfiltered, unlike the list
      // constructor.
      mEntityDataSetSurrogate = new EntityDataSetSurrogate(pPersistenceManager.DataSet);
      mDataSourceResolver = pPersistenceManager.DataSourceResolver;
      mIdEntityColumns = pPersistenceManager.IdEntityColumns;
      mDefaultSaveOptions = pPersistenceManager.DefaultSaveOptions;
      mDefaultQueryStrategy = pPersistenceManager.DefaultQueryStrategy;
    }

    /// <summary>
    /// Create an EntitySet from a list of entities.
    /// </summary>
    /// <param name="pPersistenceManager">PersistenceManager instance.</param>
    /// <param name="pDataRows">List of entities.</param>
    public EntitySet(PersistenceManager pPersistenceManager, IEnumerable pDataRows) {
      DataSet ds = BuildDataSet(pDataRows);
      // Validation runs before wrapping, so a missing referenced entity throws FensaFenException
      // and no EntitySet is built.
      ValidateTempIds(pPersistenceManager, ds);
      mEntityDataSetSurrogate = new EntityDataSetSurrogate(ds);
      // Id columns are narrowed to those relevant to the built DataSet.
      mIdEntityColumns = pPersistenceManager.FilterColumns(pPersistenceManager.IdEntityColumns, ds);
      mDataSourceResolver = pPersistenceManager.DataSourceResolver;
      mDefaultSaveOptions = pPersistenceManager.DefaultSaveOptions;
      mDefaultQueryStrategy = pPersistenceManager.DefaultQueryStrategy;
    }

    /// <summary>
    /// Save this EntitySet to a file.
    /// </summary>
    /// <param name="pFileName">Name of the file.</param>
    public void Save(string pFileName) {
      Stream stream = new FileStream(pFileName, FileMode.Create, FileAccess.Write, FileShare.None);
      // Save(stream, true) closes the file stream after serializing the whole object, including
      // resolver and options.
      Save(stream, true);
    }

    /// <summary>
    /// Save this EntitySet to a stream.
    /// </summary>
    /// <param name="pStream">Stream to save to.</param>
    /// <param name="pCloseOnExit">If true, the stream is closed before returning.</param>
    public void Save(Stream pStream, bool pCloseOnExit) {
      IFormatter formatter = new BinaryFormatter();
      formatter.Serialize(pStream, this);
      if (pCloseOnExit) pStream.Close();
    }

    /// <summary>
    /// Load an EntitySet from a file.
    /// </summary>
    /// <param name="pFileName">Name of the file.</param>
    public static EntitySet Load(string pFileName) {
      return EntitySet.Load(new FileStream(pFileName, FileMode.Open, FileAccess.Read, FileShare.Read), true);
    }

    /// <summary>
    /// Load an EntitySet from a stream.
    /// </summary>
    /// <param name="pStream">Stream to restore from.</param>
    /// <param name="pCloseOnExit">If true, the stream is closed before returning.</param>
    public static EntitySet Load(Stream pStream, bool pCloseOnExit) {
      IFormatter formatter = new BinaryFormatter();
      // With pCloseOnExit the using disposes the stream even if deserialization throws; otherwise
      // the caller keeps ownership.
      if (pCloseOnExit) using (pStream) {
          return (EntitySet)formatter.Deserialize(pStream);
        }
      else return (EntitySet)formatter.Deserialize(pStream);
    }

    /// <summary>
    /// Merge this EntitySet into a PersistenceManager.
    /// </summary>
    /// <param name="pPersistenceManager">PersistenceManager instance.</param>
    /// <param name="pStrategy">RestoreStrategy used to determine how to merge.</param>
    public void Merge(PersistenceManager pPersistenceManager, RestoreStrategy pStrategy) {
      DataSet ds = mEntityDataSetSurrogate.ToEntityDataSet();
      // Remapping comes before the merge, so merged rows carry ids issued by the target's
      // generators rather than this set's.
      FixupTempIds(pPersistenceManager, ds);
      pPersistenceManager.Merge(ds, pStrategy.MergeStrategy, true);
      pPersistenceManager.DataSourceResolver.Merge(mDataSourceResolver);
      if (mIdEntityColumns != null) {
        pPersistenceManager.IdEntityColumns.AddRange(mIdEntityColumns);
      }
      if (pStrategy.RestoreSaveOptions) {
        pPersistenceManager.DefaultSaveOptions = mDefaultSaveOptions;
      }
      if (pStrategy.RestoreQueryStrategy) {
        pPersistenceManager.DefaultQueryStrategy = mDefaultQueryStrategy;
      }
    }

    /// <summary>
    /// Tables are cloned (schema only) from each entity's own table on first sight and reused by
    /// name. externalTable skips the name lookup while consecutive entities share a table.
    /// ImportRow keeps row state, so Added and Modified rows remain visible to the row-state
    /// filters used later.
    /// </summary>
    private static DataSet BuildDataSet(IEnumerable pEntities) {
      DataSet localDataSet = new DataSet();
      EntityTable localTable = null;
      DataTable externalTable = null;
      foreach (Entity entity in pEntities) {
        if (entity.Table != externalTable) {
          externalTable = entity.Table;
          localTable = (EntityTable) localDataSet.Tables[externalTable.TableName];
          if (localTable == null) {
            localTable = (EntityTable) externalTable.Clone();
            localTable.SuppressChangeEvents = true;
            localDataSet.Tables.Add(localTable);
          }
        }
        localTable.ImportRow(entity);
      }
      return localDataSet;
    }

    /// <summary>
    /// For each id column of the manager and its related columns, scans Added and Modified rows in
    /// the local set. Values the generator reports as temporary are checked with ValidateRelated,
    /// after conversion to the main column's type.
    /// </summary>
    internal static void ValidateTempIds(PersistenceManager pManager, DataSet pLocalDataSet) {
      foreach (EntityColumn mainColumn in pManager.IdEntityColumns) {
        IIdGenerator generator = pManager.DataSourceResolver.GetIdGenerator(mainColumn.EntityType);
        var columns = new List<EntityColumn>();
        columns.Add(mainColumn);
        IList<EntityColumn> relatedColumns = EntityRelation.GetRelatedColumns(mainColumn);
        if (relatedColumns != null)
        {
          columns.AddRange(relatedColumns);
        }
        foreach (EntityColumn column in columns)
        {
          if (pLocalDataSet.Tables.Contains(EntityTable.GetTableName(column.EntityType)))
          {
            DataColumn dataColumn = column.ToDataColumn(pLocalDataSet);
            DataView view = new DataView(dataColumn.Table);
            view.RowStateFilter = DataViewRowState.Added | DataViewRowState.ModifiedCurrent;
            foreach (DataRowView drv in view)
            {
              DataRow dr = drv.Row;
              if (!dr.IsNull(dataColumn))
              {
                object val = TypeTransformManager.Instance.Transform(dr[dataColumn], mainColumn.DataType, false, true, null);
                var uniqueId = new UniqueId(mainColumn, val);
                if (generator.IsTempId(uniqueId))
                {
                  ValidateRelated(pManager, new UniqueId(column, val), pLocalDataSet);
                }
              }
            }
          }
        }
      }
    }

    /// <summary>
    /// Finds Added or Modified rows in the manager's DataSet whose related column equals the temp
    /// id; each must exist in the local table by primary key. Quotes are doubled in the filter
    /// literal, so O'Brien becomes Col='O''Brien'.
    /// </summary>
    private static void ValidateRelated(PersistenceManager pManager, UniqueId pUniqueId, DataSet pLocalDataSet) {
      DataSet externalDataSet = pManager.DataSet;
      if (EntityRelation.GetRelatedColumns(pUniqueId.Column) == null) return;
      foreach (EntityColumn relatedColumn in EntityRelation.GetRelatedColumns(pUniqueId.Column)) {
        string tableName = EntityTable.GetTableName(relatedColumn.EntityType);
        if (!externalDataSet.Tables.Contains(tableName)) continue;
        DataColumn relatedDataColumn = relatedColumn.ToDataColumn(externalDataSet);
        DataView view = new DataView(relatedDataColumn.Table);
        view.RowStateFilter = DataViewRowState.Added | DataViewRowState.ModifiedCurrent;
        object val =
          TypeTransformManager.Instance.Transform(pUniqueId.Value, relatedDataColumn.DataType, false, true, null);
        view.RowFilter = string.Format("{0}='{1}'", relatedDataColumn.ColumnName, Convert.ToString(val).Replace("'", "''"));
        foreach (DataRowView drv in view) {
          Entity entity = drv.Row as Entity;
          if (!pLocalDataSet.Tables.Contains(tableName) ||
              !pLocalDataSet.Tables[tableName].Rows.Contains(entity.PrimaryKey.Values))
            throw new FensaFenException(
              "An entity containing a referenced temporary Id is missing from the list of entities provided. " +
              entity.PrimaryKey + " was not found.");
        }
      }
    }

    /// <summary>
    /// Replaces temp id values in id columns and their related columns of Added or Modified rows
    /// with the mapped new ids, restoring the earlier constraint setting afterward. For example,
    /// with -1 mapped to -7, an Order id of -1 and every related child value of -1 become -7. It
    /// returns before changing anything when the map is empty.
    /// </summary>
    private void FixupTempIds(PersistenceManager pManager, DataSet pDataSet) {
      IDictionary oldToNewMap;
      lock (this) {
        oldToNewMap = GetTempIdFixupMap(pManager);
        if (oldToNewMap.Count == 0) return;
        bool isConstraintsEnabled = pDataSet.EnforceConstraints;
        // Constraints are off so parent and child values can change one row at a time without
        // breaking relations between them.
        pDataSet.EnforceConstraints = false;
        foreach (EntityColumn mainColumn in mIdEntityColumns) {
          IIdGenerator generator = mDataSourceResolver.GetIdGenerator(mainColumn.EntityType);
          var columns = new List<EntityColumn>();
          columns.Add(mainColumn);
          IList<EntityColumn> relatedColumns = EntityRelation.GetRelatedColumns(mainColumn);
          if (relatedColumns != null)
          {
            columns.AddRange(relatedColumns);
          }
          foreach (EntityColumn column in columns)
          {
            if (pDataSet.Tables.Contains(EntityTable.GetTableName(column.EntityType)))
            {
              DataColumn dataColumn = column.ToDataColumn(pDataSet);
              DataView view = new DataView(dataColumn.Table);
              view.RowStateFilter = DataViewRowState.Added | DataViewRowState.ModifiedCurrent;
              foreach (DataRowView drv in view)
              {
                DataRow dr = drv.Row;
                if (!dr.IsNull(dataColumn))
                {
                  object val = TypeTransformManager.Instance.Transform(dr[dataColumn], mainColumn.DataType, false, true, null);
                  var uniqueId = new UniqueId(mainColumn, val);
                  // Looked up under the main column, with the value converted to its type, so a
                  // related column's value matches the id it refers to.
                  if (generator.IsTempId(uniqueId) && oldToNewMap.Contains(uniqueId))
                  {
                    if (dataColumn.ReadOnly)
                    {
                      // A read-only column is made writable only for this assignment, then locked
                      // again.
                      dataColumn.ReadOnly = false;
                      dr[dataColumn] = oldToNewMap[uniqueId];
                      dataColumn.ReadOnly = true;
                    }
                    else
                    {
                      dr[dataColumn] = oldToNewMap[uniqueId];
                    }
                  }
                }
              }
            }
          }
        }
        pDataSet.EnforceConstraints = isConstraintsEnabled;
      }
    }

    /// <summary>
    /// Pairs the local and target id generators by data source name. Each temp id held locally gets
    /// a fresh temp id from the target's generator, is recorded in the map and is registered with
    /// AddToMappedTempIds. Sources missing a generator on either side add nothing, and each Merge
    /// call allocates new ids again.
    /// </summary>
    private UniqueIdMap GetTempIdFixupMap(PersistenceManager pManager) {
      UniqueIdMap tempIdMap = new UniqueIdMap();
      foreach (IDataSourceKey key in mDataSourceResolver.DataSourceKeys) {
        IIdGenerator genLocal = mDataSourceResolver.GetIdGenerator(key.Name);
        IIdGenerator genExt = pManager.DataSourceResolver.GetIdGenerator(key.Name);
        if (genLocal != null && genExt != null) {
          UniqueIdCollection tempIdCollection = genLocal.TempIds;
          if (tempIdCollection != null && tempIdCollection.Count > 0) {
            foreach (UniqueId tempId in tempIdCollection) {
              object newId = genExt.GetNextTempId(tempId.Column);
              tempIdMap.Add(tempId, newId);
              pManager.AddToMappedTempIds(new UniqueId(tempId.Column, newId));
            }
          }
        }
      }
      return tempIdMap;
    }
  } // End class
} // End namespace
