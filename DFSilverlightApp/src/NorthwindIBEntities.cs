/*
 * Defines a typed entity manager for a Northwind data source and the Customer entity it can query.
 * Callers create NorthwindIBEntities, read one of its collection-named properties to get a fresh
 * EntityQuery bound to that manager, and compose that query to reach entities such as Customer.
 * Customer keeps no instance fields: each property reads and writes through a static descriptor in
 * its nested PropertyMetadata class. The attributes on each property carry its validation,
 * display, binding and serialization rules. The manager's static constructor hands the assembly to
 * EntityRelation before first use, and EntityPropertyNames offers the property names as constants.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;
using System.Linq;
using System.Linq.Expressions;
using FensaFen.EntityModel;
using FensaFen.Core;
using FensaFen.Core.Reflection;
using FensaFen.Validation;

namespace DevForceSilverlightApp {
  /// <summary>
  /// Adds only typed query properties to EntityManager; the four constructors pass every argument
  /// unchanged to the matching base constructor, so connection, data source extension, service
  /// option and composition context are all handled by the base class. In the first constructor
  /// shouldConnect defaults to true, so new NorthwindIBEntities() asks to connect at once unless
  /// false is passed.
  /// </summary>
  public class NorthwindIBEntities : EntityManager {
    /// <summary>
    /// Initializes a new instance of the NorthwindIBEntities class.
    /// </summary>
    /// <param name="shouldConnect">Whether should connect the EntityClient immediately</param>
    /// <param name="dataSourceExtension">Optional extension name for the default data source. Useful when distinguishing between multiple data sources of the same type.</param>
    /// <param name="compositionContextName">Optional composition context name.</param>
    public NorthwindIBEntities(Boolean shouldConnect = true, String dataSourceExtension = null, EntityServiceOption entityServiceOption = FensaFen.EntityModel.EntityServiceOption.UseDefaultService, String compositionContextName = null)
: base(shouldConnect, dataSourceExtension, entityServiceOption, compositionContextName) { }
    /// <summary>
    /// Initializes a new instance of the NorthwindIBEntities class.
    /// </summary>
    /// <param name="entityManagerContext">The configuration values of the loaded new target manager.</param>
    public NorthwindIBEntities(EntityManagerContext entityManagerContext) : base(entityManagerContext) { }
    /// <summary>
    /// Initializes a new instance of the NorthwindIBEntities class.
    /// </summary>
    /// <param name="shouldConnect">Whether should connect the EntityClient immediately</param>
    /// <param name="entityManager">EntityManager to copy from</param>
    public NorthwindIBEntities(EntityManager entityManager, Boolean shouldConnect, String dataSourceExtension = null, EntityServiceOption entityServiceOption = FensaFen.EntityModel.EntityServiceOption.UseDefaultService, String compositionContextName = null)
: base(entityManager, shouldConnect, dataSourceExtension, entityServiceOption, compositionContextName) { }

    /// <summary>
    /// Initializes a new instance of the NorthwindIBEntities class.
    /// </summary>
    /// <param name="entityManagerContext">The configuration values of the loaded new target manager.</param>
    /// <param name="entityManager">EntityManager to copy from</param>
    public NorthwindIBEntities(EntityManager entityManager, EntityManagerContext entityManagerContext = null) : base(entityManager, entityManagerContext) { }

    /// <summary>
    /// C# runs this once per application domain, before the first instance is created or any static
    /// member is touched, so the call below always precedes any query built from this manager.
    /// </summary>
    static NorthwindIBEntities() {
      // GetAssembly on this type yields the assembly that also holds Customer and its Orders
      // navigation, so the whole assembly is passed in one call rather than each entity type
      // separately.
      EntityRelation.InitializeEntityRelations(typeof(NorthwindIBEntities).GetAssembly());
    }

    /// <summary>
    /// Typed query for Customer.
    /// </summary>
    /// <returns>Typed EntityQuery.</returns>
    public EntityQuery<Customer> Customers {
      get {
        // A new EntityQuery is built on every read and bound to this manager, so two reads give
        // two independent queries and composing one never alters what the property returns later.
        // "Customers" is the same set name that Customer's DefaultEntitySetName attribute gives
        // after the manager prefix.
        return new EntityQuery<Customer>("Customers", this);
      }
    }
    /// <summary>
    /// Typed query for Employee.
    /// </summary>
    /// <returns>Typed EntityQuery.</returns>
    public EntityQuery<Employee> Employees {
      get {
        // Like Customers, each read returns a fresh query tied to this manager, with the set name
        // carried as a plain string literal.
        return new EntityQuery<Employee>("Employees", this);
      }
    }
    /// <summary>
    /// Typed query for Order_Detail.
    /// </summary>
    /// <returns>Typed EntityQuery.</returns>
    public EntityQuery<Order_Detail> Order_Details {
      get {
        // The set name keeps the underscore of the Order_Detail type; as with the other
        // properties, a new query is created per access.
        return new EntityQuery<Order_Detail>("Order_Details", this);
      }
    }
    /// <summary>
    /// Typed query for Order.
    /// </summary>
    /// <returns>Typed EntityQuery.</returns>
    public EntityQuery<Order> Orders {
      get {
        // Fresh query per access, bound to this manager through the second constructor argument.
        return new EntityQuery<Order>("Orders", this);
      }
    }
    /// <summary>
    /// Typed query for Product.
    /// </summary>
    /// <returns>Typed EntityQuery.</returns>
    public EntityQuery<Product> Products {
      get {
        // Same pattern: a new EntityQuery for the "Products" set each time the getter runs.
        return new EntityQuery<Product>("Products", this);
      }
    }
    /// <summary>
    /// Typed query for Supplier.
    /// </summary>
    /// <returns>Typed EntityQuery.</returns>
    public EntityQuery<Supplier> Suppliers {
      get {
        // Same pattern again; no query object is cached on the manager, so nothing here holds
        // state between reads.
        return new EntityQuery<Supplier>("Suppliers", this);
      }
    }
  }
  /// <summary>
  /// IsReference=true makes DataContractSerializer write each object once and refer back to it,
  /// which matters because Orders is also a DataMember and the Customer to Orders graph can lead
  /// back to the same Customer. DataSourceKeyName repeats the manager's class name.
  /// </summary>
  [DataContract(IsReference=true)]
  [DataSourceKeyName("NorthwindIBEntities")]
  [DefaultEntitySetName("NorthwindIBEntities.Customers")]
  public class Customer : Entity {
    /// <summary>
    /// Returns a string path from a lambda expression - for ex. p => p.Name - would return "Name"
    /// </summary>
    public static string PathFor(Expression<Func<Customer, Object>> expr) {
      // For a direct property lambda the result equals the matching EntityPropertyNames constant,
      // e.g. c => c.City gives "City", so either form can be used where a property name string is
      // expected.
      return PropertyPath.For<Customer>(expr);
    }
    /// <summary>
    /// This is the only [Key] property and the only one whose metadata passes true as the third
    /// constructor argument. Its verifier caps it at five characters and marks it required, so
    /// "ALFKI" fits while a six-character ID fails.
    /// </summary>
    [StringLengthVerifier(MaxValue=5, IsRequired=true, ErrorMessageResourceName="Customer_CustomerID")]
    [DataMember()]
    [Display(Name="CustomerID", AutoGenerateField=true)]
    [Key()]
    [Bindable(true, BindingDirection.TwoWay)]
    [Editable(true)]
    public string CustomerID {
      get {
        // The value is not stored in a field of this class; the static DataEntityProperty reads it
        // for the given instance, and every other scalar getter below follows the same route.
        return PropertyMetadata.CustomerID.GetValue(this);
      }
      set {
        // Writes go through the same shared descriptor, so whatever handling that descriptor
        // applies to an assignment applies alike to every Customer and every property set this
        // way.
        PropertyMetadata.CustomerID.SetValue(this, value);
      }
    }
    /// <summary>
    /// Required like CustomerID, and like it passes false as the second metadata argument, whereas
    /// every optional string property passes true there.
    /// </summary>
    [StringLengthVerifier(MaxValue=40, IsRequired=true, ErrorMessageResourceName="Customer_CompanyName")]
    [DataMember()]
    [Display(Name="CompanyName", AutoGenerateField=true)]
    [Bindable(true, BindingDirection.TwoWay)]
    [Editable(true)]
    public string CompanyName {
      get {
        return PropertyMetadata.CompanyName.GetValue(this);
      }
      set {
        PropertyMetadata.CompanyName.SetValue(this, value);
      }
    }
    /// <summary>
    /// Optional, and capped at 30 characters, so a 31-character contact name exceeds the verifier
    /// limit.
    /// </summary>
    [StringLengthVerifier(MaxValue=30, IsRequired=false, ErrorMessageResourceName="Customer_ContactName")]
    [DataMember()]
    [Display(Name="ContactName", AutoGenerateField=true)]
    [Bindable(true, BindingDirection.TwoWay)]
    [Editable(true)]
    public string ContactName {
      get {
        return PropertyMetadata.ContactName.GetValue(this);
      }
      set {
        PropertyMetadata.ContactName.SetValue(this, value);
      }
    }
    [StringLengthVerifier(MaxValue=30, IsRequired=false, ErrorMessageResourceName="Customer_ContactTitle")]
    [DataMember()]
    [Display(Name="ContactTitle", AutoGenerateField=true)]
    [Bindable(true, BindingDirection.TwoWay)]
    [Editable(true)]
    public string ContactTitle {
      get {
        return PropertyMetadata.ContactTitle.GetValue(this);
      }
      set {
        PropertyMetadata.ContactTitle.SetValue(this, value);
      }
    }
    /// <summary>
    /// The widest string limit on Customer, 60 characters; the metadata entry matches the other
    /// optional fields.
    /// </summary>
    [StringLengthVerifier(MaxValue=60, IsRequired=false, ErrorMessageResourceName="Customer_Address")]
    [DataMember()]
    [Display(Name="Address", AutoGenerateField=true)]
    [Bindable(true, BindingDirection.TwoWay)]
    [Editable(true)]
    public string Address {
      get {
        return PropertyMetadata.Address.GetValue(this);
      }
      set {
        PropertyMetadata.Address.SetValue(this, value);
      }
    }
    [StringLengthVerifier(MaxValue=15, IsRequired=false, ErrorMessageResourceName="Customer_City")]
    [DataMember()]
    [Display(Name="City", AutoGenerateField=true)]
    [Bindable(true, BindingDirection.TwoWay)]
    [Editable(true)]
    public string City {
      get {
        return PropertyMetadata.City.GetValue(this);
      }
      set {
        PropertyMetadata.City.SetValue(this, value);
      }
    }
    [StringLengthVerifier(MaxValue=15, IsRequired=false, ErrorMessageResourceName="Customer_Region")]
    [DataMember()]
    [Display(Name="Region", AutoGenerateField=true)]
    [Bindable(true, BindingDirection.TwoWay)]
    [Editable(true)]
    public string Region {
      get {
        return PropertyMetadata.Region.GetValue(this);
      }
      set {
        PropertyMetadata.Region.SetValue(this, value);
      }
    }
    /// <summary>
    /// A 10-character limit, so "12345-6789" fits exactly and one more character exceeds it.
    /// </summary>
    [StringLengthVerifier(MaxValue=10, IsRequired=false, ErrorMessageResourceName="Customer_PostalCode")]
    [DataMember()]
    [Display(Name="PostalCode", AutoGenerateField=true)]
    [Bindable(true, BindingDirection.TwoWay)]
    [Editable(true)]
    public string PostalCode {
      get {
        return PropertyMetadata.PostalCode.GetValue(this);
      }
      set {
        PropertyMetadata.PostalCode.SetValue(this, value);
      }
    }
    [StringLengthVerifier(MaxValue=15, IsRequired=false, ErrorMessageResourceName="Customer_Country")]
    [DataMember()]
    [Display(Name="Country", AutoGenerateField=true)]
    [Bindable(true, BindingDirection.TwoWay)]
    [Editable(true)]
    public string Country {
      get {
        return PropertyMetadata.Country.GetValue(this);
      }
      set {
        PropertyMetadata.Country.SetValue(this, value);
      }
    }
    /// <summary>
    /// Phone and Fax share a 24-character limit and identical optional metadata settings.
    /// </summary>
    [StringLengthVerifier(MaxValue=24, IsRequired=false, ErrorMessageResourceName="Customer_Phone")]
    [DataMember()]
    [Display(Name="Phone", AutoGenerateField=true)]
    [Bindable(true, BindingDirection.TwoWay)]
    [Editable(true)]
    public string Phone {
      get {
        return PropertyMetadata.Phone.GetValue(this);
      }
      set {
        PropertyMetadata.Phone.SetValue(this, value);
      }
    }
    /// <summary>
    /// Last scalar property; like the others it has both a getter and setter routed through
    /// PropertyMetadata.
    /// </summary>
    [StringLengthVerifier(MaxValue=24, IsRequired=false, ErrorMessageResourceName="Customer_Fax")]
    [DataMember()]
    [Display(Name="Fax", AutoGenerateField=true)]
    [Bindable(true, BindingDirection.TwoWay)]
    [Editable(true)]
    public string Fax {
      get {
        return PropertyMetadata.Fax.GetValue(this);
      }
      set {
        PropertyMetadata.Fax.SetValue(this, value);
      }
    }
    /// <summary>
    /// Navigation to this customer's orders, described in PropertyMetadata by the relation name
    /// "FK_Orders_Customers" with QueryDirection.ToRole1. AutoGenerateField=false and
    /// Bindable(false) keep generated forms and binding tools from treating it as an editable
    /// field, unlike the scalar properties above.
    /// </summary>
    [DataMember()]
    [Display(Name="Orders", AutoGenerateField=false)]
    [Bindable(false)]
    public RelatedEntityList<Order> Orders {
      get {
        // There is no setter: callers change the relationship through the returned
        // RelatedEntityList, not by assigning a new list.
        return PropertyMetadata.Orders.GetValue(this);
      }
    }
    /// <summary>
    /// Returns meta-information about the properties for this EntityType.
    /// </summary>
    public class PropertyMetadata {

      /// <summary>
      /// CustomerID EntityProperty metadata.
      /// </summary>
      public static readonly DataEntityProperty<Customer,String> CustomerID =
      new DataEntityProperty<Customer,String>(
      "CustomerID",
      false,
      true,
      ConcurrencyStrategy.None,
      false,
      null,
      true
      
      );

      /// <summary>
      /// CompanyName EntityProperty metadata.
      /// </summary>
      public static readonly DataEntityProperty<Customer,String> CompanyName =
      new DataEntityProperty<Customer,String>(
      "CompanyName",
      false,
      false,
      ConcurrencyStrategy.None,
      false,
      null,
      true
      
      );

      /// <summary>
      /// ContactName EntityProperty metadata.
      /// </summary>
      public static readonly DataEntityProperty<Customer,String> ContactName =
      new DataEntityProperty<Customer,String>(
      "ContactName",
      true,
      false,
      ConcurrencyStrategy.None,
      false,
      null,
      true
      
      );

      /// <summary>
      /// ContactTitle EntityProperty metadata.
      /// </summary>
      public static readonly DataEntityProperty<Customer,String> ContactTitle =
      new DataEntityProperty<Customer,String>(
      "ContactTitle",
      true,
      false,
      ConcurrencyStrategy.None,
      false,
      null,
      true
      
      );

      /// <summary>
      /// Address EntityProperty metadata.
      /// </summary>
      public static readonly DataEntityProperty<Customer,String> Address =
      new DataEntityProperty<Customer,String>(
      "Address",
      true,
      false,
      ConcurrencyStrategy.None,
      false,
      null,
      true
      
      );

      /// <summary>
      /// City EntityProperty metadata.
      /// </summary>
      public static readonly DataEntityProperty<Customer,String> City =
      new DataEntityProperty<Customer,String>(
      "City",
      true,
      false,
      ConcurrencyStrategy.None,
      false,
      null,
      true
      
      );

      /// <summary>
      /// Region EntityProperty metadata.
      /// </summary>
      public static readonly DataEntityProperty<Customer,String> Region =
      new DataEntityProperty<Customer,String>(
      "Region",
      true,
      false,
      ConcurrencyStrategy.None,
      false,
      null,
      true
      
      );

      /// <summary>
      /// PostalCode EntityProperty metadata.
      /// </summary>
      public static readonly DataEntityProperty<Customer,String> PostalCode =
      new DataEntityProperty<Customer,String>(
      "PostalCode",
      true,
      false,
      ConcurrencyStrategy.None,
      false,
      null,
      true
      
      );

      /// <summary>
      /// Country EntityProperty metadata.
      /// </summary>
      public static readonly DataEntityProperty<Customer,String> Country =
      new DataEntityProperty<Customer,String>(
      "Country",
      true,
      false,
      ConcurrencyStrategy.None,
      false,
      null,
      true
      
      );

      /// <summary>
      /// Phone EntityProperty metadata.
      /// </summary>
      public static readonly DataEntityProperty<Customer,String> Phone =
      new DataEntityProperty<Customer,String>(
      "Phone",
      true,
      false,
      ConcurrencyStrategy.None,
      false,
      null,
      true
      
      );

      /// <summary>
      /// Fax EntityProperty metadata.
      /// </summary>
      public static readonly DataEntityProperty<Customer,String> Fax =
      new DataEntityProperty<Customer,String>(
      "Fax",
      true,
      false,
      ConcurrencyStrategy.None,
      false,
      null,
      true
      
      );

      /// <summary>
      /// Orders NavigationListEntityProperty metadata.
      /// </summary>
      public static readonly NavigationListEntityProperty<Customer,Order> Orders =
      new NavigationListEntityProperty<Customer,Order>(
      "Orders",
      true,
      "FK_Orders_Customers",
      QueryDirection.ToRole1,
      false,
      true
      
      );
    }
    /// <summary>
    /// Property names for select EntityType properties.
    /// </summary>
    public new class EntityPropertyNames:Entity.EntityPropertyNames {
      /// <summary>
      /// Each constant equals its property name, so string-based code can refer to properties
      /// without literals that drift out of sync. The class hides and also derives from
      /// Entity.EntityPropertyNames, so inherited names stay reachable through
      /// Customer.EntityPropertyNames.
      /// </summary>
      public const string CustomerID = "CustomerID";
      public const string CompanyName = "CompanyName";
      public const string ContactName = "ContactName";
      public const string ContactTitle = "ContactTitle";
      public const string Address = "Address";
      public const string City = "City";
      public const string Region = "Region";
      public const string PostalCode = "PostalCode";
      public const string Country = "Country";
      public const string Phone = "Phone";
      public const string Fax = "Fax";
      /// <summary>
      /// The navigation property is listed too, so its name is available as a constant just like
      /// the scalar ones.
      /// </summary>
      public const string Orders = "Orders";
    }
  }
}
