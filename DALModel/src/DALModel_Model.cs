#pragma warning disable 1591

namespace DALModel {
  using System;
  using System.ComponentModel;
  using System.Reflection;
  using FensaFen.EntityModel;

  /// <summary>
  /// The strongly typed <see cref="EntityManager"/> for the 'NorthwindIBEntities' data source.
  /// </summary>
  public class NorthwindIBEntities : EntityManager {
    #region Ctor and RegisterKnownTypes
    /// <summary>
    /// Type safe wrapper for the 'NorthwindIBEntities' <c>EntityManager</c>.
    /// </summary>
    public NorthwindIBEntities(bool shouldConnect = true, string dataSourceExtension = null, EntityServiceOption entityServiceOption = default(EntityServiceOption), string compositionContextName = null) : base(shouldConnect, dataSourceExtension, entityServiceOption, compositionContextName) { }

    /// <summary>
    /// Type safe wrapper for the 'NorthwindIBEntities' <c>EntityManager</c>.
    /// </summary>
    public NorthwindIBEntities(EntityManagerContext entityManagerContext) : base(entityManagerContext) { }

    /// <summary>
    /// Type safe wrapper for the 'NorthwindIBEntities' <c>EntityManager</c>.
    /// </summary>
    public NorthwindIBEntities(EntityManager entityManager, bool shouldConnect, string dataSourceExtension = null, EntityServiceOption entityServiceOption = default(EntityServiceOption), string compositionContextName = null) : base(entityManager, shouldConnect, dataSourceExtension, entityServiceOption, compositionContextName) { }

    /// <summary>
    /// Type safe wrapper for the 'NorthwindIBEntities' <c>EntityManager</c>.
    /// </summary>
    public NorthwindIBEntities(EntityManager entityManager, EntityManagerContext entityManagerContext = null) : base(entityManager, entityManagerContext) { }

    /// <summary>
    /// Initialize relations.
    /// </summary>
    static NorthwindIBEntities() {
      // Relations are registered once per AppDomain, before any instance is built. This scans the
      // executing assembly, so the EntityRelations class must stay in the same assembly as these
      // entities, or FK_OrderDetail_Order would never be found.
      FensaFen.EntityModel.EntityRelation.InitializeEntityRelations( Assembly.GetExecutingAssembly());
    }
    #endregion
    /// <summary>
    /// The typed <see cref="EntityQuery" /> for 'Order' <c>Entity</c>s.
    /// </summary>
    public EntityQuery<Order> Orders { get {return new EntityQuery<Order>("Orders", this);} }
    /// <summary>
    /// The typed <see cref="EntityQuery" /> for 'OrderDetail' <c>Entity</c>s.
    /// </summary>
    public EntityQuery<OrderDetail> OrderDetails { get {return new EntityQuery<OrderDetail>("OrderDetails", this);} }

  }

}

namespace DALModel {

  using System;
  using System.Linq.Expressions;
  using System.Reflection;
  using System.ComponentModel;
  using System.ComponentModel.DataAnnotations;
  using System.Runtime.Serialization;
  using FensaFen.EntityModel;
  using FensaFen.Core;
  using FensaFen.Validation;

  /// <summary>
  /// The strongly typed 'Order' <see cref="Entity"/> class.
  /// </summary>
  [DataContract(IsReference = true)]
  [DefaultEntitySetName("NorthwindIBEntities.Orders")]
  [DataSourceKeyName("NorthwindIBEntities")]
  public class Order : Entity {

    #region Property Metadata

    /// <summary>
    /// The 'Order' <c>Entity</c> property metadata.
    /// </summary>
    public class PropertyMetadata {

      /// <summary>
      /// The OrderID property metadata.
      /// </summary>
      public static readonly DataEntityProperty<Order, Int32> OrderID = new DataEntityProperty<Order, Int32>("OrderID", false, true, ConcurrencyStrategy.None, true, null, true);

      /// <summary>
      /// The CustomerID property metadata.
      /// </summary>
      public static readonly DataEntityProperty<Order, Nullable<Guid>> CustomerID = new DataEntityProperty<Order, Nullable<Guid>>("CustomerID", true, false, ConcurrencyStrategy.None, false, null, true);

      /// <summary>
      /// The EmployeeID property metadata.
      /// </summary>
      public static readonly DataEntityProperty<Order, Nullable<Int32>> EmployeeID = new DataEntityProperty<Order, Nullable<Int32>>("EmployeeID", true, false, ConcurrencyStrategy.None, false, null, true);

      /// <summary>
      /// The OrderDate property metadata.
      /// </summary>
      public static readonly DataEntityProperty<Order, Nullable<DateTime>> OrderDate = new DataEntityProperty<Order, Nullable<DateTime>>("OrderDate", true, false, ConcurrencyStrategy.None, false, null, true);

      /// <summary>
      /// The RequiredDate property metadata.
      /// </summary>
      public static readonly DataEntityProperty<Order, Nullable<DateTime>> RequiredDate = new DataEntityProperty<Order, Nullable<DateTime>>("RequiredDate", true, false, ConcurrencyStrategy.None, false, null, true);

      /// <summary>
      /// The ShippedDate property metadata.
      /// </summary>
      public static readonly DataEntityProperty<Order, Nullable<DateTime>> ShippedDate = new DataEntityProperty<Order, Nullable<DateTime>>("ShippedDate", true, false, ConcurrencyStrategy.None, false, null, true);

      /// <summary>
      /// The Freight property metadata.
      /// </summary>
      public static readonly DataEntityProperty<Order, Nullable<Decimal>> Freight = new DataEntityProperty<Order, Nullable<Decimal>>("Freight", true, false, ConcurrencyStrategy.None, false, null, true);

      /// <summary>
      /// The ShipName property metadata.
      /// </summary>
      public static readonly DataEntityProperty<Order, String> ShipName = new DataEntityProperty<Order, String>("ShipName", true, false, ConcurrencyStrategy.None, false, null, true);

      /// <summary>
      /// The ShipAddress property metadata.
      /// </summary>
      public static readonly DataEntityProperty<Order, String> ShipAddress = new DataEntityProperty<Order, String>("ShipAddress", true, false, ConcurrencyStrategy.None, false, null, true);

      /// <summary>
      /// The ShipCity property metadata.
      /// </summary>
      public static readonly DataEntityProperty<Order, String> ShipCity = new DataEntityProperty<Order, String>("ShipCity", true, false, ConcurrencyStrategy.None, false, null, true);

      /// <summary>
      /// The ShipRegion property metadata.
      /// </summary>
      public static readonly DataEntityProperty<Order, String> ShipRegion = new DataEntityProperty<Order, String>("ShipRegion", true, false, ConcurrencyStrategy.None, false, null, true);

      /// <summary>
      /// The ShipPostalCode property metadata.
      /// </summary>
      public static readonly DataEntityProperty<Order, String> ShipPostalCode = new DataEntityProperty<Order, String>("ShipPostalCode", true, false, ConcurrencyStrategy.None, false, null, true);

      /// <summary>
      /// The ShipCountry property metadata.
      /// </summary>
      public static readonly DataEntityProperty<Order, String> ShipCountry = new DataEntityProperty<Order, String>("ShipCountry", true, false, ConcurrencyStrategy.None, false, null, true);

      /// <summary>
      /// The RowVersion property metadata.
      /// </summary>
      public static readonly DataEntityProperty<Order, Int32> RowVersion = new DataEntityProperty<Order, Int32>("RowVersion", false, false, ConcurrencyStrategy.None, false, null, true);

      /// <summary>
      /// The OrderDetails navigation metadata.
      /// </summary>
      public static readonly NavigationListEntityProperty<Order, OrderDetail> OrderDetails = new NavigationListEntityProperty<Order, OrderDetail>("OrderDetails", true, "FK_OrderDetail_Order", QueryDirection.ToRole1, false, true);
    }
    #endregion

    #region Ctor

    /// <summary>
    /// Type safe wrapper for 'Order' <c>Entity</c>.
    /// </summary>
    public Order() : base() { }

    #endregion

    #region Public Property Accessors

    /// <summary>
    /// Direct access to the OrderID Value.
    /// </summary>
    [DataMember]
    [Key]
    [RequiredValueVerifier(ErrorMessageResourceName = "Order_OrderID")]
    [Bindable(true, BindingDirection.TwoWay)]
    [Display(AutoGenerateField = true, Name = "OrderID")]
    [Editable(true)]
    public Int32 OrderID {
      // OrderID is the key and has a RequiredValueVerifier. Because it is a non-nullable Int32, an
      // unset order reads as 0 rather than null.
      get { return PropertyMetadata.OrderID.GetValue(this); }
      // Writes go through the shared metadata object, not a field of this class, so the base
      // Entity holds the value. Since OrderDetail.OrderID is bound to this key through
      // FK_OrderDetail_Order, changing it affects which detail rows the relation links to this
      // order.
      set { PropertyMetadata.OrderID.SetValue(this, value); }
    }

    /// <summary>
    /// Direct access to the CustomerID Value.
    /// </summary>
    [DataMember]
    [Bindable(true, BindingDirection.TwoWay)]
    [Display(AutoGenerateField = true, Name = "CustomerID")]
    [Editable(true)]
    public Guid? CustomerID {
      // Nullable Guid with no verifier, so null is a legal state for an order with no customer
      // set.
      get { return PropertyMetadata.CustomerID.GetValue(this); }
      set { PropertyMetadata.CustomerID.SetValue(this, value); }
    }

    /// <summary>
    /// Direct access to the EmployeeID Value.
    /// </summary>
    [DataMember]
    [Bindable(true, BindingDirection.TwoWay)]
    [Display(AutoGenerateField = true, Name = "EmployeeID")]
    [Editable(true)]
    public Int32? EmployeeID {
      // Nullable with no verifier, so null is accepted and stays null until assigned.
      get { return PropertyMetadata.EmployeeID.GetValue(this); }
      set { PropertyMetadata.EmployeeID.SetValue(this, value); }
    }

    /// <summary>
    /// Direct access to the OrderDate Value.
    /// </summary>
    [DataMember]
    [Bindable(true, BindingDirection.TwoWay)]
    [Display(AutoGenerateField = true, Name = "OrderDate")]
    [Editable(true)]
    public DateTime? OrderDate {
      // The three date fields are nullable and have no rule relating them to each other. Nothing
      // here enforces an order such as OrderDate before ShippedDate.
      get { return PropertyMetadata.OrderDate.GetValue(this); }
      set { PropertyMetadata.OrderDate.SetValue(this, value); }
    }

    /// <summary>
    /// Direct access to the RequiredDate Value.
    /// </summary>
    [DataMember]
    [Bindable(true, BindingDirection.TwoWay)]
    [Display(AutoGenerateField = true, Name = "RequiredDate")]
    [Editable(true)]
    public DateTime? RequiredDate {
      get { return PropertyMetadata.RequiredDate.GetValue(this); }
      set { PropertyMetadata.RequiredDate.SetValue(this, value); }
    }

    /// <summary>
    /// Direct access to the ShippedDate Value.
    /// </summary>
    [DataMember]
    [Bindable(true, BindingDirection.TwoWay)]
    [Display(AutoGenerateField = true, Name = "ShippedDate")]
    [Editable(true)]
    public DateTime? ShippedDate {
      // A null ShippedDate is allowed.
      get { return PropertyMetadata.ShippedDate.GetValue(this); }
      set { PropertyMetadata.ShippedDate.SetValue(this, value); }
    }

    /// <summary>
    /// Direct access to the Freight Value.
    /// </summary>
    [DataMember]
    [Bindable(true, BindingDirection.TwoWay)]
    [Display(AutoGenerateField = true, Name = "Freight")]
    [Editable(true)]
    public Decimal? Freight {
      // Nullable Decimal with no range verifier, so null, zero and negative values all pass these
      // attributes.
      get { return PropertyMetadata.Freight.GetValue(this); }
      set { PropertyMetadata.Freight.SetValue(this, value); }
    }

    /// <summary>
    /// Direct access to the ShipName Value.
    /// </summary>
    [DataMember]
    [StringLengthVerifier(MaxValue = 40, IsRequired = false, ErrorMessageResourceName = "Order_ShipName")]
    [Bindable(true, BindingDirection.TwoWay)]
    [Display(AutoGenerateField = true, Name = "ShipName")]
    [Editable(true)]
    public String ShipName {
      // Up to 40 characters. A 41-character name fails the verifier. IsRequired = false lets null
      // pass.
      get { return PropertyMetadata.ShipName.GetValue(this); }
      set { PropertyMetadata.ShipName.SetValue(this, value); }
    }

    /// <summary>
    /// Direct access to the ShipAddress Value.
    /// </summary>
    [DataMember]
    [StringLengthVerifier(MaxValue = 60, IsRequired = false, ErrorMessageResourceName = "Order_ShipAddress")]
    [Bindable(true, BindingDirection.TwoWay)]
    [Display(AutoGenerateField = true, Name = "ShipAddress")]
    [Editable(true)]
    public String ShipAddress {
      // Up to 60 characters. IsRequired = false lets null pass.
      get { return PropertyMetadata.ShipAddress.GetValue(this); }
      set { PropertyMetadata.ShipAddress.SetValue(this, value); }
    }

    /// <summary>
    /// Direct access to the ShipCity Value.
    /// </summary>
    [DataMember]
    [StringLengthVerifier(MaxValue = 15, IsRequired = false, ErrorMessageResourceName = "Order_ShipCity")]
    [Bindable(true, BindingDirection.TwoWay)]
    [Display(AutoGenerateField = true, Name = "ShipCity")]
    [Editable(true)]
    public String ShipCity {
      // ShipCity, ShipRegion and ShipCountry share a 15-character limit. A 16-character city
      // fails.
      get { return PropertyMetadata.ShipCity.GetValue(this); }
      set { PropertyMetadata.ShipCity.SetValue(this, value); }
    }

    /// <summary>
    /// Direct access to the ShipRegion Value.
    /// </summary>
    [DataMember]
    [StringLengthVerifier(MaxValue = 15, IsRequired = false, ErrorMessageResourceName = "Order_ShipRegion")]
    [Bindable(true, BindingDirection.TwoWay)]
    [Display(AutoGenerateField = true, Name = "ShipRegion")]
    [Editable(true)]
    public String ShipRegion {
      get { return PropertyMetadata.ShipRegion.GetValue(this); }
      set { PropertyMetadata.ShipRegion.SetValue(this, value); }
    }

    /// <summary>
    /// Direct access to the ShipPostalCode Value.
    /// </summary>
    [DataMember]
    [StringLengthVerifier(MaxValue = 10, IsRequired = false, ErrorMessageResourceName = "Order_ShipPostalCode")]
    [Bindable(true, BindingDirection.TwoWay)]
    [Display(AutoGenerateField = true, Name = "ShipPostalCode")]
    [Editable(true)]
    public String ShipPostalCode {
      // Up to 10 characters, so a 10-character postal code passes and an 11-character one fails.
      // Null passes.
      get { return PropertyMetadata.ShipPostalCode.GetValue(this); }
      set { PropertyMetadata.ShipPostalCode.SetValue(this, value); }
    }

    /// <summary>
    /// Direct access to the ShipCountry Value.
    /// </summary>
    [DataMember]
    [StringLengthVerifier(MaxValue = 15, IsRequired = false, ErrorMessageResourceName = "Order_ShipCountry")]
    [Bindable(true, BindingDirection.TwoWay)]
    [Display(AutoGenerateField = true, Name = "ShipCountry")]
    [Editable(true)]
    public String ShipCountry {
      get { return PropertyMetadata.ShipCountry.GetValue(this); }
      set { PropertyMetadata.ShipCountry.SetValue(this, value); }
    }

    /// <summary>
    /// Direct access to the RowVersion Value.
    /// </summary>
    [DataMember]
    [RequiredValueVerifier(ErrorMessageResourceName = "Order_RowVersion")]
    [Bindable(true, BindingDirection.TwoWay)]
    [Display(AutoGenerateField = true, Name = "RowVersion")]
    [Editable(true)]
    public Int32 RowVersion {
      // Non-nullable Int32 marked required, with ConcurrencyStrategy.None in its metadata. Nothing
      // in this class changes it on save, so it stays 0 until a caller sets it.
      get { return PropertyMetadata.RowVersion.GetValue(this); }
      set { PropertyMetadata.RowVersion.SetValue(this, value); }
    }

    /// <summary>
    /// Direct access to the OrderDetails value. 
    /// </summary>
    [DataMember]
    [Bindable(false)]
    [Display(AutoGenerateField = false, Name = "OrderDetails")]
    public RelatedEntityList<OrderDetail> OrderDetails {
      get { return PropertyMetadata.OrderDetails.GetValue(this); }
    }

    #endregion

    #region Public Methods

    /// <summary>
    /// Type safe (and IntelliSense friendly) wrapper for the <c>PropertyPath.For</c> method.
    /// </summary>
    public static string PathFor(Expression<Func<Order, object>> expr) {
      // Turns a lambda such as o => o.ShipCity into the string "ShipCity". A rename then shows up
      // as a compile error instead of a stale string.
      return PropertyPath.For(expr);
    }

    #endregion

    #region Public Static Property Name String Constants

    /// <summary>
    /// Public 'Order' <c>Entity</c> property name string constants.
    /// </summary>
    public class EntityPropertyNames : Entity.EntityPropertyNames {
      /// <summary>
      /// The OrderID property name string constant.
      /// </summary>
      public const String OrderID = "OrderID";
      /// <summary>
      /// The CustomerID property name string constant.
      /// </summary>
      public const String CustomerID = "CustomerID";
      /// <summary>
      /// The EmployeeID property name string constant.
      /// </summary>
      public const String EmployeeID = "EmployeeID";
      /// <summary>
      /// The OrderDate property name string constant.
      /// </summary>
      public const String OrderDate = "OrderDate";
      /// <summary>
      /// The RequiredDate property name string constant.
      /// </summary>
      public const String RequiredDate = "RequiredDate";
      /// <summary>
      /// The ShippedDate property name string constant.
      /// </summary>
      public const String ShippedDate = "ShippedDate";
      /// <summary>
      /// The Freight property name string constant.
      /// </summary>
      public const String Freight = "Freight";
      /// <summary>
      /// The ShipName property name string constant.
      /// </summary>
      public const String ShipName = "ShipName";
      /// <summary>
      /// The ShipAddress property name string constant.
      /// </summary>
      public const String ShipAddress = "ShipAddress";
      /// <summary>
      /// The ShipCity property name string constant.
      /// </summary>
      public const String ShipCity = "ShipCity";
      /// <summary>
      /// The ShipRegion property name string constant.
      /// </summary>
      public const String ShipRegion = "ShipRegion";
      /// <summary>
      /// The ShipPostalCode property name string constant.
      /// </summary>
      public const String ShipPostalCode = "ShipPostalCode";
      /// <summary>
      /// The ShipCountry property name string constant.
      /// </summary>
      public const String ShipCountry = "ShipCountry";
      /// <summary>
      /// The RowVersion property name string constant.
      /// </summary>
      public const String RowVersion = "RowVersion";
      /// <summary>
      /// The OrderDetails navigation property name string constant.
      /// </summary>
      public const String OrderDetails = "OrderDetails";

    }
    #endregion
  }
}

namespace DALModel {

  using System;
  using System.Linq.Expressions;
  using System.Reflection;
  using System.ComponentModel;
  using System.ComponentModel.DataAnnotations;
  using System.Runtime.Serialization;
  using FensaFen.EntityModel;
  using FensaFen.Core;
  using FensaFen.Validation;

  /// <summary>
  /// The strongly typed 'OrderDetail' <see cref="Entity"/> class.
  /// </summary>
  [DataContract(IsReference = true)]
  [DefaultEntitySetName("NorthwindIBEntities.OrderDetails")]
  [DataSourceKeyName("NorthwindIBEntities")]
  public class OrderDetail : Entity {

    #region Property Metadata

    /// <summary>
    /// The 'OrderDetail' <c>Entity</c> property metadata.
    /// </summary>
    public class PropertyMetadata {

      /// <summary>
      /// The OrderID property metadata.
      /// </summary>
      public static readonly DataEntityProperty<OrderDetail, Int32> OrderID = new DataEntityProperty<OrderDetail, Int32>("OrderID", false, true, ConcurrencyStrategy.None, false, "Order", true);

      /// <summary>
      /// The ProductID property metadata.
      /// </summary>
      public static readonly DataEntityProperty<OrderDetail, Int32> ProductID = new DataEntityProperty<OrderDetail, Int32>("ProductID", false, true, ConcurrencyStrategy.None, false, null, true);

      /// <summary>
      /// The UnitPrice property metadata.
      /// </summary>
      public static readonly DataEntityProperty<OrderDetail, Decimal> UnitPrice = new DataEntityProperty<OrderDetail, Decimal>("UnitPrice", false, false, ConcurrencyStrategy.None, false, null, true);

      /// <summary>
      /// The Quantity property metadata.
      /// </summary>
      public static readonly DataEntityProperty<OrderDetail, Int16> Quantity = new DataEntityProperty<OrderDetail, Int16>("Quantity", false, false, ConcurrencyStrategy.None, false, null, true);

      /// <summary>
      /// The Discount property metadata.
      /// </summary>
      public static readonly DataEntityProperty<OrderDetail, Single> Discount = new DataEntityProperty<OrderDetail, Single>("Discount", false, false, ConcurrencyStrategy.None, false, null, true);

      /// <summary>
      /// The RowVersion property metadata.
      /// </summary>
      public static readonly DataEntityProperty<OrderDetail, Int32> RowVersion = new DataEntityProperty<OrderDetail, Int32>("RowVersion", false, false, ConcurrencyStrategy.None, false, null, true);

      /// <summary>
      /// The Order navigation metadata.
      /// </summary>
      public static readonly NavigationScalarEntityProperty<OrderDetail, Order> Order = new NavigationScalarEntityProperty<OrderDetail, Order>("Order", true, "FK_OrderDetail_Order", QueryDirection.ToRole2, true);
    }
    #endregion

    #region Ctor

    /// <summary>
    /// Type safe wrapper for 'OrderDetail' <c>Entity</c>.
    /// </summary>
    public OrderDetail() : base() { }

    #endregion

    #region Public Property Accessors

    /// <summary>
    /// Direct access to the OrderID Value.
    /// </summary>
    [DataMember]
    [Key]
    [RequiredValueVerifier(ErrorMessageResourceName = "OrderDetail_OrderID")]
    [Bindable(false)]
    [Display(AutoGenerateField = false, Name = "OrderID")]
    [Editable(true)]
    public Int32 OrderID {
      // The composite key is (OrderID, ProductID), so one order holds at most one line per
      // product. This half is also the foreign key to Order.OrderID. It is hidden from generated
      // UI and not bindable.
      get { return PropertyMetadata.OrderID.GetValue(this); }
      set { PropertyMetadata.OrderID.SetValue(this, value); }
    }

    /// <summary>
    /// Direct access to the ProductID Value.
    /// </summary>
    [DataMember]
    [Key]
    [RequiredValueVerifier(ErrorMessageResourceName = "OrderDetail_ProductID")]
    [Bindable(true, BindingDirection.TwoWay)]
    [Display(AutoGenerateField = true, Name = "ProductID")]
    [Editable(true)]
    public Int32 ProductID {
      // The second half of the composite key. Changing it changes the row's identity, not just a
      // field.
      get { return PropertyMetadata.ProductID.GetValue(this); }
      set { PropertyMetadata.ProductID.SetValue(this, value); }
    }

    /// <summary>
    /// Direct access to the UnitPrice Value.
    /// </summary>
    [DataMember]
    [RequiredValueVerifier(ErrorMessageResourceName = "OrderDetail_UnitPrice")]
    [Bindable(true, BindingDirection.TwoWay)]
    [Display(AutoGenerateField = true, Name = "UnitPrice")]
    [Editable(true)]
    public Decimal UnitPrice {
      // Non-nullable and required, so an unset price reads as 0. No range verifier is declared
      // here.
      get { return PropertyMetadata.UnitPrice.GetValue(this); }
      set { PropertyMetadata.UnitPrice.SetValue(this, value); }
    }

    /// <summary>
    /// Direct access to the Quantity Value.
    /// </summary>
    [DataMember]
    [RequiredValueVerifier(ErrorMessageResourceName = "OrderDetail_Quantity")]
    [Bindable(true, BindingDirection.TwoWay)]
    [Display(AutoGenerateField = true, Name = "Quantity")]
    [Editable(true)]
    public Int16 Quantity {
      // Int16, so the largest quantity is 32767. Unset reads as 0, which passes the required check
      // for a value type.
      get { return PropertyMetadata.Quantity.GetValue(this); }
      set { PropertyMetadata.Quantity.SetValue(this, value); }
    }

    /// <summary>
    /// Direct access to the Discount Value.
    /// </summary>
    [DataMember]
    [RequiredValueVerifier(ErrorMessageResourceName = "OrderDetail_Discount")]
    [Bindable(true, BindingDirection.TwoWay)]
    [Display(AutoGenerateField = true, Name = "Discount")]
    [Editable(true)]
    public Single Discount {
      // Single rather than Decimal. No range is declared, so values outside 0 to 1 are not
      // rejected by these attributes.
      get { return PropertyMetadata.Discount.GetValue(this); }
      set { PropertyMetadata.Discount.SetValue(this, value); }
    }

    /// <summary>
    /// Direct access to the RowVersion Value.
    /// </summary>
    [DataMember]
    [RequiredValueVerifier(ErrorMessageResourceName = "OrderDetail_RowVersion")]
    [Bindable(true, BindingDirection.TwoWay)]
    [Display(AutoGenerateField = true, Name = "RowVersion")]
    [Editable(true)]
    public Int32 RowVersion {
      // Non-nullable and required. This class never increments it.
      get { return PropertyMetadata.RowVersion.GetValue(this); }
      set { PropertyMetadata.RowVersion.SetValue(this, value); }
    }

    /// <summary>
    /// Direct access to the Order value. 
    /// </summary>
    [DataMember]
    [Bindable(false)]
    [Display(AutoGenerateField = false, Name = "Order")]
    public Order Order {
      // Setting this links the detail through FK_OrderDetail_Order, which is keyed on OrderID. It
      // is marked not bindable.
      get { return PropertyMetadata.Order.GetValue(this); }
      set { PropertyMetadata.Order.SetValue(this, value); }
    }
    #endregion


    #region Public Methods

    /// <summary>
    /// Type safe (and IntelliSense friendly) wrapper for the <c>PropertyPath.For</c> method.
    /// </summary>
    public static string PathFor(Expression<Func<OrderDetail, object>> expr) {
      // Same idea as Order.PathFor, but for OrderDetail members.
      return PropertyPath.For(expr);
    }

    #endregion

    #region Public Static Property Name String Constants

    /// <summary>
    /// Public 'OrderDetail' <c>Entity</c> property name string constants.
    /// </summary>
    public class EntityPropertyNames : Entity.EntityPropertyNames {
      /// <summary>
      /// The OrderID property name string constant.
      /// </summary>
      public const String OrderID = "OrderID";
      /// <summary>
      /// The ProductID property name string constant.
      /// </summary>
      public const String ProductID = "ProductID";
      /// <summary>
      /// The UnitPrice property name string constant.
      /// </summary>
      public const String UnitPrice = "UnitPrice";
      /// <summary>
      /// The Quantity property name string constant.
      /// </summary>
      public const String Quantity = "Quantity";
      /// <summary>
      /// The Discount property name string constant.
      /// </summary>
      public const String Discount = "Discount";
      /// <summary>
      /// The RowVersion property name string constant.
      /// </summary>
      public const String RowVersion = "RowVersion";
      /// <summary>
      /// The Order navigation property name string constant.
      /// </summary>
      public const String Order = "Order";

    }
    #endregion
  }
}

namespace DALModel {
  using System;
  using System.ComponentModel;
  using System.Reflection;
  using FensaFen.EntityModel;
  using FensaFen.Core;

  /// <summary>
  /// EntityRelations hold the relationship definitions for a data source.
  /// </summary>
  [FensaFenGuid("0fb580f7-f3e0-4961-b9c4-0d3f0237c42e", "2.1.3")]
  public class EntityRelations : IEntityRelations {
    #region FK_OrderDetail_Order

    /// <summary>
    /// The static entity relationship <c>EntityRelation</c> declaration for FK_OrderDetail_Order.
    /// </summary>
    public static EntityRelation FK_OrderDetail_Order;

    /// <summary>
    /// Runs once, the first time this type is touched, which can happen through the relation scan
    /// in the NorthwindIBEntities static constructor. Both entity metadata classes must already be
    /// initialised for the property arrays below.
    /// </summary>
    static EntityRelations() {
      // Many OrderDetails map to one Order by matching OrderDetail.OrderID to Order.OrderID.
      // Because delete cascades from Order, deleting an order removes its details, and deleting a
      // detail leaves the order untouched. The arrays are matched by position, so a composite
      // foreign key would need both arrays in the same order.
      FK_OrderDetail_Order = new EntityRelation(
         typeof(OrderDetail),
         typeof(Order), new DataEntityProperty[] {OrderDetail.PropertyMetadata.OrderID }, new DataEntityProperty[] {Order.PropertyMetadata.OrderID }, Multiplicity.Many, Multiplicity.One, OnDeleteMode.None, OnDeleteMode.Cascade, "FK_OrderDetail_Order", true);
    }

    #endregion
  }
}
