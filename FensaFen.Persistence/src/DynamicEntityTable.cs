using System;
using System.Collections.Generic;
using System.Data;
using System.Runtime.Serialization;

using FensaFen.Util;

namespace FensaFen.Persistence {
  /// <summary>
  /// Represents an entity table for an entity type that is defined dynamically
  /// </summary>
  [Serializable, BindingBrowsable(false)]
  public class DynamicEntityTable : EntityTable {

    private Type mRowType;
    private string mDataSourceKeyName;
    public override string DataSourceKeyName
    {
      get
      {
        return mDataSourceKeyName;
      }
      
    }


    /// <summary>
    /// Creates a new instance of the <see cref="DynamicEntityTable"/> object without a specific row type. 
    /// EntityTable requires a rowtype before instatiating an EntityView. 
    /// </summary>
    public DynamicEntityTable() : base() {
    }
    
    /// <summary>
    /// Creates a new instance of the <see cref="DynamicEntityTable" /> object to the specified type. 
    /// </summary>
    /// <param name="pRowType">The type of entity represented by the table.</param>
    public DynamicEntityTable(Type pRowType) {
      mRowType = pRowType;      
      this.TableName = EntityTable.GetTableName(pRowType); 
      var ti = EntityTypeInfo.GetByType(mRowType);
      mDataSourceKeyName = ti.DataSourceKeyName;
      // Load data table schema syncronously and initially
      if (ti.TemplateDataTable != null) {
        // Copies the template's columns and keys before the column count is checked below.
        this.Merge(ti.TemplateDataTable, false, MissingSchemaAction.AddWithKey);
      }
      
  
      if (ti.TableMappingInfo != null) {
        this.TableMappingInfo = ti.TableMappingInfo;
        this.TableMapping.DataSetTable = this.TableName;
        if (this.Columns.Count == 0) {
          // If columns are not defined (empty) in the cache, they can be initialized only by the from the Database
          TableMappingInfo.SchemaInitializationMode = SchemaInitializationMode.FromDataSource;

        }
      }
      else {
        // Without mapping info from the type, this table's own mapping gets the mode: cached
        // columns allow discovery, and no columns means the data source.
        if (this.Columns.Count > 0) {
          // If columns are loaded from cache
          TableMappingInfo.SchemaInitializationMode = SchemaInitializationMode.FromMapWithDiscovery;
        }
        else {
          // If columns are not defined (empty) in the cache, they can be initialized only by the from the Database
          TableMappingInfo.SchemaInitializationMode = SchemaInitializationMode.FromDataSource;
        }
      }
    }

    /// <summary>
    /// Used to create an instance of the class during serialization.
    /// </summary>
    /// <param name="pInfo">Serialization information.</param>
    /// <param name="pContext">Streaming context.</param>
    protected DynamicEntityTable(SerializationInfo pInfo, StreamingContext pContext)
      : base(pInfo, pContext) { }
    
    protected override DataRow NewRowFromBuilder(DataRowBuilder pRowBuilder) {

      // The row type must have a constructor taking a DataRowBuilder and must derive from DataRow.
      object row =  Activator.CreateInstance(GetRowType(), pRowBuilder);
      return (DataRow)row;
    }

    /// <summary>
    /// Tables made by the parameterless or serialization constructor have no row type, so it is
    /// looked up by table name once and cached. It stays null when no dynamic type matches.
    /// </summary>
    protected override Type GetRowType() {
      if (mRowType == null && !string.IsNullOrEmpty(this.TableName)) {
        //try to resolve dynamic types
        var ti = EntityTypeInfo.GetByDynamicTypeKey(this.TableName);
        if (ti != null)         
          mRowType = ti.EntityType;
      }
      return mRowType;
    }


    /// <summary>
    /// Does nothing while no columns are loaded. Key column indexes win over key names when both
    /// are set. An out-of-range index or unknown name throws, and an existing primary key is kept
    /// when no key columns are listed.
    /// </summary>
    public override void UpdateSchemaFromMap() {
      if (Columns.Count == 0)
        return;
      var ti = EntityTypeInfo.GetByType(this.GetRowType());

      List<DataColumn> PKs = new List<DataColumn>();
      if (ti.PrimaryKeyColumnIndexes != null) {
        foreach (var idx in ti.PrimaryKeyColumnIndexes) {
          if (idx < Columns.Count) {
            PKs.Add(Columns[idx]);
          }
          else
            throw new FensaFenException(string.Format("Invalid PrimaryKeyColumnIndex: [{0}] for Dynamic Type [{1}]  ", idx, ti.DynamicTypeKey));
        }
      }
      else if (ti.PrimaryKeyColumnNames != null) {
        foreach (var pk in ti.PrimaryKeyColumnNames) {
          if (Columns.Contains(pk)) {
            PKs.Add(Columns[pk]);
          }
          else
            throw new FensaFenException("Invalid PrimaryKeyColumnName: [" + pk + "] for Dynamic Type [" + ti.DynamicTypeKey + "]  ");
        }
      }

      if (PKs.Count > 0) {
        PrimaryKey = PKs.ToArray();
      }
    }

    /// <summary>
    /// The base copy does not carry these private fields, so the clone would otherwise have no row
    /// type for creating rows and no data source key.
    /// </summary>
    public override DataTable Clone()
    {
      var clone = (DynamicEntityTable)base.Clone();
      clone.mRowType = mRowType;
      clone.mDataSourceKeyName = mDataSourceKeyName;
      return clone;
    }
  }
}
