namespace FensaFen.Persistence {

  using System;
  using System.Collections;
  using System.Collections.Generic;
  using System.Collections.ObjectModel;
  using System.Data;
  using System.Reflection;
  using FensaFen.Util;
  using Reflection = System.Reflection;

  using log4net;

  /// <summary>
  /// Defines a relationship between two Entity classes.  An EntityRelation describes
  /// the relationship through one or more <see cref="EntityColumn">EntityColumns</see> defined on 
  /// a parent and child <see cref="Entity"/> class.
  /// </summary>
  [Serializable]
  public class EntityRelation {
    /// <summary>
    /// Construct a new EntityRelation 
    /// </summary>
    /// <param name="pParentColumn">The parent column</param>
    /// <param name="pChildColumn">The child column</param>
    public EntityRelation(EntityColumn pParentColumn, EntityColumn pChildColumn)
      : this(new EntityColumn[] { pParentColumn }, new EntityColumn[] { pChildColumn }, false) { }

    /// <summary>
    /// Construct a new EntityRelation
    /// </summary>
    /// <param name="pParentColumn">The parent column</param>
    /// <param name="pChildColumn">The child column</param>
    /// <param name="pCreateConstraint">If true a DataConstraint is created for this relationship</param>
    public EntityRelation(EntityColumn pParentColumn, EntityColumn pChildColumn, bool pCreateConstraint)
      : this(new EntityColumn[] { pParentColumn }, new EntityColumn[] { pChildColumn }, pCreateConstraint) { }

    /// <summary>
    /// Construct a new EntityRelation
    /// </summary>       
    /// <param name="pParentColumns">An array of columns making the parent side of the relationship.</param>
    /// <param name="pChildColumns">An array of columns making the child side of the relationship.</param>
    public EntityRelation(EntityColumn[] pParentColumns, EntityColumn[] pChildColumns)
      : this(pParentColumns, pChildColumns, false) { }

    /// <summary>
    /// Construct a new EntityRelation
    /// </summary>       
    /// <param name="pParentColumns">An array of columns making the parent side of the relationship.</param>
    /// <param name="pChildColumns">An array of columns making the child side of the relationship.</param>
    /// <param name="pCreateConstraint">If true a DataConstraint is created for this relationship</param>
    public EntityRelation(EntityColumn[] pParentColumns, EntityColumn[] pChildColumns, bool pCreateConstraint) :
      this(pParentColumns, pChildColumns, pCreateConstraint, string.Empty) { }

    /// <summary>
    /// Construct a new EntityRelation
    /// </summary>       
    /// <param name="pParentColumns">An array of columns making the parent side of the relationship.</param>
    /// <param name="pChildColumns">An array of columns making the child side of the relationship.</param>
    /// <param name="pCreateConstraint">If true a DataConstraint is created for this relationship</param>
    /// <param name="pRelationName">The relation name</param>
    public EntityRelation(EntityColumn[] pParentColumns, EntityColumn[] pChildColumns, bool pCreateConstraint, string pRelationName) {
      // Both arrays are stored by reference, not copied, so later changes by the caller also
      // change this relation. Parent and child arrays are paired by index and must have the same
      // length and at least one element, because ParentType and ChildType read element 0.
      mParentColumns = pParentColumns;
      mChildColumns = pChildColumns;
      mCreateConstraint = pCreateConstraint;
      mRelationName = pRelationName;
      // The child type is registered before the parent type. When both sides are the same type,
      // the list check in UpdateRelationMap keeps the relation from being added twice.
      UpdateRelationMap(ChildType);
      UpdateRelationMap(ParentType);
      // This maps each parent column to its paired child column in both directions, so
      // GetRelatedColumns works from either side.
      UpdateColumnMap();
    }

    /// <summary>
    /// Construct a new EntityRelation
    /// </summary>       
    /// <param name="pParentColumns">A list of columns making the parent side of the relationship.</param>
    /// <param name="pChildColumns">A list of columns making the child side of the relationship.</param>
    public EntityRelation(IList pParentColumns, IList pChildColumns, bool pCreateConstraint)
      : this(pParentColumns, pChildColumns, pCreateConstraint, string.Empty) { }

    /// <summary>
    /// Construct a new EntityRelation
    /// </summary>       
    /// <param name="pParentColumns">A list of columns making the parent side of the relationship.</param>
    /// <param name="pChildColumns">A list of columns making the child side of the relationship.</param>
    /// <param name="pCreateConstraint">If true a DataConstraint is created for this relationship</param>
    /// <param name="pRelationName">The relation name</param>
    public EntityRelation(IList pParentColumns, IList pChildColumns, bool pCreateConstraint, string pRelationName) {
      // Unlike the array overload, this copies the lists into new arrays.
      int first = pParentColumns.Count;
      mParentColumns = new EntityColumn[first];
      mChildColumns = new EntityColumn[pChildColumns.Count];
      pParentColumns.CopyTo(mParentColumns, 0);
      pChildColumns.CopyTo(mChildColumns, 0);
      mCreateConstraint = pCreateConstraint;
      mRelationName = pRelationName;
      UpdateRelationMap(ChildType);
      UpdateRelationMap(ParentType);
      UpdateColumnMap();
    }

    /// <summary>
    /// Returns the name of the relation.
    /// </summary>
    /// <remarks>
    /// If none specified when the EntityRelation is constructed the relation will be constructed with
    /// the following syntax "ParentTypeNameChildTypeName_Count".
    /// </remarks>
    public string RelationName {
      get {
        // The generated name depends on the order in which RelationName is first read across all
        // relations, because the static counter only advances here. Once generated, the name is
        // cached for this instance.
        if (String.IsNullOrEmpty(mRelationName)) {
          // For example, parent Customer, child Order and a counter of 3 give "CustomerOrder_3".
          // Dots from the type names are replaced with underscores afterwards.
          mRelationName = ParentType.Name + ChildType.Name + "_" + (msRelationCount++).ToString();
          mRelationName = mRelationName.Replace('.', '_');
        }
        return mRelationName;
      }
    }

    /// <summary>
    /// The name of the property used when quering from a child class to its parent.
    /// </summary>
    public string ParentRelationPropertyName {
      get {
        // An empty result is never cached, so each read repeats the reflection search until a
        // matching property exists.
        if (string.IsNullOrEmpty(mParentRelationPropertyName)) {
          mParentRelationPropertyName = GetRelationPropertyName(ChildType, QueryDirection.ParentQuery);
        }
        return mParentRelationPropertyName;
      }
    }

    /// <summary>
    /// The name of the property used when quering from a parent class to its child.
    /// </summary>
    public string ChildRelationPropertyName {
      get {
        if (string.IsNullOrEmpty(mChildRelationPropertyName)) {
          mChildRelationPropertyName = GetRelationPropertyName(ParentType, QueryDirection.ChildQuery);
        }
        return mChildRelationPropertyName;
      }
    }

    /// <summary>
    /// Returns an EntityRelationLink instance wrapping this EntityRelation.
    /// </summary>
    public EntityRelationLink ToParent {
      get {
        // The link is created lazily, so every caller gets the same instance for this relation and
        // direction.
        if (mParentConnector == null) {
          mParentConnector = new EntityRelationLink(this, QueryDirection.ParentQuery);
        }
        return mParentConnector;
      }
    }

    /// <summary>
    /// Returns an EntityRelationLink instance wrapping this EntityRelation.
    /// </summary>
    public EntityRelationLink ToChild {
      get {
        if (mChildConnector == null) {
          mChildConnector = new EntityRelationLink(this, QueryDirection.ChildQuery);
        }
        return mChildConnector;
      }
    }

    /// <summary>
    /// Returns the array of <see cref="EntityColumn"/> representing the parent side of this relationship.
    /// </summary>
    public EntityColumn[] ParentColumns {
      get { return mParentColumns; }
    }

    /// <summary>
    /// Returns the array of <see cref="EntityColumn"/> representing the child side of this relationship.
    /// </summary>
    public EntityColumn[] ChildColumns {
      get { return mChildColumns; }
    }

    /// <summary>
    /// Returns the <see langword="System.Type"/> of the Entities appearing on the parent side of this relationship.
    /// </summary>
    public Type ParentType {
      get { return mParentColumns[0].EntityType; }
    }

    /// <summary>
    /// Returns the <see langword="System.Type"/> of the Entities appearing on the child side of this relationship.
    /// </summary>
    public Type ChildType {
      get { return mChildColumns[0].EntityType; }
    }

    /// <summary>
    /// Gets a readonly collection of the assemblies that are known to contain Entity types.
    /// </summary>
    public static ReadOnlyCollection<Assembly> EntityAssemblies {
      get { return msEntityAssemblies.AsReadOnly(); }
    }

    /// <summary>
    /// Initialize all EntityRelations defined in the specified pAssembly.
    /// </summary>
    /// <param name="pAssembly"></param>
    /// <remarks>
    /// This call uses reflection to locate a <see langword="static"/> method named "<i>Initialize</i>" defined in the
    /// subclass of EntityRelations on the passed assembly. The subclass must conform to the constraints as defined
    /// in <see cref="EntityRelations"/>. Typically this method is invoked once per passed assembly, but subsequent 
    /// invocations are ignored.
    /// </remarks>
    public static void InitializeEntityRelations(Assembly pAssembly) {
      // An assembly is marked once its Initialize is invoked. msEntityAssemblies is not used here,
      // because a relation from another assembly adds this assembly to it before its Initialize runs.
      if (!msInitializedAssemblies.Contains(pAssembly)) {
        Type entityRelations =
          LocateTypeByBaseClassName(pAssembly, "EntityRelations");

        // If LocateTypeByBaseClassName finds no exported type, entityRelations is null and this
        // call throws before any log entry is written.
        MethodInfo methodInfo = entityRelations.GetMethod(
            "Initialize",
            Reflection.BindingFlags.Public |
            Reflection.BindingFlags.Static |
            Reflection.BindingFlags.FlattenHierarchy);

        // Execution continues after this log entry. The null methodInfo then throws inside the try
        // below and is reported as a FensaFenException.
        if (methodInfo == null) {
          Log.Error("No EntityRelations defined in " + pAssembly);
        }

        try {
          msInitializedAssemblies.Add(pAssembly);
          methodInfo.Invoke(null, new object[] { });
        } catch (Exception ex) {
          Log.Warn(ex);
          throw new FensaFenException("Unable to invoke EntityRelations.Initialize reflectively", ex);
        }
      }
    }

    /// <summary>
    /// Returns all known EntityRelations.
    /// </summary>
    /// <returns></returns>
    public static ICollection<EntityRelation> GetEntityRelations() {
      // A relation registered under both its parent and child types appears in two lists, so the
      // Set collapses it to one entry.
      Set<EntityRelation> entityRelations = new Set<EntityRelation>();
      foreach (List<EntityRelation> list in msRelationMap.Values)
        entityRelations.AddRange(list);

      return entityRelations.Items;
    }

    /// <summary>
    /// Returns all the known relations for the types specified in pTypes.
    /// </summary>
    /// <param name="pTypes"></param>
    /// <returns></returns>
    public static ICollection<EntityRelation> GetEntityRelations(ICollection<Type> pTypes) {
      Set<EntityRelation> entityRelations = new Set<EntityRelation>();
      foreach (Type type in pTypes) {
        List<EntityRelation> list;
        if (msRelationMap.TryGetValue(type, out list))
          entityRelations.AddRange(list);
      }
      return entityRelations.Items;
    }
    /// <summary>
    /// Returns all known EntityRelations with the key pRelationName.
    /// </summary>
    /// <param name="pRelationName"></param>
    /// <returns></returns>
    public static ICollection<EntityRelation> GetEntityRelations(string pRelationName) {
      List<EntityRelation> entityRelations = new List<EntityRelation>();
      foreach (EntityRelation entityRelation in GetEntityRelations()) {
        // Reading RelationName here can generate and cache a name for any relation that has none
        // yet, which also advances the shared counter.
        if (entityRelation.RelationName == pRelationName)
          entityRelations.Add(entityRelation);
      }
      return entityRelations;
    }

    /// <summary>
    /// Returns a single specific EntityRelation object.
    /// </summary>
    /// <param name="pRelationName"></param>
    /// <returns></returns>
    public static EntityRelation GetEntityRelation(string pRelationName) {
      foreach (EntityRelation entityRelation in GetEntityRelations()) {
        if (entityRelation.RelationName == pRelationName)
          return entityRelation;
      }
      return null;
    }

    /// <summary>
    /// Returns a collection of EntityColumns related to the passed pEntityColumn.
    /// </summary>
    /// <param name="pEntityColumn">The EntityColumn</param>
    /// <returns></returns>
    public static ReadOnlyCollection<EntityColumn> GetRelatedColumns(EntityColumn pEntityColumn) {
      List<EntityColumn> columns = null;
      // This returns null, not an empty collection, when the column takes part in no relation.
      msColumnMap.TryGetValue(pEntityColumn, out columns);

      if (columns != null) {
        return new ReadOnlyCollection<EntityColumn>(columns);
      } else return null;
    }

    /// <summary>
    /// Creates and returns a DataRelation for this EntityRelation and adds it to the passed DataSet.
    /// </summary>
    /// <param name="pDataSet"></param>
    /// <returns></returns>
    public DataRelation ToDataRelation(DataSet pDataSet) {
      return ToDataRelation(pDataSet, mCreateConstraint);
    }

    /// <summary>
    /// Creates and returns a DataRelation for this EntityRelation and adds it to the passed DataSet.
    /// </summary>
    /// <param name="pDataSet"></param>
    /// <param name="pCreateConstraint"></param>
    /// <returns></returns>
    public DataRelation ToDataRelation(DataSet pDataSet, bool pCreateConstraint) {
      // The name lookup makes this idempotent per DataSet. A second call returns the existing
      // relation and does not apply pCreateConstraint again.
      DataRelation dataRelation = pDataSet.Relations[RelationName];

      if (dataRelation != null) return dataRelation;

      try {
        DataColumn[] parentDataColumns = new DataColumn[mParentColumns.Length];
        // Both arrays are sized from the parent column count, so the two sides must have equal
        // lengths.
        DataColumn[] childDataColumns = new DataColumn[mParentColumns.Length];
        for (int index = 0; index < mParentColumns.Length; index++) {
          parentDataColumns[index] = mParentColumns[index].ToDataColumn(pDataSet);
          childDataColumns[index] = mChildColumns[index].ToDataColumn(pDataSet);

          // Each pair of columns must have exactly the same CLR DataType; for example, Int32
          // against Int64 fails here.
          if (parentDataColumns[index].DataType != childDataColumns[index].DataType) {
            throw new FensaFenException(
              string.Format(
                "Unable to create relation '{0}' because of an underlying column datatype mismatch \n" +
                " Column '{1}' DataType '{2}' != Column '{3}' DataType '{4}'",
                RelationName,
                parentDataColumns[index].ColumnName, parentDataColumns[index].DataType,
                childDataColumns[index].ColumnName, childDataColumns[index].DataType
              )
            );
          }
        }

        // The last argument is false, so the DataRelation does not create constraints itself. Any
        // constraint comes only from CreateConstraint below.
        dataRelation = new DataRelation(RelationName, parentDataColumns, childDataColumns, false);

        try {
          // A failure while adding the relation or its constraint is only logged, yet the relation
          // object is still returned even when it did not join the DataSet.
          pDataSet.Relations.Add(dataRelation);
          if (pCreateConstraint) {
            CreateConstraint(pDataSet);
          }
        } catch (Exception ex) {
          // exception is being thrown by .Net 1.1 if the relation belongs to a set
          // that already has that relation.
          Log.Warn("Developer Error: Failed to create DataRelation " + RelationName + " with error " + ex.Message);
        }
        return dataRelation;
      } catch (Exception ex) {
        throw new FensaFenException("Unable to create DataRelation '" + RelationName + "'", ex);
      }
    }

    public Type GetEntityType(QueryDirection pDirection) {
      return (pDirection == QueryDirection.ChildQuery) ? ChildType : ParentType;
    }

    public EntityColumn[] GetColumns(QueryDirection pDirection) {
      return (pDirection == QueryDirection.ChildQuery) ? mChildColumns : mParentColumns;
    }

    public override bool Equals(object pObject) {
      EntityRelation otherEntityRelation = pObject as EntityRelation;
      if (otherEntityRelation == null)
        return false;
      // Relation names are not compared here; two relations over the same columns with the same
      // constraint flag are equal. This matters to the Set in GetEntityRelations and the list
      // check in UpdateRelationMap.
      return
        CollectionFns.Equals(mParentColumns, otherEntityRelation.ParentColumns) &&
        CollectionFns.Equals(mChildColumns, otherEntityRelation.ChildColumns) &&
        mCreateConstraint == otherEntityRelation.mCreateConstraint;
    }

    public override int GetHashCode() {
      // Because this uses XOR, swapping the parent and child arrays produces the same hash. Equals
      // still tells the two cases apart.
      return
        CollectionFns.GetHashCode(mParentColumns) ^
        CollectionFns.GetHashCode(mChildColumns) ^
        mCreateConstraint.GetHashCode();
    }

    public override string ToString() {
      System.Text.StringBuilder sb = new System.Text.StringBuilder();
      sb.Append("EntityRelation: ");
      sb.Append(ParentColumns[0].EntityType.Name);
      sb.Append("(");
      for (int i = 0; i < ParentColumns.Length; i++) {
        if (i > 0) sb.Append(",");
        sb.Append(ParentColumns[i].ColumnName);
      }
      sb.Append(")");

      sb.Append("=");

      sb.Append(ChildColumns[0].EntityType.Name);
      sb.Append("(");
      for (int i = 0; i < ChildColumns.Length; i++) {
        if (i > 0) sb.Append(",");
        sb.Append(ChildColumns[i].ColumnName);
      }
      sb.Append(")");
      return sb.ToString();
    }

    private void CreateConstraint(DataSet pDataSet) {
      // This must run after the relation has been added to pDataSet, because it reads the relation
      // back by name.
      DataRelation dataRelation = pDataSet.Relations[RelationName];
      try {
        // This overload adds a foreign key constraint to the child table, named after the
        // relation.
        dataRelation.ChildTable.Constraints.Add(RelationName, dataRelation.ParentColumns, dataRelation.ChildColumns);
      } catch (Exception ex) {
        Log.Warn(ex);
        throw new FensaFenException("Unable to create constraint:" + RelationName, ex);
      }
    }

    private void UpdateRelationMap(Type pEntityType) {
      if (!msEntityAssemblies.Contains(pEntityType.Assembly)) {
        msEntityAssemblies.Add(pEntityType.Assembly);
      }

      List<EntityRelation> list;

      if (!msRelationMap.TryGetValue(pEntityType, out list)) {
        list = new List<EntityRelation>();
        msRelationMap[pEntityType] = list;
        list.Add(this);
      } else {
        if (!list.Contains(this)) {
          list.Add(this);
        }
      }
    }

    private void UpdateColumnMap() {
      for (int i = 0; i < mParentColumns.Length; i++) {
        // Duplicate entries are not filtered out, so constructing an equal relation twice lists
        // each related column twice.
        MapAppend(mParentColumns[i], mChildColumns[i]);
        MapAppend(mChildColumns[i], mParentColumns[i]);
      }
    }

    private static void MapAppend(EntityColumn pKey, EntityColumn pValue) {
      List<EntityColumn> list;
      if (!msColumnMap.TryGetValue(pKey, out list)) {
        list = new List<EntityColumn>();
        msColumnMap[pKey] = list;
      }

      list.Add(pValue);
    }

    private static Type LocateTypeByBaseClassName(Assembly pAssembly, string pBaseClassName) {
      Type[] exportedTypes = pAssembly.GetExportedTypes();
      foreach (Type t in exportedTypes) {
        // This uses a suffix match and returns the first match in export order. Any exported type
        // whose name ends with pBaseClassName qualifies, including the base class itself.
        if (t.Name.EndsWith(pBaseClassName)) {
          return t;
        }
      }

      return null;
    }

    private string GetRelationPropertyName(Type pType, QueryDirection pQueryDirection) {
      return GetRelationPropertyName(pType, pQueryDirection, 0);
    }

    private string GetRelationPropertyName(Type pType, QueryDirection pQueryDirection, int pDepth) {

      PropertyInfo[] ourProperties = pType.GetProperties(BindingFlags.Public | BindingFlags.Instance);

      foreach (PropertyInfo propInfo in ourProperties) {
        RelationPropertyAttribute attrib =
          ReflectionFns.GetAttribute(propInfo, typeof(RelationPropertyAttribute)) as RelationPropertyAttribute;

        if (attrib == null) continue;
        if (attrib.RelationName != this.RelationName) continue;
        if (attrib.QueryDirection != pQueryDirection) continue;
        return propInfo.Name;
      }

      // The search goes up only one level, to the direct base type. Attributes declared further up
      // the hierarchy are ignored.
      if (pDepth > 0) return string.Empty;

      Type base_type = pType.BaseType;
      if (base_type == null) return string.Empty;

      // The loop above matches each attribute against RelationName, so a relation that has no name
      // yet gets one generated here.
      return GetRelationPropertyName(base_type, pQueryDirection, ++pDepth);
    }

    private static ILog Log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

    // Keyed by Entity Type
    private static Dictionary<Type, List<EntityRelation>> msRelationMap = new Dictionary<Type, List<EntityRelation>>();

    // Keyed by EntityColumn
    private static Dictionary<EntityColumn, List<EntityColumn>> msColumnMap = new Dictionary<EntityColumn, List<EntityColumn>>();

    private static List<Assembly> msEntityAssemblies = new List<Assembly>();
    private static List<Assembly> msInitializedAssemblies = new List<Assembly>();

    private string mRelationName;
    private string mParentRelationPropertyName;
    private string mChildRelationPropertyName;

    private EntityColumn[] mParentColumns;
    private EntityColumn[] mChildColumns;
    private bool mCreateConstraint;
    private EntityRelationLink mParentConnector;
    private EntityRelationLink mChildConnector;

    private static int msRelationCount;
  }
}
