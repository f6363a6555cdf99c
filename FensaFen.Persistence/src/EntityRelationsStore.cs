using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using FensaFen.Util;
using System.Collections.ObjectModel;

namespace FensaFen.Persistence
{
  /// <summary>
  /// A singleton repository of EntityRelation definitions.
  /// </summary>
  /// <remarks>
  /// As they are instantiated, EntityRelations add references to themselves to this Store.
  /// The Store allows one to differentiate EntityRelations based on their ChildType, ParentType or specific column definitions.
  /// </remarks>
  internal class EntityRelationsStore
  {
    #region Singleton Property

    /// <summary>
    /// Created eagerly by the static initializer, so all callers share one instance and one lock.
    /// </summary>
    private static EntityRelationsStore __instance = new EntityRelationsStore();
    public static EntityRelationsStore Instance { get { return __instance; } }
    #endregion

    private object _lock = new object();
    private Dictionary<Type, List<EntityRelation>> mRelationMap = new Dictionary<Type, List<EntityRelation>>();
    private Dictionary<EntityColumn, List<EntityColumn>> mColumnMap = new Dictionary<EntityColumn, List<EntityColumn>>();
    private List<Assembly> mEntityAssemblies = new List<Assembly>();
    private List<Assembly> mInitializedAssemblies = new List<Assembly>();

    #region Ctor

    private EntityRelationsStore()
    { }

    #endregion

    /// <summary>
    /// Initializes the entity relations from the supplied <see cref="System.Reflection.Assembly">Assembly</see>.
    /// </summary>
    /// <param name="pAssembly">The assembly.</param>
    public void InitializeEntityRelations(Assembly pAssembly)
    {
      // Only a quick check: two threads can both pass it before the assembly is recorded, so the
      // core method checks again before invoking.
      if (InitializedAssembliesContains(pAssembly)) return;
      InitializeEntityRelationsCore(pAssembly);
    }

    /// <summary>
    /// Returns all <see cref="EntityRelation">EntityRelations</see> in the store.
    /// </summary>
    public ICollection<EntityRelation> GetEntityRelations()
    {
      lock (_lock)
      {
        Set<EntityRelation> set = new Set<EntityRelation>();
        foreach (List<EntityRelation> relations in mRelationMap.Values)
        {
          set.AddRange( relations );
        }
        return set.Items;
      }
    }

    /// <summary>
    /// Returns all <see cref="EntityRelation">EntityRelations</see> pertaining to the 
    /// supplied EntityTypes.
    /// </summary>
    /// <param name="pTypes">The entity types.</param>
    public ICollection<EntityRelation> GetEntityRelations(ICollection<Type> pTypes)
    {
      lock (_lock)
      {
        Set<EntityRelation> set = new Set<EntityRelation>();
        foreach (Type type in pTypes)
        {
          List<EntityRelation> relations;
          if (mRelationMap.TryGetValue(type, out relations))
          {
            set.AddRange( relations );
          }
        }
        return set.Items;
      }
    }

    /// <summary>
    /// Returns a list of <see cref="System.Reflection.Assembly">Assemblies</see> for which EntityRelations have been defined.
    /// </summary>
    /// <value>The entity assemblies.</value>
    public ReadOnlyCollection<Assembly> EntityAssemblies
    {
      get
      {
        lock (_lock)
        {
          // The read-only view wraps the live list, so assemblies added later appear in it.
          return mEntityAssemblies.AsReadOnly();
        }
      }
    }

    /// <summary>
    /// Returns true if an <see cref="System.Reflection.Assembly">Assembly</see> has been added to the collection of EntityAssemblies.
    /// </summary>
    /// <param name="asm">Assembly whose existence in the collection is being queried.</param>
    private bool EntityAssembliesContains(Assembly asm) {
      lock (_lock) {
        return mEntityAssemblies.Contains(asm);
      }
    }

    private bool InitializedAssembliesContains(Assembly asm) {
      lock (_lock) {
        return mInitializedAssemblies.Contains(asm);
      }
    }

    private bool MarkInitialized(Assembly asm) {
      lock (_lock) {
        if (mInitializedAssemblies.Contains(asm)) return false;
        mInitializedAssemblies.Add(asm);
        return true;
      }
    }

    /// <summary>
    /// Retrieves a list of columns related to the supplied column.
    /// </summary>
    /// <param name="pEntityColumn">The query column.</param>
    public ReadOnlyCollection<EntityColumn> GetRelatedColumns( EntityColumn pEntityColumn )
    {
      List<EntityColumn> columns = null;

      lock ( _lock )
      {
        // The list is read after the lock is released and wrapped, not copied, so a later
        // UpdateRelation can change what the caller sees.
        mColumnMap.TryGetValue( pEntityColumn, out columns );
      }
      if ( columns != null )
      {
        return new ReadOnlyCollection<EntityColumn>( columns );
      }
      // Null, not an empty collection, when the column has no links.
      return null;
    }

    private int mRelationCount;

    /// <summary>
    /// Returns a unique qualifier for an <see cref="EntityRelation"/>.
    /// </summary>
    public string GetUniqueQualifier() {
      // Numbers start at 1 and never repeat within a process, even under concurrent calls.
      return Interlocked.Increment(ref mRelationCount).ToString();
    }

    /// <summary>
    /// Updates internal collections with a new or updated EntityRelation.
    /// </summary>
    /// <param name="relation">Relation being added or updated to the collection.</param>
    public void UpdateRelation(EntityRelation relation){
      lock (_lock){
        // A relation is indexed under both its child and parent types, so lookups by either side
        // find it; the set in GetEntityRelations removes the resulting duplicates.
        UpdateRelationMap(relation.ChildType, relation);
        UpdateRelationMap(relation.ParentType, relation);
        UpdateColumnMap(relation);
      }
    }

    private void UpdateRelationMap(Type pEntityType, EntityRelation relation)
    {
      // An assembly is listed in EntityAssemblies as soon as any relation touching one of its types
      // is added; this does not mark its Initialize as run.
      if (!mEntityAssemblies.Contains(pEntityType.Assembly))
        mEntityAssemblies.Add(pEntityType.Assembly);

      List<EntityRelation> list;
      if (!mRelationMap.TryGetValue(pEntityType, out list))
      {
        list = new List<EntityRelation>();
        mRelationMap[pEntityType] = list;
        list.Add(relation);
        return;
      }
      if (!list.Contains(relation))
      {
        list.Add(relation);
      }
    }

    private void UpdateColumnMap(EntityRelation relation)
    {
      // Assumes ChildColumns is at least as long as ParentColumns; columns are paired by index,
      // e.g. parent [A,B] with child [X,Y] links A-X and B-Y.
      for (int i = 0; i < relation.ParentColumns.Length; i++)
      {
        // Links are stored in both directions so either column of a pair finds the other.
        MapAppend(relation.ParentColumns[i], relation.ChildColumns[i]);
        MapAppend(relation.ChildColumns[i], relation.ParentColumns[i]);
      }
    }

    private void MapAppend(EntityColumn pKey, EntityColumn pValue)
    {

      List<EntityColumn> list;
      if (!mColumnMap.TryGetValue(pKey, out list))
      {
        list = new List<EntityColumn>();
        mColumnMap[pKey] = list;
      }
      if (!list.Contains(pValue))
      {
        list.Add(pValue);
      }
    }

    private void InitializeEntityRelationsCore(Assembly pAssembly)
    {
      Type relationsType = LocateTypeByBaseClassName(pAssembly, "EntityRelations");
      // FlattenHierarchy lets a public static Initialize declared on a base class be found through
      // the located type.
      MethodInfo mi = (relationsType == null) ? null : relationsType.GetMethod("Initialize", BindingFlags.Static | BindingFlags.Public | BindingFlags.FlattenHierarchy);
      if (null == mi)
      {
        TraceFns.WriteLine("No EntityRelations defined in "+pAssembly);
        return;
      }
      try
      {
        // Another caller may already have run Initialize for this assembly; this skips a second
        // run once the assembly is marked as initialized.
        if (!MarkInitialized(pAssembly))
          return;
        mi.Invoke(null, new object[] { });
      }
      catch (Exception e)
      {
        // Any failure, including one thrown inside Initialize, is rethrown wrapped with the
        // original as inner exception.
        throw new FensaFenException("Unable to invoke EntityRelations.Initialize reflectively", e);
      }
    }

    private static Type LocateTypeByBaseClassName(Assembly pAssembly, string pBaseClassName)
    {
      foreach (Type t in pAssembly.GetExportedTypes())
      {
        // Matches on the name's ending, not on inheritance, and returns the first exported match;
        // a type merely named like "XEntityRelations" also qualifies.
        if (t.Name.EndsWith(pBaseClassName))
          return t;
      }
      return null;
    }
  }
}
