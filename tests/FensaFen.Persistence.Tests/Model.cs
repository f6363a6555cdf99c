// A small classic entity model written by hand as the model generator would write it: two related
// entities (Customer 1-n Order) with their EntityTables, the EntityRelations class and an id generator,
// over the two PostgreSQL tables that Schema.Create makes.
using System;
using System.Data;
using System.Runtime.Serialization;
using FensaFen.Persistence;
using FensaFen.Persistence.Rdb;
using FensaFen.Rdb;
using FensaFen.Util;

namespace FensaFen.Persistence.Tests {

  [DataSourceKeyName("default")]
  public class Customer : Entity, IRdbEntity {
    protected internal Customer(DataRowBuilder pRowBuilder) : base(pRowBuilder) { }
    public static Type GetTableType() { return typeof(CustomerTable); }

    public static readonly EntityColumn IdEntityColumn = new EntityColumn(typeof(Customer), "Id", typeof(int), false, true);
    public static readonly EntityColumn NameEntityColumn = new EntityColumn(typeof(Customer), "Name", typeof(string), false);
    public static readonly EntityColumn SubscriberCompanyIDEntityColumn = new EntityColumn(typeof(Customer), "SubscriberCompanyID", typeof(Guid), true);
    public static readonly EntityColumn CrtnTsEntityColumn = new EntityColumn(typeof(Customer), "CrtnTs", typeof(DateTime), true);
    public static readonly EntityColumn ModTsEntityColumn = new EntityColumn(typeof(Customer), "ModTs", typeof(DateTime), true);
    public static readonly EntityColumn ModUsrIdEntityColumn = new EntityColumn(typeof(Customer), "ModUsrId", typeof(Guid), true);

    public int Id { get { return (int)this["Id"]; } set { this["Id"] = value; } }
    public string Name { get { return (string)this["Name"]; } set { this["Name"] = value; } }
    /// <summary>
    /// There is no setter because the save fills this column with the logged-in subscriber company,
    /// as the save test checks.
    /// </summary>
    public Guid SubscriberCompanyID { get { return (Guid)this["SubscriberCompanyID"]; } }
    /// <summary>
    /// This is typed object so that a DBNull in the nullable ModTs column can be read without a
    /// failing cast.
    /// </summary>
    public object ModTs { get { return this["ModTs"]; } }

    public EntityList<Order> Orders { get { return PersistenceManager.GetChildren<Order>(this, EntityRelations.Customer_Order, false); } }

    string IRdbEntity.SqlWhereClause { get { return null; } }
    bool IRdbEntity.ForceSqlDistinct { get { return false; } }
  }

  [Serializable]
  public class CustomerTable : EntityTable {
    public CustomerTable() { }
    protected CustomerTable(SerializationInfo pInfo, StreamingContext pContext) : base(pInfo, pContext) { }
    protected override Type GetRowType() { return typeof(Customer); }
    protected override DataRow NewRowFromBuilder(DataRowBuilder pBuilder) { return new Customer(pBuilder); }
    public override string DataSourceKeyName { get { return "default"; } }
    protected override TableMappingInfo CreateTableMappingInfo() {
      return ModelMapping.Create(this, "Customer", typeof(Customer));
    }
  }

  /// <summary>
  /// Order has no SubscriberCompanyID column of its own, unlike Customer.
  /// </summary>
  [DataSourceKeyName("default")]
  [SubscriberInjection(SubscriberInjectionEnum.Bypass)]
  public class Order : Entity, IRdbEntity {
    protected internal Order(DataRowBuilder pRowBuilder) : base(pRowBuilder) { }
    public static Type GetTableType() { return typeof(OrderTable); }

    public static readonly EntityColumn IdEntityColumn = new EntityColumn(typeof(Order), "Id", typeof(int), false, true);
    public static readonly EntityColumn CustomerIdEntityColumn = new EntityColumn(typeof(Order), "CustomerId", typeof(int), false);
    public static readonly EntityColumn AmountEntityColumn = new EntityColumn(typeof(Order), "Amount", typeof(decimal), false);

    public int Id { get { return (int)this["Id"]; } set { this["Id"] = value; } }
    public int CustomerId { get { return (int)this["CustomerId"]; } set { this["CustomerId"] = value; } }
    public decimal Amount { get { return (decimal)this["Amount"]; } set { this["Amount"] = value; } }

    public Customer Customer { get { return PersistenceManager.GetParent<Customer>(this, EntityRelations.Customer_Order); } }

    string IRdbEntity.SqlWhereClause { get { return null; } }
    bool IRdbEntity.ForceSqlDistinct { get { return false; } }
  }

  [Serializable]
  public class OrderTable : EntityTable {
    public OrderTable() { }
    protected OrderTable(SerializationInfo pInfo, StreamingContext pContext) : base(pInfo, pContext) { }
    protected override Type GetRowType() { return typeof(Order); }
    protected override DataRow NewRowFromBuilder(DataRowBuilder pBuilder) { return new Order(pBuilder); }
    public override string DataSourceKeyName { get { return "default"; } }
    protected override TableMappingInfo CreateTableMappingInfo() {
      return ModelMapping.Create(this, "Order", typeof(Order));
    }
  }

  /// <summary>The generated mapping: source table, one column mapping per entity column, the select list.</summary>
  internal static class ModelMapping {
    /// <summary>
    /// Column names are quoted because PostgreSQL folds unquoted identifiers to lower case and
    /// these names are mixed case. For Order's columns the select list reads like "Id",
    /// "CustomerId", "Amount".
    /// </summary>
    public static RdbTableMappingInfo Create(EntityTable pTable, string pSourceTable, Type pEntityType) {
      var info = new RdbTableMappingInfo(pTable) { SourceTableName = pSourceTable };
      var names = new System.Collections.Generic.List<string>();
      foreach (var column in EntityColumn.GetEntityColumns(pEntityType)) {
        // Each entity column maps to a database column of the same name.
        info.ColumnMappings.Add(column.ColumnName, column.ColumnName);
        names.Add("\"" + column.ColumnName + "\"");
      }
      info.SourceColumnNames = String.Join(", ", names.ToArray());
      return info;
    }
  }

  public class EntityRelations {
    public static EntityRelation Customer_Order;
    /// <summary>
    /// Until this runs, Customer_Order is null. Orders, Customer and the subquery tests would then
    /// pass a null relation.
    /// </summary>
    public static void Initialize() {
      // The parent key is Customer.Id and the child foreign key is Order.CustomerId.
      Customer_Order = new EntityRelation(new[] { Customer.IdEntityColumn }, new[] { Order.CustomerIdEntityColumn }, false, "Customer_Order");
    }
  }

  /// <summary>
  /// The model's id generator: negative temp ids on the client, real ids from the database sequence
  /// fensafen_ids on the server.
  /// </summary>
  [Serializable]
  public class SequenceIdGenerator : IIdGenerator {
    /// <summary>
    /// This counter is static, so temp ids never repeat across generator instances. Starting from 0
    /// they go -1, -2, -3 and so on.
    /// </summary>
    private static int msLastTempId;
    private readonly UniqueIdCollection mTempIds = new UniqueIdCollection();

    public UniqueIdCollection TempIds { get { return mTempIds; } }
    public bool IsApplicable(IDataSourceKey pDsKey) { return pDsKey is RdbKey; }
    public object GetNextTempId(EntityColumn pColumn) {
      // Interlocked keeps two threads from taking the same temp id.
      int id = System.Threading.Interlocked.Decrement(ref msLastTempId);
      mTempIds.Add(new UniqueId(pColumn, id));
      return id;
    }
    public bool IsTempId(UniqueId pUniqueId) { return mTempIds.Contains(pUniqueId); }
    /// <summary>
    /// Only the recorded temp ids are cleared. The static counter keeps falling, so later temp ids
    /// never reuse earlier ones.
    /// </summary>
    public void Reset() { mTempIds.Clear(); }
    /// <summary>
    /// There is one nextval round trip per temp id, so three temp ids make three selects.
    /// </summary>
    public UniqueIdMap GetRealIdMap(UniqueIdCollection pTempIds, IDataSourceKey pDataSourceKey) {
      var map = new UniqueIdMap();
      // This only works for an RdbKey, the one key type IsApplicable accepts. Any other key type
      // throws InvalidCastException here.
      var ado = ((RdbKey)pDataSourceKey).AdoHelper;
      foreach (UniqueId tempId in pTempIds) {
        // nextval returns bigint, which is converted to the column's type. For an int column, a
        // value above int.MaxValue throws OverflowException.
        map.Add(tempId, Convert.ChangeType(ado.SelectScalar("select nextval('fensafen_ids')"), tempId.Column.DataType));
      }
      return map;
    }
  }
}
