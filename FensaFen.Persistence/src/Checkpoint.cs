using System.Collections.Generic;
using System.Data;
using System.Text;

namespace FensaFen.Persistence
{
  /// <summary>
  /// One level in a chain of rollback points. It holds before-images of entities changed since it
  /// was created and the keys of entities added since then. Rollback restores the before-images and
  /// removes the added entities.
  /// </summary>
  internal class Checkpoint
  {
    private PersistenceManager mPm;

    public Checkpoint(PersistenceManager pPm)
    {
      mPm = pPm;
    }

    public Checkpoint AddCheckpoint()
    {
      Checkpoint newCheckpoint = new Checkpoint(mPm);
      // A child links to its parent. The parent keeps no reference to its children.
      newCheckpoint.mParent = this;
      return newCheckpoint;
    }

    private Checkpoint mParent;
    public Checkpoint ParentCheckpoint
    {
      get { return mParent; }
    }

    private DataSet mDataSet = new DataSet();
    private Dictionary<PrimaryKey, Entity> mModifiedEntityMap = new Dictionary<PrimaryKey, Entity>();
    private Dictionary<PrimaryKey, Entity> mAddedEntityMap = new Dictionary<PrimaryKey, Entity>();

    public void BackupEntity(Entity pEntity)
    {
      // Only the first change after the checkpoint is recorded, so the stored copy stays the state
      // as of the checkpoint. Later calls for the same key, or for a key already marked added, do
      // nothing.
      if (mModifiedEntityMap.ContainsKey(pEntity.PrimaryKey) || mAddedEntityMap.ContainsKey(pEntity.PrimaryKey))
        return;

      mModifiedEntityMap.Add(pEntity.PrimaryKey, pEntity);

      DataTable pmTable = pEntity.Table;
      EntityTable checkpointTable = (EntityTable) mDataSet.Tables[pmTable.TableName];
      if (checkpointTable == null)
      {
        // Clone copies the schema and key but no rows, so the first backup of a table starts from
        // an empty copy.
        checkpointTable = (EntityTable) pmTable.Clone();
        checkpointTable.SuppressChangeEvents = true;
        mDataSet.Tables.Add(checkpointTable);
      }
      // ImportRow keeps the row state and both the original and current values, which Rollback
      // relies on to restore states.
      checkpointTable.ImportRow(pEntity);
    }

    public void MarkAdded(Entity pEntity)
    {
      // An entity already backed up as modified is not also tracked as added.
      if (mModifiedEntityMap.ContainsKey(pEntity.PrimaryKey) || mAddedEntityMap.ContainsKey(pEntity.PrimaryKey))
        return;

      // Added entities need no before-image, because rollback removes them from the manager.
      mAddedEntityMap.Add(pEntity.PrimaryKey, pEntity);
    }

    private List<System.WeakReference> mRefreshList = new List<System.WeakReference>();
    internal void MarkRefresh(IRefresh pItem)
    {
      System.WeakReference wr = new System.WeakReference(pItem);
      if (wr != null && mRefreshList.IndexOf(wr) < 0)
        mRefreshList.Add(wr);
    }

    /// <summary>
    /// Restores every backed-up row into pPm, removes entities added since the checkpoint, clears
    /// the query cache and flags refresh items as stale. Throws when a backed-up row can be neither
    /// found nor taken from the modified map.
    /// </summary>
    public void Rollback(PersistenceManager pPm)
    {
      foreach (EntityTable sourceTable in mDataSet.Tables)
      {
        DataTable targetTable = pPm.DataSet.Tables[sourceTable.TableName];
        DataView targetView = new DataView(targetTable);
        
        // Setting the sort order speeds up DataView.Find() and seems to not hurt performance.
        targetView.Sort = pPm.ConvertPrimaryKeyToSortOrder(targetTable.PrimaryKey);

        // This include all rows that could have been modified. The filter criteria
        // should include all entities that have been modified from their original state.
        // Added, Deleted, ModifiedCurrent and Unchanged.
        targetView.RowStateFilter = DataViewRowState.Unchanged |
                                    DataViewRowState.Added |
                                    DataViewRowState.Deleted |
                                    DataViewRowState.ModifiedCurrent;

        // If the entity has a concurrency Property then we need to see if any properties
        // other than the concurrency Property has changed. If none have changed then check 
        // to see if the concurrency column has changed.

        string concurrencyColumnName = sourceTable.TableMappingInfo.ConcurrencyColumnName;

        if (targetTable == null)
          throw new System.InvalidOperationException("Unable to rollback");

        foreach (Entity sourceEntity in sourceTable.Rows)
        {
          Entity targetEntity = GetMatchingEntity(targetView, sourceEntity);
          if (targetEntity != null)
          {
            // The row was found so push the before image into the row, if the RowState
            // is Deleted then we need to first call RejectChanges so that the RowState
            // Property isn't ignored.

            if (targetEntity.RowState == DataRowState.Deleted)
              targetEntity.RejectChanges();

            targetEntity.ItemArray = GetItemArray(sourceEntity);
          }
          else
          {
            // The row wasn't found so it must be an added, modified, or deleted row which
            // is stored in the mModifiedEntityMap. We can then set the values from the
            // ItemArray directly into the row and we don't have to worry about rejecting
            // any changes to the row.

            if (mModifiedEntityMap.TryGetValue(sourceEntity.PrimaryKey, out targetEntity))
            {
              targetEntity.ItemArray = GetItemArray(sourceEntity);
              // When this call is made the row is currently detached and it won't have
              // its IsNew set to false when we call AcceptChanges below. To work around this
              // call AddToManager prior to calling AcceptChanges.
              targetEntity.AddToManager();
              targetEntity.AcceptChanges();
            }
            else
              throw new FensaFen.Util.FensaFenException("Unable to rollback changes to {0}", sourceEntity.PrimaryKey.ToString());
          }

          // The before image and the after image should match but they could differ
          // if concurrency was involved and the row was loaded from the database.
          // If pushing in the before image, which includes the concurrency column,
          // then the RowState flips to modified and we need to push in the after
          // image.
          if (BeforeImagesDiffer(sourceEntity, targetEntity, concurrencyColumnName))
            targetTable.LoadDataRow(GetOriginalItemArray(sourceEntity), LoadOption.PreserveChanges);

          // Make sure that the rowstate doesn't differ between the source and target rows.
          // If it does differ then we sync them up.
          FixupMergeRowState(sourceEntity, targetEntity);
        }
      }

      // Remove all items that were added to the PersistenceManager
      foreach (Entity pmEntity in mAddedEntityMap.Values)
      {
        // Entities that are already detached need no removal.
        if (pmEntity.RowState != DataRowState.Detached)
          pmEntity.RemoveFromManager();
      }

      // Remove all cached queries.
      mPm.QueryCache.Clear();

      // Mark all Refresh items as stale so they will refresh there values
      foreach (System.WeakReference wr in mRefreshList)
      {
        // Targets that have already been collected are skipped.
        if (wr.IsAlive)
          ((IRefresh)wr.Target).NeedsRefreshing = true;
      }
      // Clearing the list stops the same items from being flagged again on a later rollback of
      // this checkpoint.
      mRefreshList.Clear();

    }

    /// <summary>
    /// Counts this checkpoint and every ancestor, so a root has depth 1 and its child has depth 2.
    /// </summary>
    public int GetDepth()
    {
      int depth = 1;
      Checkpoint cp = ParentCheckpoint;
      while(cp != null)
      {
        depth++;
        cp = cp.ParentCheckpoint;
      }
      return depth;
    }

    /// <summary>
    /// Find only works when the view is sorted on the primary key columns in key order. Returns
    /// null when no row has the same key.
    /// </summary>
    private static Entity GetMatchingEntity(DataView pTargetView, Entity pSourceEntity)
    {
      object[] primaryKeyValues = GetPrimaryKeyValues(pSourceEntity);
      int index = pTargetView.Find(primaryKeyValues);
      return index == -1 ? null : (Entity) pTargetView[index].Row;
    }

    /// <summary>
    /// Only the original value of the concurrency column is compared. Equals treats DBNull on both
    /// sides as equal.
    /// </summary>
    private static bool BeforeImagesDiffer(Entity pSourceEntity, Entity pTargetEntity, string pConcurrencyColumnName)
    {
      // If the row doesn't have a concurrency column then don't bother with comparing the before images.
      if (string.IsNullOrEmpty(pConcurrencyColumnName))
        return false;

      // If either one of the source or target rows is Detached or Added then don't compare before images
      // since such rows have no original version.
      if ((pSourceEntity.RowState & (DataRowState.Detached | DataRowState.Added)) > 0)
        return false;
      if ((pTargetEntity.RowState & (DataRowState.Detached | DataRowState.Added)) > 0)
        return false;

      // Compare the two rows but skip the concurrency column since its before image will be different.
      object sourceConcurrencyColumnValue = pSourceEntity[pConcurrencyColumnName, DataRowVersion.Original];
      object targetConcurrencyColumnValue = pTargetEntity[pConcurrencyColumnName, DataRowVersion.Original];
      return !sourceConcurrencyColumnValue.Equals(targetConcurrencyColumnValue);
    }

    /// <summary>
    /// Values are returned in primary key column order, which matches the view sort so that Find
    /// lines up.
    /// </summary>
    private static object[] GetPrimaryKeyValues(DataRow pDataRow)
    {
      DataColumn[] primaryKeyColumns = pDataRow.Table.PrimaryKey;

      object[] values = new object[primaryKeyColumns.Length];
      for (int i = 0; i < primaryKeyColumns.Length; i++)
      {
        // If the row is deleted we need to default to the original version since it won't have a current version.
        if (pDataRow.RowState != DataRowState.Deleted)
          values[i] = pDataRow[primaryKeyColumns[i]];
        else
          values[i] = pDataRow[primaryKeyColumns[i], DataRowVersion.Original];
      }

      return values;
    }

    /// <summary>
    /// Joins key column names with ", ". For example, columns Id and Code give "Id, Code", and no
    /// columns give an empty string.
    /// </summary>
    private static string ConvertPrimaryKeyToSortOrder(DataColumn[] pPrimaryKeyColumns)
    {
      StringBuilder sb = new StringBuilder();
      foreach (DataColumn column in pPrimaryKeyColumns)
      {
        if (sb.Length != 0)
          sb.Append(", ");
        sb.Append(column.ColumnName);
      }
      return sb.ToString();
    }

    private static object[] GetItemArray(DataRow pDataRow)
    {
      // If the row is deleted we need to default to the original version since it won't have a current version.
      if (pDataRow.RowState != DataRowState.Deleted)
        return pDataRow.ItemArray;

      return GetOriginalItemArray(pDataRow);
    }

    private static object[] GetOriginalItemArray(DataRow pDataRow)
    {
      // Take care not to include the detached row state column in the retrieving the original values since the
      // detached state column didn't exist in older dlls. This results in table widths varying the source and 
      // target rows.
      object[] values = new object[pDataRow.Table.Columns.Count - 1];
      // The last column is left out, so a table with 6 columns yields 5 original values.
      for (int i = 0; i < values.Length; i++)
        values[i] = pDataRow[i, DataRowVersion.Original];

      return values;
    }

    /// <summary>
    /// Forces the target row state to match the source. A Deleted target is restored and an Added
    /// or Modified target is accepted first, so the target is Unchanged before the source state is
    /// applied. A Detached target is left as it is.
    /// </summary>
    private static void FixupMergeRowState(DataRow pSourceRow, DataRow pTargetRow)
    {
      if (pTargetRow == null || pSourceRow.RowState == pTargetRow.RowState)
        return;

      if (pTargetRow.RowState != DataRowState.Unchanged)
      {
        if (pTargetRow.RowState == DataRowState.Deleted)
          pTargetRow.RejectChanges();
        else if ((pTargetRow.RowState & (DataRowState.Added | DataRowState.Modified)) > 0)
          pTargetRow.AcceptChanges();
        else
          return;
      }

      // SetAdded and SetModified work only on Unchanged rows, which is why the target is brought
      // to Unchanged above. A Detached source leaves the target Unchanged.
      switch (pSourceRow.RowState)
      {
        case DataRowState.Unchanged:
          pTargetRow.AcceptChanges();
          break;
        case DataRowState.Added:
          pTargetRow.SetAdded();
          break;
        case DataRowState.Deleted:
          pTargetRow.Delete();
          break;
        case DataRowState.Modified:
          pTargetRow.SetModified();
          break;
      }
    }
  }
}
