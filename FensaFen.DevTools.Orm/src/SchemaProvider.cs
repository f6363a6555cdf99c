/*
 * Base class for reading a data source's schema into the ORM model. Subclasses supply connection
 * checks, data tables, and primary and foreign key lookups. This class turns foreign keys into
 * one-to-many MetaRelations and applies key and nullability information to DataTables.
 * UpdateRelations and UpdatePartialRelation both go through the subclass's GetFkSchemas, and they
 * skip entities whose source is a command or that are abstract.
 */
using System.Collections.Generic;
using System.Data;
using System.Data.OleDb;

using FensaFen.Util;

namespace FensaFen.DevTools.Orm {
  public abstract class SchemaProvider {

    public abstract bool CheckConnection();

    public abstract DataTable GetDataTable(MetaEntity pMetaEntity, out IDataAdapter pAdapter);

    /// <summary>
    /// The base returns null, so callers must handle null from providers that do not override this
    /// method.
    /// </summary>
    public virtual FensaFen.Util.BindableList<MetaTable> GetMetaTables(string pSchema, int pMaxCount, bool pIncludeSystemObjects) {
      return null;
    }

    public virtual FensaFen.Util.BindableList<MetaProcedure> GetMetaProcedures(string pSchema, int pMaxCount, bool pIncludeSystemObjects) {
      return null;
    }

    public virtual void UpdateEnumValues(MetaEntity pMetaEntity, DataTable aTable) {
    }

    public virtual void UpdateParameters(MetaEntity pMetaEntity, IDataAdapter pAdapter) {
    }

    /// <summary>
    /// Null means the provider has no nullability information, and UpdateNonNullableColumns then
    /// leaves the table unchanged.
    /// </summary>
    protected virtual IList<string> GetNonNullableColumns(string pSchemaName, string pTableName) {
      return null;
    }

    /// <summary>
    /// Implementations must return a list rather than null, because UpdatePrimaryKey reads Count
    /// straight away. An empty list means there is no key.
    /// </summary>
    protected abstract IList<string> GetPrimaryKeyColumns(string pSchemaName, string pTableName);

    /// <summary>
    /// The entity map limits the result to foreign keys whose two tables are both mapped by
    /// entities.
    /// </summary>
    protected abstract IList<FkSchema> GetFkSchemas(string pSchemaName, string pTableName, EntityMap pEntityMap);

    protected abstract IList<FkSchema> GetFkSchemas(string pPkSchemaName, string pPkTableName, string pFkSchemaName, string pFkTableName);

    /// <summary>
    /// Finds the foreign keys in which this entity's table is either the parent or the child, then
    /// adds relations for them to the root.
    /// </summary>
    public void UpdateRelations(MetaEntity pMetaEntity) {
      if (pMetaEntity.SourceType == EntitySourceType.Command) return;
      if (pMetaEntity.IsAbstract) return;

      string lSchemaName = pMetaEntity.Owner;
      string lTableName = pMetaEntity.SourceName;
      // The map holds only entities from the same data source, so foreign keys that reach tables
      // in other sources are not matched.
      EntityMap lEntityMap =  new EntityMap(pMetaEntity.Root.GetMetaEntitiesByDataSourceId(pMetaEntity.DataSourceId));

      IList<FkSchema> lFkSchemas = GetFkSchemas(lSchemaName, lTableName, lEntityMap);
      BuildRelations(pMetaEntity, lFkSchemas, lEntityMap);
    }

    /// <summary>
    /// Uses the same lookup as UpdateRelations but returns the raw foreign keys without building
    /// relations. It does not skip command-based or abstract entities.
    /// </summary>
    public IList<FkSchema> GetSchemaRelations(MetaEntity pMetaEntity) {
      string lSchemaName = pMetaEntity.Owner;
      string lTableName = pMetaEntity.SourceName;
      EntityMap lEntityMap = new EntityMap(pMetaEntity.Root.GetMetaEntitiesByDataSourceId(pMetaEntity.DataSourceId));
      IList<FkSchema> lFkSchemas = GetFkSchemas(lSchemaName, lTableName, lEntityMap);
      return lFkSchemas;
    }

    /// <summary>
    /// Proceeds only when the parent or child property list is empty. It returns true only after
    /// applying the first foreign key found between the two entities' tables.
    /// </summary>
    public bool UpdatePartialRelation(MetaRelation pMetaRelation) {
      if (pMetaRelation.ParentProperties.Count > 0 && pMetaRelation.ChildProperties.Count > 0) return false;

      MetaEntity lParentEntity = pMetaRelation.Root.GetMetaEntityById(pMetaRelation.ParentClassId);
      MetaEntity lChildEntity = pMetaRelation.Root.GetMetaEntityById(pMetaRelation.ChildClassId);
      if (lParentEntity == null || lChildEntity == null) return false;

      if (lParentEntity.IsAbstract || lChildEntity.IsAbstract) return false;
      if (lParentEntity.SourceType == EntitySourceType.Command || lChildEntity.SourceType == EntitySourceType.Command) return false;

      IList<FkSchema> lFkSchemas = GetFkSchemas(lParentEntity.Owner, lParentEntity.SourceName, lChildEntity.Owner, lChildEntity.SourceName);
      if (lFkSchemas.Count == 0) return false;

      UpdateRelation(pMetaRelation, lFkSchemas[0]);

      return true;
    }

    /// <summary>
    /// SetProperties is called inside the loop with growing lists. For a two-column key (A→X, B→Y),
    /// it is first called with [A],[X] and then with [A,B],[X,Y], so the last call holds every
    /// column in key order.
    /// </summary>
    protected void UpdateRelation(MetaRelation pMetaRelation, FkSchema pFkSchema) {
      MetaEntity lParentEntity = pMetaRelation.Root.GetMetaEntityById(pMetaRelation.ParentClassId);
      MetaEntity lChildEntity = pMetaRelation.Root.GetMetaEntityById(pMetaRelation.ChildClassId);

      TraceFns.Assert(pFkSchema.PkTableName == lParentEntity.SourceName && pFkSchema.PkOwnerName == lParentEntity.Owner);
      TraceFns.Assert(pFkSchema.FkTableName == lChildEntity.SourceName && pFkSchema.FkOwnerName == lChildEntity.Owner);

      IList<MetaProperty> lParentProperties = new List<MetaProperty>();
      IList<MetaProperty> lChildProperties = new List<MetaProperty>();
      foreach (FkSchema.FkColumnMapping lColumnMapping in pFkSchema.ColumnMappings) {
        string lPkColumnName = lColumnMapping.PkColumnName;
        string lFkColumnName = lColumnMapping.FkColumnName;
        lParentProperties.Add(lParentEntity.MetaProperties.GetByRdbColumnName(lPkColumnName));
        lChildProperties.Add(lChildEntity.MetaProperties.GetByRdbColumnName(lFkColumnName));
        pMetaRelation.SetProperties(lParentProperties, lChildProperties);
      }
    }

    /// <summary>
    /// For each foreign key, every entity mapped to the parent table is paired with every entity
    /// mapped to the child table. Only pairs that include pMetaEntity become relations. For
    /// example, two entities on one parent table and one on the child table yield two relations.
    /// </summary>
    private void BuildRelations(MetaEntity pMetaEntity, IEnumerable<FkSchema> pFkSchemas, EntityMap pEntityMap) {
      foreach (FkSchema lFkSchema in pFkSchemas) {
        foreach (MetaEntity lParentEntity in pEntityMap.GetEntities(lFkSchema.PkOwnerName, lFkSchema.PkTableName)) {
          foreach (MetaEntity lChildEntity in pEntityMap.GetEntities(lFkSchema.FkOwnerName, lFkSchema.FkTableName)) {
            if ((pMetaEntity == lParentEntity) || (pMetaEntity == lChildEntity)) {
              BuildRelation(lFkSchema, lParentEntity, lChildEntity);
            }
          }
        }
      }
    }

    /// <summary>
    /// Returns the added relation, or null when the root already holds a similar one.
    /// BuildRelations ignores the return value.
    /// </summary>
    private MetaRelation BuildRelation(FkSchema pFkSchema, MetaEntity pParentEntity, MetaEntity pChildEntity) {
      IList<MetaProperty> lParentProperties = new List<MetaProperty>();
      IList<MetaProperty> lChildProperties = new List<MetaProperty>();
      MetaRelation lMetaRelation = new MetaRelation();
      lMetaRelation.Cardinality = RelationCardinality.OneToMany;
      lMetaRelation.ParentClassId = pParentEntity.ClassId;
      lMetaRelation.ChildClassId = pChildEntity.ClassId;
      foreach (FkSchema.FkColumnMapping lColumnMapping in pFkSchema.ColumnMappings) {
        string lPkColumnName = lColumnMapping.PkColumnName;
        string lFkColumnName = lColumnMapping.FkColumnName;
        lParentProperties.Add(pParentEntity.MetaProperties.GetByRdbColumnName(lPkColumnName));
        lChildProperties.Add(pChildEntity.MetaProperties.GetByRdbColumnName(lFkColumnName));
        lMetaRelation.SetProperties(lParentProperties, lChildProperties);
      }

      if (pParentEntity.Root.MetaRelations.ContainsSimilar(lMetaRelation)) return null;  // discard dups.
      pParentEntity.Root.MetaRelations.Add(lMetaRelation);
      return lMetaRelation;
    }

    /// <summary>
    /// Setting the key is all-or-nothing. If the key is (Id, Seq) and the table has only Id, the
    /// method returns before PrimaryKey is assigned.
    /// </summary>
    protected void UpdatePrimaryKey(MetaEntity pMetaEntity, DataTable pTable) {
      if (pMetaEntity.SourceType == EntitySourceType.Command) return;
      IList<string> lKeyCols = GetPrimaryKeyColumns(pMetaEntity.Owner, pMetaEntity.SourceName);
      if (lKeyCols.Count == 0) return;
      List<DataColumn> lKeyDataColumns = new List<DataColumn>();
      foreach (string lKeyColName in lKeyCols) {
        DataColumn lKeyCol = pTable.Columns[lKeyColName];
        if (lKeyCol == null) return;
        lKeyDataColumns.Add(lKeyCol);
      }
      var lKeyColsArray = lKeyDataColumns.ToArray();
      pTable.PrimaryKey = lKeyColsArray;
    }

    /// <summary>
    /// Columns not in the list end up nullable, because every column is reset before the listed
    /// ones are marked non-nullable.
    /// </summary>
    protected void UpdateNonNullableColumns(MetaEntity pMetaEntity, DataTable pTable) {
      if (pMetaEntity.SourceType == EntitySourceType.Command) return;
      IList<string> lNonNullColumns = GetNonNullableColumns(pMetaEntity.Owner, pMetaEntity.SourceName);
      if (lNonNullColumns == null) return;

      DataColumnCollection lColumns = pTable.Columns;

      // Allow nulls on everything
      foreach (DataColumn lColumn in lColumns) {
        lColumn.AllowDBNull = true;
      }
      // A listed name that is not a column of pTable is skipped; the string indexer returns null
      // for an unknown name.
      foreach (string lNonNullColumn in lNonNullColumns) {
        DataColumn lNonNullDataColumn = lColumns[lNonNullColumn];
        if (lNonNullDataColumn == null) continue;
        lNonNullDataColumn.AllowDBNull = false;
      }
    }
  }
}
