using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

using System.Data;

using log4net;

using FensaFen.Util;

namespace FensaFen.Persistence {

  /// <summary>
  /// Manages EntityLists - provides the logic to ensure that registered lists get updated appropriately
  /// </summary>
  public class EntityListManager<T> : IListManager where T : Entity {
    private delegate void ProcessItemDelegate(IList pList, T pItem);

    private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

    private PersistenceManager mPersistenceManager;
    private Predicate<T> mFilter;
    private EntityColumn[] mFilterColumns;
    private List<DataColumn> mDataColumns = null;

    private List<DataTable> mDataTables = new List<DataTable>();

    private WeakEventHandler<DataRowChangeEventHandler, DataRowChangeEventArgs> mRowChangedHandler;
    private WeakEventHandler<DataColumnChangeEventHandler, DataColumnChangeEventArgs> mColumnChangedHandler;

    private List<WeakReference> mExpiredWeakRefs = new List<WeakReference>();
    private List<WeakReference> mListOfWeakLists = new List<WeakReference>();

    /// <summary>
    /// PersistenceManager to which this manager is attached.
    /// </summary>
    public PersistenceManager PersistenceManager {
      get { return mPersistenceManager; }
    }

    /// <summary>
    /// A function that is used to filter items for each of the managed lists
    /// </summary>
    public Predicate<T> Filter {
      get { return mFilter; }
      set { mFilter = value; }
    }

    /// <summary>
    /// FilterColumns that indicate the columns which when changed may cause the 
    /// filter to be re-evaluated for a given item. Note that when setting the FilterColumns
    /// this property must be set after the Filter property.
    /// </summary>
    public EntityColumn[] FilterColumns {
      get { return mFilterColumns; }
      set {
        if (mFilterColumns != value) {
          mFilterColumns = value;
          if (mFilterColumns == null) {
            mDataColumns = null;
          }
          else {
            mDataColumns = FindDataColumns(mFilterColumns);
          }
        }
      }
    }

    /// <summary>
    /// Creates a new instance of EntityListManager.
    /// </summary>
    /// <param name="pPersistenceManager">PersistenceManager that will create and manage this collection. If you create this list manually and associate it with lists, this manager should be the same manager used for those lists.</param>
    /// <param name="pFilter">The logic (predicate) used to determine if an entity belongs in this list.</param>
    /// <param name="pFilterColumns">The columns that could change the result of this entities inclusion in a given list</param>
    /// <param name="pList">The list to manage. If this parameter is null then you must call ManageList to have the list managed by this manager.</param>
    /// <param name="pRefresh">Whether the currently cached items should be refreshed in the given list.</param>
    public EntityListManager(PersistenceManager pPersistenceManager, Predicate<T> pFilter, EntityColumn[] pFilterColumns, IList pList, bool pRefresh) {
      if (pPersistenceManager == null) throw new ArgumentNullException("pPersistenceManager");
      if (pFilter == null) throw new ArgumentNullException("pFilter");
      this.mPersistenceManager = pPersistenceManager;

      //setup the data tables that will be monitored for events
      IList<Type> types = ReflectionFns.GetTypesImplementing(typeof(T),
        FensaFenConfig.Instance.ProbeAssemblyNames,
        Cardinality.ZeroOrMore, true);

      //Add T if T is a concrete Entity.
      if (!types.Contains(typeof(T))) {
        types = new List<Type>(types) { typeof(T) };
      }

      foreach (Type type in types) {
        if (type.IsAbstract)
          continue;
        if (!EntityTable.IsConcreteSubtype(type))
          continue;

        DataTable table = mPersistenceManager.GetTable(type);
        mDataTables.Add(table);
      }

      this.Filter = pFilter;
      this.FilterColumns = pFilterColumns;
      RegisterForEvents();

      if (pList != null) {
        Type itemType = ReflectionFns.GetListItemType(pList);
        if (!itemType.IsAssignableFrom(typeof(T))) {
          throw new ArgumentException("List item type must match the generic EntityListManager type");
        }
        ManageList(pList, pRefresh);
      }
    }

    /// <summary>
    /// Creates a new instance of EntityListManager.
    /// <list type="DocListing">
    /// <item><description>This is just a more convenient version of the <see cref="EntityListManager(FensaFen.Persistence.PersistenceManager,System.Predicate{T},FensaFen.Persistence.EntityColumn[],System.Collections.IList,bool)">more general constructor</see> that
    /// manages no lists (pList is set to null) and does not refresh (pRefresh is set to false).</description></item>
    /// </list>
    /// </summary>
    /// <param name="pPersistenceManager">PersistenceManager that will create and manage this collection. If you create this list manually and associate it with lists, this manager should be the same manager used for those lists.</param>
    /// <param name="pFilter">The logic (predicate) used to determine if an entity belongs in this list.</param>
    /// <param name="pFilterColumns">The columns that could change the result of this entities inclusion in a given list</param>
    public EntityListManager(PersistenceManager pPersistenceManager, Predicate<T> pFilter, EntityColumn[] pFilterColumns)
      : this(pPersistenceManager, pFilter, pFilterColumns, null, false) {
    }

    /// <summary>
    /// Causes the list to be managed by this manager by adding it to the internal list of managed lists.
    /// </summary>
    /// <param name="pList">The list that will be managed by this manager</param>
    public void ManageList(IList pList) {
      if (!this.ContainsList(pList)) {
        WeakReference weakList = new WeakReference(pList);
        mListOfWeakLists.Add(weakList);
      }
    }

    /// <summary>
    /// Causes the list to be managed by this manager by adding it to the internal list of managed lists.
    /// </summary>
    /// <param name="pList">The list that will be managed by this manager</param>
    /// <param name="pRefresh">Whether the list should immediately get any cached entries applied to it now.</param>
    public void ManageList(IList pList, bool pRefresh) {
      ManageList(pList);
      if (pRefresh) {
        ApplyToList(pList);
      }
    }

    /// <summary>
    /// Removes a list from being managed by this manager.
    /// </summary>
    /// <param name="pList">The list to remove from being managed by this manager.</param>
    public void UnmanageList(IList pList) {
      foreach (WeakReference weakRef in new IterIsolate(mListOfWeakLists)) {
        IList list = (IList)weakRef.Target;
        if (list != null) {
          if (list == pList) {
            mListOfWeakLists.Remove(weakRef);
            IHasListManager hasListManager = list as IHasListManager;
            if (hasListManager != null) {
              hasListManager.ListManager = null;
            }
          }
        }
      }
    }

    /// <summary>
    /// Determines whether this list is managed by this manager.
    /// </summary>
    /// <param name="pList">The list to inspect.</param>
    /// <returns>A boolean indicating whether this list is managed.</returns>
    public bool ContainsList(IList pList) {
      foreach (WeakReference weakRef in new IterIsolate(mListOfWeakLists)) {
        IList list = (IList)weakRef.Target;
        if (list != null) {
          if (list == pList) {
            return true;
          }
        }
      }

      return false;

    }

    /// <summary>
    /// Forces a refresh of the specified list from the entities in the cache.
    /// </summary>
    /// <param name="pList">The list to refresh.</param>
    public void RefreshList(IList pList) {
      if (!ContainsList(pList)) {
        throw new FensaFenException("You can only call RefreshList on lists that are already managed");
      }
      ApplyToList(pList);
    }

    /// <summary>
    /// Forces a refresh of all lists managed by this manager with the values currently in the cache.
    /// </summary>
    public void RefreshAllLists() {
      foreach (WeakReference weakRef in new IterIsolate(mListOfWeakLists)) {
        IList list = (IList)weakRef.Target;
        if (list != null) {
          ApplyToList(list);
        }
      }
    }

    private void ApplyToList(IList pList) {
      pList.Clear();
      foreach (DataTable table in mDataTables) {
        foreach (T entity in table.Rows) {
          if (AcceptItem(entity)) {
            pList.Add(entity);
          }
        }
      }
    }

    private List<DataColumn> FindDataColumns(IList<EntityColumn> pEntityColumns) {
      List<DataColumn> dataColumns = new List<DataColumn>();
      foreach (EntityColumn entityColumn in pEntityColumns) {
        List<DataColumn> columns = entityColumn.ToDataColumns(mPersistenceManager.DataSet);
        if (columns.Count == 0) {
          throw new InvalidOperationException("FilterColumn " + entityColumn.EntityType.FullName + "." + entityColumn.ColumnName + " does not appear on any instance of any subclass of type " + typeof(T).FullName);
        }
        dataColumns.AddRange(columns);
      }
      return dataColumns;

    }

    private void RegisterForEvents() {
      mRowChangedHandler = new WeakEventHandler<DataRowChangeEventHandler, DataRowChangeEventArgs>(RowChangedHandler, new string[] { "RowChanged" });
      mColumnChangedHandler = new WeakEventHandler<DataColumnChangeEventHandler, DataColumnChangeEventArgs>(ColumnChangedHandler, new string[] { "ColumnChanged" });

      // Register RowChanged and ColumnChanged events.
      foreach (DataTable table in mDataTables) {
        table.RowChanged += mRowChangedHandler;
        table.ColumnChanged += mColumnChangedHandler;
      }
    }

    private bool AcceptItem(T pEntity) {
      return this.mFilter(pEntity);
    }

    private void RowChangedHandler(object pSender, DataRowChangeEventArgs pArgs) {
      DataRowAction action = pArgs.Action;

      T item = (T)pArgs.Row;
      if ((action & DataRowAction.Add) > 0) {
        if (AcceptItem(item)) {
          ProcessItem(item, AddItem);
        }
      }
      else if ((action & DataRowAction.Rollback) > 0) {
        if (AcceptItem(item)) {
          ProcessItem(item, AddItemIfNew);
        }
      }
      else if ((action & DataRowAction.Commit) > 0) {
        if (((Entity)item).RowState != DataRowState.Detached) {
          if (AcceptItem(item)) {
            ProcessItem(item, AddItemIfNew);
          }
        }
      }
    }

    private void ColumnChangedHandler(object pSender, DataColumnChangeEventArgs pArgs) {
      if (pArgs.Row.RowState != DataRowState.Detached) {
        if (mDataColumns == null || mDataColumns.Contains(pArgs.Column)) {
          T item = (T)pArgs.Row;
          if (AcceptItem(item)) {
            ProcessItem(item, AddItemIfNew);
          }
        }
      }
    }

    private void AddItem(IList pList, T pItem) {
      pList.Add(pItem);
    }

    private void AddItemIfNew(IList pList, T pItem) {
      if (!pList.Contains(pItem)) {
        pList.Add(pItem);
      }
    }

    private void ProcessItem(T pItem, ProcessItemDelegate pDelegate) {
      foreach (WeakReference weakRef in mListOfWeakLists) {
        IList list = (IList)weakRef.Target;
        if (list == null) {
          this.mExpiredWeakRefs.Add(weakRef);
        }
        else {
          try {
            pDelegate(list, pItem);
          }
          catch (Exception e) {
            Log.Warn(e);
            throw new FensaFenException("Unable to perform operation on this list", e);
          }
        }
      }
      if (mExpiredWeakRefs.Count > 0) {
        foreach (WeakReference weakRef in mExpiredWeakRefs) {
          mListOfWeakLists.Remove(weakRef);
        }
        mExpiredWeakRefs.Clear();
      }
    }

    /// <summary>
    /// Destructor
    /// </summary>
    ~EntityListManager() {
      foreach (DataTable table in mDataTables) {
        if (mColumnChangedHandler != null) {
          table.ColumnChanged -= mColumnChangedHandler;
        }
        if (mRowChangedHandler != null) {
          table.RowChanged -= mRowChangedHandler;
        }
      }
    }

  }
}
