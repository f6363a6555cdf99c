using System;
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;
using FensaFen.Core;
using FensaFen.EntityModel;
using FensaFen.Validation;

// A small model in the form the code generator writes it: property metadata objects, accessors
// that go through them, and an EntityRelations class.
namespace FensaFen.EntityModel.Tests.Model {

  /// <summary>
  /// Key Id, a length-checked Name, and the one side of FK_Order_Customer.
  /// </summary>
  [DataContract(IsReference = true)]
  public class Customer : Entity {
    public class PropertyMetadata {
      public static readonly DataEntityProperty<Customer, Int32> Id = new DataEntityProperty<Customer, Int32>("Id", false, true, ConcurrencyStrategy.None, false, null, true);
      public static readonly DataEntityProperty<Customer, String> Name = new DataEntityProperty<Customer, String>("Name", true, false, ConcurrencyStrategy.None, false, null, true);
      /// <summary>
      /// "FK_Order_Customer" must match the name given to the EntityRelation below.
      /// </summary>
      public static readonly NavigationListEntityProperty<Customer, Order> Orders = new NavigationListEntityProperty<Customer, Order>("Orders", true, "FK_Order_Customer", QueryDirection.ToRole1, false, true);
    }

    [DataMember, Key]
    public Int32 Id {
      get { return PropertyMetadata.Id.GetValue(this); }
      set { PropertyMetadata.Id.SetValue(this, value); }
    }

    [DataMember]
    [StringLengthVerifier(MaxValue = 10, IsRequired = false)]
    public String Name {
      get { return PropertyMetadata.Name.GetValue(this); }
      set { PropertyMetadata.Name.SetValue(this, value); }
    }

    // A property interceptor action in the form the generated partial classes use.
    [BeforeSet("Name")]
    public static void TrimName(PropertyInterceptorArgs<Customer, String> args) {
      // Null passes through unchanged; any other value is stored trimmed, e.g. " Alpha " becomes
      // "Alpha".
      if (args.Value != null) args.Value = args.Value.Trim();
    }

    [DataMember]
    public RelatedEntityList<Order> Orders {
      get { return PropertyMetadata.Orders.GetValue(this); }
    }
  }

  [DataContract(IsReference = true)]
  public class Order : Entity {
    public class PropertyMetadata {
      public static readonly DataEntityProperty<Order, Int32> Id = new DataEntityProperty<Order, Int32>("Id", false, true, ConcurrencyStrategy.None, false, null, true);
      /// <summary>
      /// The foreign key to Customer.Id.
      /// </summary>
      public static readonly DataEntityProperty<Order, Int32> CustomerId = new DataEntityProperty<Order, Int32>("CustomerId", false, false, ConcurrencyStrategy.None, false, "Customer", true);
      public static readonly DataEntityProperty<Order, Decimal> Amount = new DataEntityProperty<Order, Decimal>("Amount", false, false, ConcurrencyStrategy.None, false, null, true);
      public static readonly NavigationScalarEntityProperty<Order, Customer> Customer = new NavigationScalarEntityProperty<Order, Customer>("Customer", true, "FK_Order_Customer", QueryDirection.ToRole2, true);
    }

    [DataMember, Key]
    public Int32 Id {
      get { return PropertyMetadata.Id.GetValue(this); }
      set { PropertyMetadata.Id.SetValue(this, value); }
    }

    [DataMember]
    public Int32 CustomerId {
      get { return PropertyMetadata.CustomerId.GetValue(this); }
      set { PropertyMetadata.CustomerId.SetValue(this, value); }
    }

    [DataMember]
    public Decimal Amount {
      get { return PropertyMetadata.Amount.GetValue(this); }
      set { PropertyMetadata.Amount.SetValue(this, value); }
    }

    [DataMember]
    public Customer Customer {
      get { return PropertyMetadata.Customer.GetValue(this); }
      set { PropertyMetadata.Customer.SetValue(this, value); }
    }
  }

  /// <summary>
  /// Its single relation is built in a static constructor rather than in a field initializer.
  /// </summary>
  public class EntityRelations : IEntityRelations {
    public static EntityRelation FK_Order_Customer;

    /// <summary>
    /// The static constructor runs on first use of the class, which NavigationTests touches in
    /// varying orders. Navigation must work whichever class is touched first.
    /// </summary>
    static EntityRelations() {
      FK_Order_Customer = new EntityRelation(typeof(Order), typeof(Customer),
        new DataEntityProperty[] { Order.PropertyMetadata.CustomerId }, new DataEntityProperty[] { Customer.PropertyMetadata.Id },
        Multiplicity.Many, Multiplicity.One, OnDeleteMode.None, OnDeleteMode.None, "FK_Order_Customer", true);
    }
  }
}
