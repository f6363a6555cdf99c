/*
 * Defines the Product entity of the NorthwindIBEntities source. It is built the same way as Order:
 * static descriptors in PropertyMetadata do the reading and writing, accessors pass `this` to
 * them, and EntityPropertyNames plus PathFor give constant and lambda-based ways to name
 * properties. Product declares scalar columns, one single-valued navigation (Supplier) and one
 * list navigation (Order_Details). Attributes set the key, which fields generated UI shows and
 * binds, and the length and required checks.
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
    /// IsReference=true lets products appear in cyclic or shared graphs, for example reached
    /// through several Order_Detail rows, without being serialized more than once.
    /// </summary>
    [DataSourceKeyName("NorthwindIBEntities")]
    [DefaultEntitySetName("NorthwindIBEntities.Products")]
    [DataContract(IsReference=true)]
    public class Product : Entity {
        /// <summary>
        /// One shared descriptor per property. The first argument of each must match the accessor
        /// name and the EntityPropertyNames constant.
        /// </summary>
        public class PropertyMetadata {
            /// <summary>
            /// The second argument is false only for ProductID, ProductName and Discontinued. These
            /// are exactly the three properties that carry a required check. ProductID alone also
            /// has true third and fifth arguments, matching its [Key] attribute.
            /// </summary>
            public readonly static DataEntityProperty<Product, Int32> ProductID = new DataEntityProperty<Product, Int32>("ProductID", false, true, ConcurrencyStrategy.None, true, null, true);
            public readonly static DataEntityProperty<Product, String> ProductName = new DataEntityProperty<Product, String>("ProductName", false, false, ConcurrencyStrategy.None, false, null, true);
            /// <summary>
            /// SupplierID's sixth argument names the Supplier navigation below. CategoryID passes
            /// null because this class declares no Category navigation.
            /// </summary>
            public readonly static DataEntityProperty<Product, Nullable<Int32>> SupplierID = new DataEntityProperty<Product, Nullable<Int32>>("SupplierID", true, false, ConcurrencyStrategy.None, false, "Supplier", true);
            public readonly static DataEntityProperty<Product, Nullable<Int32>> CategoryID = new DataEntityProperty<Product, Nullable<Int32>>("CategoryID", true, false, ConcurrencyStrategy.None, false, null, true);
            public readonly static DataEntityProperty<Product, String> QuantityPerUnit = new DataEntityProperty<Product, String>("QuantityPerUnit", true, false, ConcurrencyStrategy.None, false, null, true);
            public readonly static DataEntityProperty<Product, Nullable<Decimal>> UnitPrice = new DataEntityProperty<Product, Nullable<Decimal>>("UnitPrice", true, false, ConcurrencyStrategy.None, false, null, true);
            public readonly static DataEntityProperty<Product, Nullable<Int16>> UnitsInStock = new DataEntityProperty<Product, Nullable<Int16>>("UnitsInStock", true, false, ConcurrencyStrategy.None, false, null, true);
            public readonly static DataEntityProperty<Product, Nullable<Int16>> UnitsOnOrder = new DataEntityProperty<Product, Nullable<Int16>>("UnitsOnOrder", true, false, ConcurrencyStrategy.None, false, null, true);
            public readonly static DataEntityProperty<Product, Nullable<Int16>> ReorderLevel = new DataEntityProperty<Product, Nullable<Int16>>("ReorderLevel", true, false, ConcurrencyStrategy.None, false, null, true);
            public readonly static DataEntityProperty<Product, Boolean> Discontinued = new DataEntityProperty<Product, Boolean>("Discontinued", false, false, ConcurrencyStrategy.None, false, null, true);
            /// <summary>
            /// The list navigation passes ToRole1 and the scalar Supplier navigation passes
            /// ToRole2, the same split as in Order.
            /// </summary>
            public readonly static NavigationListEntityProperty<Product, Order_Detail> Order_Details = new NavigationListEntityProperty<Product, Order_Detail>("Order_Details", true, "FK_Order_Details_Products", QueryDirection.ToRole1, false, true);
            public readonly static NavigationScalarEntityProperty<Product, Supplier> Supplier = new NavigationScalarEntityProperty<Product, Supplier>("Supplier", true, "FK_Products_Suppliers", QueryDirection.ToRole2, true);
        }

        /// <summary>
        /// The constants must stay equal to the property names. Inheriting the base names class
        /// keeps Entity-level names reachable through Product.EntityPropertyNames.
        /// </summary>
        public class EntityPropertyNames : Entity.EntityPropertyNames {
            public const String ProductID = "ProductID";
            public const String ProductName = "ProductName";
            public const String SupplierID = "SupplierID";
            public const String CategoryID = "CategoryID";
            public const String QuantityPerUnit = "QuantityPerUnit";
            public const String UnitPrice = "UnitPrice";
            public const String UnitsInStock = "UnitsInStock";
            public const String UnitsOnOrder = "UnitsOnOrder";
            public const String ReorderLevel = "ReorderLevel";
            public const String Discontinued = "Discontinued";
            public const String Order_Details = "Order_Details";
            public const String Supplier = "Supplier";
        }

        /// <summary>
        /// Typed to Product, so p =&gt; p.UnitPrice is checked at compile time. The string itself
        /// comes from PropertyPath.For.
        /// </summary>
        public static string PathFor(Expression<Func<Product, object>> expr) {
            return PropertyPath.For(expr);
        }

    #region Property Definitions

        /// <summary>
        /// [Key] plus the RequiredValueVerifier mark ProductID as the identity. It is bindable
        /// two-way and shown in generated UI.
        /// </summary>
        [Editable(true), Bindable(true, BindingDirection.TwoWay), DataMember, RequiredValueVerifier(ErrorMessageResourceName="Product_ProductID")]
        [Key]
        [Display(AutoGenerateField=true, Name="ProductID")]
        public Int32 ProductID {
            // As in Order, the getter and setter go through the shared descriptor with this
            // instance, and there is no backing field.
            get { return PropertyMetadata.ProductID.GetValue(this); }
            set { PropertyMetadata.ProductID.SetValue(this, value); }
        }

        /// <summary>
        /// ProductName is the only StringLengthVerifier in these classes with IsRequired=true. A
        /// null name fails, as does one longer than 40 characters.
        /// </summary>
        [Editable(true), Bindable(true, BindingDirection.TwoWay), DataMember, StringLengthVerifier(MaxValue=40, IsRequired=true, ErrorMessageResourceName="Product_ProductName")]
        [Display(AutoGenerateField=true, Name="ProductName")]
        public String ProductName {
            get { return PropertyMetadata.ProductName.GetValue(this); }
            set { PropertyMetadata.ProductName.SetValue(this, value); }
        }

        /// <summary>
        /// SupplierID is hidden and not bindable, like Order's foreign-key ids, and has no
        /// verifier, so null is accepted.
        /// </summary>
        [Editable(true), DataMember]
        [Display(AutoGenerateField=false, Name="SupplierID")]
        [Bindable(false)]
        public Nullable<Int32> SupplierID {
            get { return PropertyMetadata.SupplierID.GetValue(this); }
            set { PropertyMetadata.SupplierID.SetValue(this, value); }
        }

        /// <summary>
        /// CategoryID has no navigation partner, so it stays bindable and visible in generated UI,
        /// unlike SupplierID.
        /// </summary>
        [Editable(true), DataMember]
        [Bindable(true, BindingDirection.TwoWay)]
        [Display(AutoGenerateField=true, Name="CategoryID")]
        public Nullable<Int32> CategoryID {
            get { return PropertyMetadata.CategoryID.GetValue(this); }
            set { PropertyMetadata.CategoryID.SetValue(this, value); }
        }

        /// <summary>
        /// QuantityPerUnit is optional and capped at 20 characters.
        /// </summary>
        [Editable(true), DataMember, StringLengthVerifier(MaxValue=20, IsRequired=false, ErrorMessageResourceName="Product_QuantityPerUnit")]
        [Bindable(true, BindingDirection.TwoWay)]
        [Display(AutoGenerateField=true, Name="QuantityPerUnit")]
        public String QuantityPerUnit {
            get { return PropertyMetadata.QuantityPerUnit.GetValue(this); }
            set { PropertyMetadata.QuantityPerUnit.SetValue(this, value); }
        }

        /// <summary>
        /// UnitPrice is a nullable Decimal with no verifier attribute.
        /// </summary>
        [Editable(true), DataMember]
        [Bindable(true, BindingDirection.TwoWay)]
        [Display(AutoGenerateField=true, Name="UnitPrice")]
        public Nullable<Decimal> UnitPrice {
            get { return PropertyMetadata.UnitPrice.GetValue(this); }
            set { PropertyMetadata.UnitPrice.SetValue(this, value); }
        }

        /// <summary>
        /// The stock and reorder counts are nullable Int16, so a stored value must lie between
        /// -32768 and 32767. Assigning a larger int needs an explicit cast, which overflows or
        /// throws depending on the checked context.
        /// </summary>
        [Editable(true), DataMember]
        [Bindable(true, BindingDirection.TwoWay)]
        [Display(AutoGenerateField=true, Name="UnitsInStock")]
        public Nullable<Int16> UnitsInStock {
            get { return PropertyMetadata.UnitsInStock.GetValue(this); }
            set { PropertyMetadata.UnitsInStock.SetValue(this, value); }
        }

        [Editable(true), DataMember]
        [Bindable(true, BindingDirection.TwoWay)]
        [Display(AutoGenerateField=true, Name="UnitsOnOrder")]
        public Nullable<Int16> UnitsOnOrder {
            get { return PropertyMetadata.UnitsOnOrder.GetValue(this); }
            set { PropertyMetadata.UnitsOnOrder.SetValue(this, value); }
        }

        [Editable(true), DataMember]
        [Bindable(true, BindingDirection.TwoWay)]
        [Display(AutoGenerateField=true, Name="ReorderLevel")]
        public Nullable<Int16> ReorderLevel {
            get { return PropertyMetadata.ReorderLevel.GetValue(this); }
            set { PropertyMetadata.ReorderLevel.SetValue(this, value); }
        }

        /// <summary>
        /// Discontinued is a non-nullable Boolean with a RequiredValueVerifier, and its descriptor
        /// passes false as the second argument, the same pattern as the other two required
        /// properties.
        /// </summary>
        [Editable(true), DataMember, RequiredValueVerifier(ErrorMessageResourceName="Product_Discontinued")]
        [Bindable(true, BindingDirection.TwoWay)]
        [Display(AutoGenerateField=true, Name="Discontinued")]
        public Boolean Discontinued {
            get { return PropertyMetadata.Discontinued.GetValue(this); }
            set { PropertyMetadata.Discontinued.SetValue(this, value); }
        }

        /// <summary>
        /// Order_Details is getter-only, so its contents are changed through the returned
        /// RelatedEntityList and never by assignment.
        /// </summary>
        [DataMember]
        [Bindable(false)]
        [Display(AutoGenerateField=false, Name="Order_Details")]
        public RelatedEntityList<Order_Detail> Order_Details {
            get { return PropertyMetadata.Order_Details.GetValue(this); }
        }

        /// <summary>
        /// Supplier is settable, hidden from generated UI, and linked by name from the SupplierID
        /// descriptor.
        /// </summary>
        [DataMember]
        [Bindable(false)]
        [Display(AutoGenerateField=false, Name="Supplier")]
        public Supplier Supplier {
            get { return PropertyMetadata.Supplier.GetValue(this); }
            set { PropertyMetadata.Supplier.SetValue(this, value); }
        }

    #endregion
    }
}
