/*
 * Defines the Order entity for the FensaFen entity model. Every public property reads and writes
 * its value through a matching static descriptor in the nested PropertyMetadata class, not through
 * a field of its own. Attributes on each property drive serialization, binding, editing, display
 * and verification, and string-length verifiers cap the shipping fields. The Customer navigation
 * resolves through the FK_Order_Customer relation declared in EntityRelations, which pairs
 * Order.CustomerID with Customer.CustomerID. EntityPropertyNames repeats the property names as
 * constants.
 */
using System;
using System.Linq.Expressions;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;
using FensaFen.Core;
using FensaFen.Validation;
using FensaFen.EntityModel;

namespace MvvmLightDemo {
  /// <summary>
  /// IsReference = true makes the data contract serializer keep object identity, so an object
  /// reached twice in one graph, such as a Customer shared by several Orders, is written once and
  /// referenced after that.
  /// </summary>
  [DataContract(IsReference = true)]
  [DataSourceKeyName("NorthwindIBEntities")]
  [DefaultEntitySetName("NorthwindIBEntities.Orders")]
  public class Order : Entity {
    /// <summary>
    /// Returns a string path from a lambda expression.
    /// This static method can be used to "codify" property paths to avoid using
    /// string literals which can easily get out of sync with entity definition changes.
    /// For example:
    ///     path = Order.PathFor(o => o.Customer);
    /// </summary>
    public static String PathFor(Expression<Func<Order, Object>> expr) { return PropertyPath.For<Order>(expr); }

    #region Property declarations

    /*********************************************************
    * Direct mapped Data Properties
    *********************************************************/

    [Bindable(true, BindingDirection.TwoWay)]
    [RequiredValueVerifier(ErrorMessageResourceName = "Order_OrderID")]
    [Key]
    [DataMember]
    [Editable(true)]
    [DisplayAttribute(Name = "OrderID", AutoGenerateField = true)]
    public Int32 OrderID {
      // The getter passes this instance to the static OrderID descriptor and returns what it
      // yields; Order declares no backing field for it.
      get { return PropertyMetadata.OrderID.GetValue(this); }
      // Writes also go only through the descriptor. The same get/set pattern repeats for every
      // property below, each against its own PropertyMetadata entry with a matching value type.
      set { PropertyMetadata.OrderID.SetValue(this, value); }
    }


    /////////////////////////////////////////////////////////////////
    // 'CustomerID' has been hidden
    /////////////////////////////////////////////////////////////////
    [DataMember]
    [Bindable(false)]
    [Editable(true)]
    [DisplayAttribute(AutoGenerateField = false, Name = "CustomerID")]
    public Guid? CustomerID {
      // Bindable(false) and AutoGenerateField = false keep this out of bound and generated UI, yet
      // DataMember still serializes it. FK_Order_Customer pairs this value with
      // Customer.CustomerID, and Guid? lets an Order hold no customer key.
      get { return PropertyMetadata.CustomerID.GetValue(this); }
      set { PropertyMetadata.CustomerID.SetValue(this, value); }
    }


    /// <summary>
    /// Nullable and without a RequiredValueVerifier, unlike OrderID and RowVersion, so no attribute
    /// here demands a value; the same holds for the date and Freight properties that follow.
    /// </summary>
    [Bindable(true, BindingDirection.TwoWay)]
    [DataMember]
    [Editable(true)]
    [DisplayAttribute(Name = "EmployeeID", AutoGenerateField = true)]
      public Int32? EmployeeID {
      get { return PropertyMetadata.EmployeeID.GetValue(this); }
      set { PropertyMetadata.EmployeeID.SetValue(this, value); }
    }


    [Bindable(true, BindingDirection.TwoWay)]
    [DataMember]
    [Editable(true)]
    [DisplayAttribute(Name = "OrderDate", AutoGenerateField = true)]
      public DateTime? OrderDate {
      get { return PropertyMetadata.OrderDate.GetValue(this); }
      set { PropertyMetadata.OrderDate.SetValue(this, value); }
    }


    /// <summary>
    /// RequiredDate and ShippedDate share OrderDate's shape: nullable DateTime with no verifier, so
    /// no ordering between the three dates is enforced by these attributes.
    /// </summary>
    [Bindable(true, BindingDirection.TwoWay)]
    [DataMember]
    [Editable(true)]
    [DisplayAttribute(Name = "RequiredDate", AutoGenerateField = true)]
      public DateTime? RequiredDate {
      get { return PropertyMetadata.RequiredDate.GetValue(this); }
      set { PropertyMetadata.RequiredDate.SetValue(this, value); }
    }


    [Bindable(true, BindingDirection.TwoWay)]
    [DataMember]
    [Editable(true)]
    [DisplayAttribute(Name = "ShippedDate", AutoGenerateField = true)]
      public DateTime? ShippedDate {
      get { return PropertyMetadata.ShippedDate.GetValue(this); }
      set { PropertyMetadata.ShippedDate.SetValue(this, value); }
    }


    /// <summary>
    /// Decimal? keeps the amount exact; no range verifier is attached, so neither null nor a
    /// negative amount is rejected by attributes on this property.
    /// </summary>
    [Bindable(true, BindingDirection.TwoWay)]
    [DataMember]
    [Editable(true)]
    [DisplayAttribute(Name = "Freight", AutoGenerateField = true)]
      public Decimal? Freight {
      get { return PropertyMetadata.Freight.GetValue(this); }
      set { PropertyMetadata.Freight.SetValue(this, value); }
    }


    /// <summary>
    /// The StringLengthVerifier caps ShipName at 40 characters; with IsRequired = false, the length
    /// limit is the only constraint declared here.
    /// </summary>
    [Bindable(true, BindingDirection.TwoWay)]
    [StringLengthVerifier(ErrorMessageResourceName = "Order_ShipName", IsRequired = false, MaxValue = 40)]
    [DataMember]
    [Editable(true)]
    [DisplayAttribute(Name = "ShipName", AutoGenerateField = true)]
      public String ShipName {
      get { return PropertyMetadata.ShipName.GetValue(this); }
      set { PropertyMetadata.ShipName.SetValue(this, value); }
    }


    /// <summary>
    /// ShipAddress allows up to 60 characters, the longest limit among the shipping fields.
    /// </summary>
    [Bindable(true, BindingDirection.TwoWay)]
    [StringLengthVerifier(ErrorMessageResourceName = "Order_ShipAddress", IsRequired = false, MaxValue = 60)]
    [DataMember]
    [Editable(true)]
    [DisplayAttribute(Name = "ShipAddress", AutoGenerateField = true)]
      public String ShipAddress {
      get { return PropertyMetadata.ShipAddress.GetValue(this); }
      set { PropertyMetadata.ShipAddress.SetValue(this, value); }
    }


    /// <summary>
    /// ShipCity, ShipRegion and ShipCountry each cap at 15 characters, so a 16-character city name
    /// exceeds MaxValue.
    /// </summary>
    [Bindable(true, BindingDirection.TwoWay)]
    [StringLengthVerifier(ErrorMessageResourceName = "Order_ShipCity", IsRequired = false, MaxValue = 15)]
    [DataMember]
    [Editable(true)]
    [DisplayAttribute(Name = "ShipCity", AutoGenerateField = true)]
      public String ShipCity {
      get { return PropertyMetadata.ShipCity.GetValue(this); }
      set { PropertyMetadata.ShipCity.SetValue(this, value); }
    }


    [Bindable(true, BindingDirection.TwoWay)]
    [StringLengthVerifier(ErrorMessageResourceName = "Order_ShipRegion", IsRequired = false, MaxValue = 15)]
    [DataMember]
    [Editable(true)]
    [DisplayAttribute(Name = "ShipRegion", AutoGenerateField = true)]
      public String ShipRegion {
      get { return PropertyMetadata.ShipRegion.GetValue(this); }
      set { PropertyMetadata.ShipRegion.SetValue(this, value); }
    }


    /// <summary>
    /// ShipPostalCode has the tightest limit: a 10-character code fits, while 11 characters exceeds
    /// MaxValue.
    /// </summary>
    [Bindable(true, BindingDirection.TwoWay)]
    [StringLengthVerifier(ErrorMessageResourceName = "Order_ShipPostalCode", IsRequired = false, MaxValue = 10)]
    [DataMember]
    [Editable(true)]
    [DisplayAttribute(Name = "ShipPostalCode", AutoGenerateField = true)]
      public String ShipPostalCode {
      get { return PropertyMetadata.ShipPostalCode.GetValue(this); }
      set { PropertyMetadata.ShipPostalCode.SetValue(this, value); }
    }


    [Bindable(true, BindingDirection.TwoWay)]
    [StringLengthVerifier(ErrorMessageResourceName = "Order_ShipCountry", IsRequired = false, MaxValue = 15)]
    [DataMember]
    [Editable(true)]
    [DisplayAttribute(Name = "ShipCountry", AutoGenerateField = true)]
      public String ShipCountry {
      get { return PropertyMetadata.ShipCountry.GetValue(this); }
      set { PropertyMetadata.ShipCountry.SetValue(this, value); }
    }


    /// <summary>
    /// A non-nullable Int32 with a RequiredValueVerifier, like OrderID; its descriptor below passes
    /// ConcurrencyStrategy.None, as every descriptor in PropertyMetadata does.
    /// </summary>
    [Bindable(true, BindingDirection.TwoWay)]
    [RequiredValueVerifier(ErrorMessageResourceName = "Order_RowVersion")]
    [DataMember]
    [Editable(true)]
    [DisplayAttribute(Name = "RowVersion", AutoGenerateField = true)]
    public Int32 RowVersion {
      get { return PropertyMetadata.RowVersion.GetValue(this); }
      set { PropertyMetadata.RowVersion.SetValue(this, value); }
    }


    /*********************************************************
    * Navigation Scalar Properties
    *********************************************************/

    [Bindable(false)]
    [DataMember]
    [DisplayAttribute(Name = "Customer", AutoGenerateField = false)]
    public Customer Customer {
      // Reads the related Customer through the navigation descriptor, which names its relation by
      // the string "FK_Order_Customer"; that text must stay identical to the name given to the
      // EntityRelation in EntityRelations.
      get { return PropertyMetadata.Customer.GetValue(this); }
      // Assignment goes through the same navigation descriptor, while CustomerID above holds the
      // key value that the relation matches on.
      set { PropertyMetadata.Customer.SetValue(this, value); }
    }


    #endregion

    #region Property metadata

    /// <summary>
    /// The new modifier hides a PropertyMetadata member inherited from Entity, so
    /// Order.PropertyMetadata resolves to these descriptors. Each one is a static readonly instance
    /// shared by all Orders, and the accessors above hand it the Order instance on every get and
    /// set.
    /// </summary>
    public new class PropertyMetadata {
      /// <summary>
      /// OrderID passes false, true as its second and third arguments and true as its fifth. Every
      /// other data property passes false as its fifth and false as its third; all except
      /// RowVersion pass true as their second. OrderID is also the only property marked [Key].
      /// </summary>
      public static readonly DataEntityProperty<Order,Int32> OrderID = 
        new DataEntityProperty<Order,Int32>(
          "OrderID",
           false, 
           true,
           ConcurrencyStrategy.None,
           true, null,
           true 
            );
      /// <summary>
      /// The sixth argument, "Customer", is the only non-null value in that position among these
      /// descriptors, and it equals the name of the navigation property declared below.
      /// </summary>
      public static readonly DataEntityProperty<Order,Guid?> CustomerID = 
        new DataEntityProperty<Order,Guid?>(
          "CustomerID",
           true, 
           false,
           ConcurrencyStrategy.None,
           false, "Customer",
           true 
            );
      /// <summary>
      /// From here through ShipCountry, the descriptors differ only in name and value type; each
      /// passes true, false, ConcurrencyStrategy.None, false, null, true.
      /// </summary>
      public static readonly DataEntityProperty<Order,Int32?> EmployeeID = 
        new DataEntityProperty<Order,Int32?>(
          "EmployeeID",
           true, 
           false,
           ConcurrencyStrategy.None,
           false, null,
           true 
            );
      /// <summary>
      /// The first argument repeats the property name as a string; it is not tied to the property
      /// at compile time, so a rename must update it by hand.
      /// </summary>
      public static readonly DataEntityProperty<Order,DateTime?> OrderDate = 
        new DataEntityProperty<Order,DateTime?>(
          "OrderDate",
           true, 
           false,
           ConcurrencyStrategy.None,
           false, null,
           true 
            );
      public static readonly DataEntityProperty<Order,DateTime?> RequiredDate = 
        new DataEntityProperty<Order,DateTime?>(
          "RequiredDate",
           true, 
           false,
           ConcurrencyStrategy.None,
           false, null,
           true 
            );
      public static readonly DataEntityProperty<Order,DateTime?> ShippedDate = 
        new DataEntityProperty<Order,DateTime?>(
          "ShippedDate",
           true, 
           false,
           ConcurrencyStrategy.None,
           false, null,
           true 
            );
      public static readonly DataEntityProperty<Order,Decimal?> Freight = 
        new DataEntityProperty<Order,Decimal?>(
          "Freight",
           true, 
           false,
           ConcurrencyStrategy.None,
           false, null,
           true 
            );
      /// <summary>
      /// String is already a reference type, so unlike the value-typed properties above, no
      /// Nullable wrapper appears in the type argument, yet the flags match the nullable ones.
      /// </summary>
      public static readonly DataEntityProperty<Order,String> ShipName = 
        new DataEntityProperty<Order,String>(
          "ShipName",
           true, 
           false,
           ConcurrencyStrategy.None,
           false, null,
           true 
            );
      public static readonly DataEntityProperty<Order,String> ShipAddress = 
        new DataEntityProperty<Order,String>(
          "ShipAddress",
           true, 
           false,
           ConcurrencyStrategy.None,
           false, null,
           true 
            );
      public static readonly DataEntityProperty<Order,String> ShipCity = 
        new DataEntityProperty<Order,String>(
          "ShipCity",
           true, 
           false,
           ConcurrencyStrategy.None,
           false, null,
           true 
            );
      public static readonly DataEntityProperty<Order,String> ShipRegion = 
        new DataEntityProperty<Order,String>(
          "ShipRegion",
           true, 
           false,
           ConcurrencyStrategy.None,
           false, null,
           true 
            );
      public static readonly DataEntityProperty<Order,String> ShipPostalCode = 
        new DataEntityProperty<Order,String>(
          "ShipPostalCode",
           true, 
           false,
           ConcurrencyStrategy.None,
           false, null,
           true 
            );
      public static readonly DataEntityProperty<Order,String> ShipCountry = 
        new DataEntityProperty<Order,String>(
          "ShipCountry",
           true, 
           false,
           ConcurrencyStrategy.None,
           false, null,
           true 
            );
      /// <summary>
      /// RowVersion differs from the run above only in its second argument, false. OrderID and
      /// RowVersion, the two non-nullable Int32 properties, are the only descriptors passing false
      /// there.
      /// </summary>
      public static readonly DataEntityProperty<Order,Int32> RowVersion = 
        new DataEntityProperty<Order,Int32>(
          "RowVersion",
           false, 
           false,
           ConcurrencyStrategy.None,
           false, null,
           true 
            );
      /// <summary>
      /// The relation name string ties this descriptor to EntityRelations.FK_Order_Customer.
      /// QueryDirection.ToRole2 is paired with a relation whose second listed type is Customer,
      /// matching this property's type.
      /// </summary>
      public static readonly NavigationScalarEntityProperty<Order,Customer> Customer = 
        new NavigationScalarEntityProperty<Order,Customer>(
          "Customer",
          true, "FK_Order_Customer", 
QueryDirection.ToRole2, true);

    } // Order.PropertyMetadata


    /// <summary>
    /// Class that holds string constants for all property names in
    /// Order.
    /// This class can be used when one needs a programmatic way to
    /// obtain an entity property name. 
    /// </summary>
    public class EntityPropertyNames : Entity.EntityPropertyNames {
      /// <summary>
      /// Each constant must equal its property's name exactly, and nothing checks that at compile
      /// time, so renaming a property means updating its constant here too. PathFor above is the
      /// alternative that the compiler checks.
      /// </summary>
      public const string OrderID    = "OrderID";
      public const string CustomerID = "CustomerID";
      public const string EmployeeID = "EmployeeID";
      /// <summary>
      /// Inheriting Entity.EntityPropertyNames lets names declared on the base class be reached
      /// through this class alongside the Order-specific ones.
      /// </summary>
      public const string OrderDate  = "OrderDate";
      public const string RequiredDate = "RequiredDate";
      public const string ShippedDate  = "ShippedDate";
      public const string Freight = "Freight";
      public const string ShipName = "ShipName";
      public const string ShipAddress = "ShipAddress";
      public const string ShipCity = "ShipCity";
      public const string ShipRegion = "ShipRegion";
      public const string ShipPostalCode = "ShipPostalCode";
      public const string ShipCountry = "ShipCountry";
      /// <summary>
      /// RowVersion and OrderID name the two properties whose descriptors pass false as their
      /// second argument.
      /// </summary>
      public const string RowVersion = "RowVersion";
      /// <summary>
      /// Customer names the navigation property rather than a data property; it is the same text
      /// passed as the sixth argument of the CustomerID descriptor.
      /// </summary>
      public const string Customer = "Customer";
    } // Order.EntityPropertyNames

    #endregion
  } // Order
} // MvvmLightDemo
