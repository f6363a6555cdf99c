/*
 * Defines the Order entity of the NorthwindIBEntities source. Each public property has no backing
 * field: it reads and writes through a static descriptor in PropertyMetadata, passing the
 * instance, so per-instance values live wherever the Entity base and those descriptors keep them.
 * EntityPropertyNames repeats every property name as a constant, and PathFor turns a typed lambda
 * into a path string, so callers can name properties without loose literals. Besides scalar
 * columns, the class declares two single-valued navigations (Customer, Employee) and one list
 * navigation (Order_Details). Attributes on each property drive serialization, key detection,
 * generated UI fields and length checks.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Linq.Expressions;
using System.Runtime.Serialization;
using FensaFen.Core;
using FensaFen.EntityModel;
using FensaFen.Validation;

namespace DevForceSilverlightApp {
    /// <summary>
    /// DataContract with IsReference=true makes the data contract serializer keep object identity,
    /// so an entity reached along several paths is written once and cycles among related entities
    /// are emitted as references instead of recursing.
    /// </summary>
    [DataSourceKeyName("NorthwindIBEntities")]
    [DefaultEntitySetName("NorthwindIBEntities.Orders")]
    [DataContract(IsReference=true)]
    public class Order : Entity {
        /// <summary>
        /// Holds one static descriptor per property, shared by every Order. The accessors below
        /// hand `this` to these descriptors, so adding a property means adding a descriptor here, a
        /// constant in EntityPropertyNames and an accessor. The first argument must stay equal to
        /// those names when renaming.
        /// </summary>
        public class PropertyMetadata {
            /// <summary>
            /// OrderID is the only descriptor here whose second argument is false and whose third
            /// and fifth are true. It is also the only property marked [Key] and the only one with
            /// a RequiredValueVerifier. Every other data descriptor passes true, false,
            /// ConcurrencyStrategy.None and false in those slots.
            /// </summary>
            public readonly static DataEntityProperty<Order, Int32> OrderID = new DataEntityProperty<Order, Int32>("OrderID", false, true, ConcurrencyStrategy.None, true, null, true);
            /// <summary>
            /// CustomerID and EmployeeID are the only data descriptors with a non-null sixth
            /// argument. It names the Customer and Employee navigation descriptors declared further
            /// down, so renaming a navigation means changing this string too.
            /// </summary>
            public readonly static DataEntityProperty<Order, String> CustomerID = new DataEntityProperty<Order, String>("CustomerID", true, false, ConcurrencyStrategy.None, false, "Customer", true);
            public readonly static DataEntityProperty<Order, Nullable<Int32>> EmployeeID = new DataEntityProperty<Order, Nullable<Int32>>("EmployeeID", true, false, ConcurrencyStrategy.None, false, "Employee", true);
            public readonly static DataEntityProperty<Order, Nullable<System.DateTime>> OrderDate = new DataEntityProperty<Order, Nullable<System.DateTime>>("OrderDate", true, false, ConcurrencyStrategy.None, false, null, true);
            public readonly static DataEntityProperty<Order, Nullable<System.DateTime>> RequiredDate = new DataEntityProperty<Order, Nullable<System.DateTime>>("RequiredDate", true, false, ConcurrencyStrategy.None, false, null, true);
            public readonly static DataEntityProperty<Order, Nullable<System.DateTime>> ShippedDate = new DataEntityProperty<Order, Nullable<System.DateTime>>("ShippedDate", true, false, ConcurrencyStrategy.None, false, null, true);
            public readonly static DataEntityProperty<Order, Nullable<Int32>> ShipVia = new DataEntityProperty<Order, Nullable<Int32>>("ShipVia", true, false, ConcurrencyStrategy.None, false, null, true);
            public readonly static DataEntityProperty<Order, Nullable<Decimal>> Freight = new DataEntityProperty<Order, Nullable<Decimal>>("Freight", true, false, ConcurrencyStrategy.None, false, null, true);
            public readonly static DataEntityProperty<Order, String> ShipName = new DataEntityProperty<Order, String>("ShipName", true, false, ConcurrencyStrategy.None, false, null, true);
            public readonly static DataEntityProperty<Order, String> ShipAddress = new DataEntityProperty<Order, String>("ShipAddress", true, false, ConcurrencyStrategy.None, false, null, true);
            public readonly static DataEntityProperty<Order, String> ShipCity = new DataEntityProperty<Order, String>("ShipCity", true, false, ConcurrencyStrategy.None, false, null, true);
            public readonly static DataEntityProperty<Order, String> ShipRegion = new DataEntityProperty<Order, String>("ShipRegion", true, false, ConcurrencyStrategy.None, false, null, true);
            public readonly static DataEntityProperty<Order, String> ShipPostalCode = new DataEntityProperty<Order, String>("ShipPostalCode", true, false, ConcurrencyStrategy.None, false, null, true);
            public readonly static DataEntityProperty<Order, String> ShipCountry = new DataEntityProperty<Order, String>("ShipCountry", true, false, ConcurrencyStrategy.None, false, null, true);
            /// <summary>
            /// Both single-valued navigations pass ToRole2 and an association name. The list
            /// navigation Order_Details passes ToRole1 and one extra boolean.
            /// </summary>
            public readonly static NavigationScalarEntityProperty<Order, Customer> Customer = new NavigationScalarEntityProperty<Order, Customer>("Customer", true, "FK_Orders_Customers", QueryDirection.ToRole2, true);
            public readonly static NavigationScalarEntityProperty<Order, Employee> Employee = new NavigationScalarEntityProperty<Order, Employee>("Employee", true, "FK_Orders_Employees", QueryDirection.ToRole2, true);
            public readonly static NavigationListEntityProperty<Order, Order_Detail> Order_Details = new NavigationListEntityProperty<Order, Order_Detail>("Order_Details", true, "FK_Order_Details_Orders", QueryDirection.ToRole1, false, true);
        }

        /// <summary>
        /// Inherits the base Entity.EntityPropertyNames, so names defined there are also reachable
        /// as Order.EntityPropertyNames members. Because these are const strings, they can appear
        /// in attribute arguments and switch labels, where a property-path call could not.
        /// </summary>
        public class EntityPropertyNames : Entity.EntityPropertyNames {
            public const String OrderID = "OrderID";
            public const String CustomerID = "CustomerID";
            public const String EmployeeID = "EmployeeID";
            public const String OrderDate = "OrderDate";
            public const String RequiredDate = "RequiredDate";
            public const String ShippedDate = "ShippedDate";
            public const String ShipVia = "ShipVia";
            public const String Freight = "Freight";
            public const String ShipName = "ShipName";
            public const String ShipAddress = "ShipAddress";
            public const String ShipCity = "ShipCity";
            public const String ShipRegion = "ShipRegion";
            public const String ShipPostalCode = "ShipPostalCode";
            public const String ShipCountry = "ShipCountry";
            public const String Customer = "Customer";
            public const String Employee = "Employee";
            public const String Order_Details = "Order_Details";
        }

        /// <summary>
        /// Fixes the lambda parameter to Order, so a call like PathFor(o =&gt; o.ShipCity) is
        /// checked by the compiler and breaks at build time if the property is renamed. The string
        /// itself comes from PropertyPath.For.
        /// </summary>
        public static string PathFor(Expression<Func<Order, object>> expr) {
            return PropertyPath.For(expr);
        }

    #region Property Definitions

        /// <summary>
        /// [Key] marks OrderID as the identity for DataAnnotations consumers. The
        /// RequiredValueVerifier reports through the resource named Order_OrderID. The field is
        /// bindable two-way and shown in generated UI.
        /// </summary>
        [Editable(true), Bindable(true, BindingDirection.TwoWay), DataMember, RequiredValueVerifier(ErrorMessageResourceName="Order_OrderID")]
        [Key]
        [Display(AutoGenerateField=true, Name="OrderID")]
        public Int32 OrderID {
            // Every accessor in this class follows this shape. The getter asks the shared
            // descriptor for this instance's value, and the setter hands the new value to it.
            // Values must therefore be changed through the property or descriptor, never through a
            // field.
            get { return PropertyMetadata.OrderID.GetValue(this); }
            set { PropertyMetadata.OrderID.SetValue(this, value); }
        }

        /// <summary>
        /// CustomerID is hidden from generated UI and marked not bindable, unlike the shipping
        /// columns. Its verifier caps it at 5 characters with IsRequired=false: "ABCDE" (5) passes,
        /// "ABCDEF" (6) fails, and a null id is not rejected by this check.
        /// </summary>
        [Editable(true), DataMember, StringLengthVerifier(MaxValue=5, IsRequired=false, ErrorMessageResourceName="Order_CustomerID")]
        [Bindable(false)]
        [Display(AutoGenerateField=false, Name="CustomerID")]
        public String CustomerID {
            get { return PropertyMetadata.CustomerID.GetValue(this); }
            set { PropertyMetadata.CustomerID.SetValue(this, value); }
        }

        /// <summary>
        /// EmployeeID is nullable and hidden like CustomerID, but carries no verifier attribute, so
        /// any Int32 or null is accepted at this level.
        /// </summary>
        [Editable(true), DataMember]
        [Display(AutoGenerateField=false, Name="EmployeeID")]
        [Bindable(false)]
        public Nullable<Int32> EmployeeID {
            get { return PropertyMetadata.EmployeeID.GetValue(this); }
            set { PropertyMetadata.EmployeeID.SetValue(this, value); }
        }

        /// <summary>
        /// The three date properties are nullable, editable and shown in generated UI. None has a
        /// verifier, so nothing here orders OrderDate, RequiredDate and ShippedDate relative to
        /// each other.
        /// </summary>
        [Editable(true), DataMember]
        [Bindable(true, BindingDirection.TwoWay)]
        [Display(AutoGenerateField=true, Name="OrderDate")]
        public Nullable<System.DateTime> OrderDate {
            get { return PropertyMetadata.OrderDate.GetValue(this); }
            set { PropertyMetadata.OrderDate.SetValue(this, value); }
        }

        [Editable(true), DataMember]
        [Bindable(true, BindingDirection.TwoWay)]
        [Display(AutoGenerateField=true, Name="RequiredDate")]
        public Nullable<System.DateTime> RequiredDate {
            get { return PropertyMetadata.RequiredDate.GetValue(this); }
            set { PropertyMetadata.RequiredDate.SetValue(this, value); }
        }

        [Editable(true), DataMember]
        [Bindable(true, BindingDirection.TwoWay)]
        [Display(AutoGenerateField=true, Name="ShippedDate")]
        public Nullable<System.DateTime> ShippedDate {
            get { return PropertyMetadata.ShippedDate.GetValue(this); }
            set { PropertyMetadata.ShippedDate.SetValue(this, value); }
        }

        /// <summary>
        /// ShipVia is a plain nullable Int32 column. Its descriptor has a null sixth argument, so
        /// unlike CustomerID and EmployeeID it is not tied to a navigation property.
        /// </summary>
        [Editable(true), DataMember]
        [Bindable(true, BindingDirection.TwoWay)]
        [Display(AutoGenerateField=true, Name="ShipVia")]
        public Nullable<Int32> ShipVia {
            get { return PropertyMetadata.ShipVia.GetValue(this); }
            set { PropertyMetadata.ShipVia.SetValue(this, value); }
        }

        /// <summary>
        /// Freight is a nullable Decimal with no verifier attribute.
        /// </summary>
        [Editable(true), DataMember]
        [Bindable(true, BindingDirection.TwoWay)]
        [Display(AutoGenerateField=true, Name="Freight")]
        public Nullable<Decimal> Freight {
            get { return PropertyMetadata.Freight.GetValue(this); }
            set { PropertyMetadata.Freight.SetValue(this, value); }
        }

        /// <summary>
        /// The shipping strings share one pattern: optional (IsRequired=false) with a maximum
        /// length. The limits are 40 for ShipName, 60 for ShipAddress, 15 for ShipCity, ShipRegion
        /// and ShipCountry, and 10 for ShipPostalCode. Each reports through a resource named Order_
        /// plus the property name.
        /// </summary>
        [Editable(true), DataMember, StringLengthVerifier(MaxValue=40, IsRequired=false, ErrorMessageResourceName="Order_ShipName")]
        [Bindable(true, BindingDirection.TwoWay)]
        [Display(AutoGenerateField=true, Name="ShipName")]
        public String ShipName {
            get { return PropertyMetadata.ShipName.GetValue(this); }
            set { PropertyMetadata.ShipName.SetValue(this, value); }
        }

        [Editable(true), DataMember, StringLengthVerifier(MaxValue=60, IsRequired=false, ErrorMessageResourceName="Order_ShipAddress")]
        [Bindable(true, BindingDirection.TwoWay)]
        [Display(AutoGenerateField=true, Name="ShipAddress")]
        public String ShipAddress {
            get { return PropertyMetadata.ShipAddress.GetValue(this); }
            set { PropertyMetadata.ShipAddress.SetValue(this, value); }
        }

        [Editable(true), DataMember, StringLengthVerifier(MaxValue=15, IsRequired=false, ErrorMessageResourceName="Order_ShipCity")]
        [Bindable(true, BindingDirection.TwoWay)]
        [Display(AutoGenerateField=true, Name="ShipCity")]
        public String ShipCity {
            get { return PropertyMetadata.ShipCity.GetValue(this); }
            set { PropertyMetadata.ShipCity.SetValue(this, value); }
        }

        [Editable(true), DataMember, StringLengthVerifier(MaxValue=15, IsRequired=false, ErrorMessageResourceName="Order_ShipRegion")]
        [Bindable(true, BindingDirection.TwoWay)]
        [Display(AutoGenerateField=true, Name="ShipRegion")]
        public String ShipRegion {
            get { return PropertyMetadata.ShipRegion.GetValue(this); }
            set { PropertyMetadata.ShipRegion.SetValue(this, value); }
        }

        /// <summary>
        /// At 10 characters, ShipPostalCode has the tightest limit among the shipping fields. An
        /// 11-character code fails the verifier.
        /// </summary>
        [Editable(true), DataMember, StringLengthVerifier(MaxValue=10, IsRequired=false, ErrorMessageResourceName="Order_ShipPostalCode")]
        [Bindable(true, BindingDirection.TwoWay)]
        [Display(AutoGenerateField=true, Name="ShipPostalCode")]
        public String ShipPostalCode {
            get { return PropertyMetadata.ShipPostalCode.GetValue(this); }
            set { PropertyMetadata.ShipPostalCode.SetValue(this, value); }
        }

        [Editable(true), DataMember, StringLengthVerifier(MaxValue=15, IsRequired=false, ErrorMessageResourceName="Order_ShipCountry")]
        [Bindable(true, BindingDirection.TwoWay)]
        [Display(AutoGenerateField=true, Name="ShipCountry")]
        public String ShipCountry {
            get { return PropertyMetadata.ShipCountry.GetValue(this); }
            set { PropertyMetadata.ShipCountry.SetValue(this, value); }
        }

        /// <summary>
        /// The related Customer is settable, hidden from generated UI and not bindable. It is
        /// serialized as a DataMember, and with IsReference=true a customer shared by several
        /// orders is written once.
        /// </summary>
        [DataMember]
        [Bindable(false)]
        [Display(AutoGenerateField=false, Name="Customer")]
        public Customer Customer {
            get { return PropertyMetadata.Customer.GetValue(this); }
            set { PropertyMetadata.Customer.SetValue(this, value); }
        }

        /// <summary>
        /// Employee mirrors Customer: settable, hidden, serialized by reference, and paired with
        /// the EmployeeID descriptor through its sixth argument.
        /// </summary>
        [DataMember]
        [Bindable(false)]
        [Display(AutoGenerateField=false, Name="Employee")]
        public Employee Employee {
            get { return PropertyMetadata.Employee.GetValue(this); }
            set { PropertyMetadata.Employee.SetValue(this, value); }
        }

        /// <summary>
        /// Order_Details has only a getter, so callers cannot replace the list. They work with the
        /// RelatedEntityList the descriptor returns for this instance.
        /// </summary>
        [DataMember]
        [Bindable(false)]
        [Display(AutoGenerateField=false, Name="Order_Details")]
        public RelatedEntityList<Order_Detail> Order_Details {
            get { return PropertyMetadata.Order_Details.GetValue(this); }
        }

    #endregion
    }
}
