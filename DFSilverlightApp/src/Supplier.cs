/*
 * Defines the Supplier entity for the FensaFen entity model: company and contact text fields, an
 * integer key, and the list of products this supplier provides. No property has a backing field;
 * each getter and setter passes the instance to a static descriptor in the nested PropertyMetadata
 * class. Attributes on each property supply the serialization contract (DataMember), UI hints
 * (Display, Bindable, Editable) and validation limits (the verifier attributes). DataContract with
 * IsReference=true makes the serializer keep object identity, so a supplier and its products can
 * refer to each other without being duplicated. EntityPropertyNames repeats every property name as
 * a string constant.
 */
using System.Runtime.Serialization;
using FensaFen.Core;
using FensaFen.EntityModel;
using FensaFen.Validation;
using System;
using System.ComponentModel;
using System.Linq;
using System.Linq.Expressions;
using System.ComponentModel.DataAnnotations;
namespace DevForceSilverlightApp {
    /// <summary>
    /// The Supplier entity type
    /// </summary>
    [DataSourceKeyName("NorthwindIBEntities")]
    [DataContract(IsReference=true)]
    [DefaultEntitySetName("NorthwindIBEntities.Suppliers")]
    public class Supplier: Entity {
        /// <summary>
        /// Turns a lambda such as s =&gt; s.City into a property path string through
        /// PropertyPath.For, so callers can name a property without a string literal that would go
        /// stale if the property were renamed.
        /// </summary>
        public static string PathFor(Expression<Func<Supplier, object>> expr) { return PropertyPath.For(expr); }

        #region Scalar Properties

        /// <summary>
        /// Primary key, marked by KeyAttribute; RequiredValueVerifier demands a value and reports
        /// failures under the resource name Supplier_SupplierID.
        /// </summary>
        [DataMember, EditableAttribute(true), DisplayAttribute(Name="SupplierID", AutoGenerateField=true), BindableAttribute(true, BindingDirection.TwoWay)]
        [KeyAttribute]
        [RequiredValueVerifier(ErrorMessageResourceName="Supplier_SupplierID")]
        
        public Int32 SupplierID {
          // Like every scalar property below, these accessors keep no state of their own and
          // delegate to the matching static descriptor in PropertyMetadata, passing this as the
          // instance; a new property needs both a descriptor and such an accessor pair.
          get => PropertyMetadata.SupplierID.GetValue(this);
          set => PropertyMetadata.SupplierID.SetValue(this, value);
        }

        /// <summary>
        /// The only string field whose verifier sets IsRequired=true, so a company name must be
        /// present and at most 40 characters long.
        /// </summary>
        [DataMember, EditableAttribute(true), DisplayAttribute(Name="CompanyName", AutoGenerateField=true), BindableAttribute(true, BindingDirection.TwoWay)]
        [StringLengthVerifier(MaxValue=40,IsRequired=true, ErrorMessageResourceName="Supplier_CompanyName")]
        
        public String CompanyName {
          get => PropertyMetadata.CompanyName.GetValue(this);
          set => PropertyMetadata.CompanyName.SetValue(this, value);
        }

        /// <summary>
        /// Optional text limited to 30 characters; the same verifier pattern, with different
        /// MaxValue limits, repeats for the remaining contact and address fields, each with its own
        /// ErrorMessageResourceName.
        /// </summary>
        [DataMember, EditableAttribute(true), DisplayAttribute(Name="ContactName", AutoGenerateField=true), BindableAttribute(true, BindingDirection.TwoWay)]
        [StringLengthVerifier(MaxValue=30,IsRequired=false, ErrorMessageResourceName="Supplier_ContactName")]
        
        public String ContactName {
          get => PropertyMetadata.ContactName.GetValue(this);
          set => PropertyMetadata.ContactName.SetValue(this, value);
        }

        [DataMember, EditableAttribute(true), DisplayAttribute(Name="ContactTitle", AutoGenerateField=true), BindableAttribute(true, BindingDirection.TwoWay)]
        [StringLengthVerifier(MaxValue=30,IsRequired=false, ErrorMessageResourceName="Supplier_ContactTitle")]
        
        public String ContactTitle {
          get => PropertyMetadata.ContactTitle.GetValue(this);
          set => PropertyMetadata.ContactTitle.SetValue(this, value);
        }

        [DataMember, EditableAttribute(true), DisplayAttribute(Name="Address", AutoGenerateField=true), BindableAttribute(true, BindingDirection.TwoWay)]
        [StringLengthVerifier(MaxValue=60,IsRequired=false, ErrorMessageResourceName="Supplier_Address")]
        
        public String Address {
          get => PropertyMetadata.Address.GetValue(this);
          set => PropertyMetadata.Address.SetValue(this, value);
        }

        [DataMember, EditableAttribute(true), DisplayAttribute(Name="City", AutoGenerateField=true), BindableAttribute(true, BindingDirection.TwoWay)]
        [StringLengthVerifier(MaxValue=15,IsRequired=false, ErrorMessageResourceName="Supplier_City")]
        
        public String City {
          get => PropertyMetadata.City.GetValue(this);
          set => PropertyMetadata.City.SetValue(this, value);
        }

        [DataMember, EditableAttribute(true), DisplayAttribute(Name="Region", AutoGenerateField=true), BindableAttribute(true, BindingDirection.TwoWay)]
        [StringLengthVerifier(MaxValue=15,IsRequired=false, ErrorMessageResourceName="Supplier_Region")]
        
        public String Region {
          get => PropertyMetadata.Region.GetValue(this);
          set => PropertyMetadata.Region.SetValue(this, value);
        }

        /// <summary>
        /// Held as a string of at most 10 characters rather than a number, so codes with letters or
        /// leading zeros are kept as entered.
        /// </summary>
        [DataMember, EditableAttribute(true), DisplayAttribute(Name="PostalCode", AutoGenerateField=true), BindableAttribute(true, BindingDirection.TwoWay)]
        [StringLengthVerifier(MaxValue=10,IsRequired=false, ErrorMessageResourceName="Supplier_PostalCode")]
        
        public String PostalCode {
          get => PropertyMetadata.PostalCode.GetValue(this);
          set => PropertyMetadata.PostalCode.SetValue(this, value);
        }

        [DataMember, EditableAttribute(true), DisplayAttribute(Name="Country", AutoGenerateField=true), BindableAttribute(true, BindingDirection.TwoWay)]
        [StringLengthVerifier(MaxValue=15,IsRequired=false, ErrorMessageResourceName="Supplier_Country")]
        
        public String Country {
          get => PropertyMetadata.Country.GetValue(this);
          set => PropertyMetadata.Country.SetValue(this, value);
        }

        [DataMember, EditableAttribute(true), DisplayAttribute(Name="Phone", AutoGenerateField=true), BindableAttribute(true, BindingDirection.TwoWay)]
        [StringLengthVerifier(MaxValue=24,IsRequired=false, ErrorMessageResourceName="Supplier_Phone")]
        
        public String Phone {
          get => PropertyMetadata.Phone.GetValue(this);
          set => PropertyMetadata.Phone.SetValue(this, value);
        }

        [DataMember, EditableAttribute(true), DisplayAttribute(Name="Fax", AutoGenerateField=true), BindableAttribute(true, BindingDirection.TwoWay)]
        [StringLengthVerifier(MaxValue=24,IsRequired=false, ErrorMessageResourceName="Supplier_Fax")]
        
        public String Fax {
          get => PropertyMetadata.Fax.GetValue(this);
          set => PropertyMetadata.Fax.SetValue(this, value);
        }

        /// <summary>
        /// Unlike the other strings, HomePage carries no StringLengthVerifier, so its attributes
        /// impose no length or required check.
        /// </summary>
        [DataMember, EditableAttribute(true), DisplayAttribute(Name="HomePage", AutoGenerateField=true), BindableAttribute(true, BindingDirection.TwoWay)]
        
        public String HomePage {
          get => PropertyMetadata.HomePage.GetValue(this);
          set => PropertyMetadata.HomePage.SetValue(this, value);
        }
        #endregion Scalar Properties


        #region Navigation Properties

        /// <summary>
        /// Products linked to this supplier; BindableAttribute(false) and AutoGenerateField=false
        /// keep the list out of generated UI fields, while DataMember still includes it in the
        /// serialized contract.
        /// </summary>
        [DataMember, BindableAttribute(false), DisplayAttribute(Name="Products", AutoGenerateField=false) ]
        public RelatedEntityList<Product> Products {
          // There is no setter, so the list reference itself cannot be replaced through this
          // property; changes go through the returned RelatedEntityList.
          get => PropertyMetadata.Products.GetValue(this);
        }
        #endregion Navigation Properties

        /// <summary>
        /// Entity member metadata.
        /// </summary>
        public class PropertyMetadata {
          #region Data Member Properties

          /// <summary>
          /// Descriptors are static and readonly, shared by every Supplier instance, and each
          /// string argument equals its property name. SupplierID is the only descriptor with true
          /// in the third and fifth positions, and it backs the property marked KeyAttribute.
          /// </summary>
          public static readonly DataEntityProperty<Supplier, Int32> SupplierID = new DataEntityProperty<Supplier, Int32>("SupplierID", false, true, ConcurrencyStrategy.None, true,null, true);

          /// <summary>
          /// CompanyName passes false as its second argument where the optional strings pass true,
          /// lining up with IsRequired=true on its verifier.
          /// </summary>
          public static readonly DataEntityProperty<Supplier, String> CompanyName = new DataEntityProperty<Supplier, String>("CompanyName", false, false, ConcurrencyStrategy.None, false,null, true);

          public static readonly DataEntityProperty<Supplier, String> ContactName = new DataEntityProperty<Supplier, String>("ContactName", true, false, ConcurrencyStrategy.None, false,null, true);

          public static readonly DataEntityProperty<Supplier, String> ContactTitle = new DataEntityProperty<Supplier, String>("ContactTitle", true, false, ConcurrencyStrategy.None, false,null, true);

          public static readonly DataEntityProperty<Supplier, String> Address = new DataEntityProperty<Supplier, String>("Address", true, false, ConcurrencyStrategy.None, false,null, true);

          public static readonly DataEntityProperty<Supplier, String> City = new DataEntityProperty<Supplier, String>("City", true, false, ConcurrencyStrategy.None, false,null, true);

          public static readonly DataEntityProperty<Supplier, String> Region = new DataEntityProperty<Supplier, String>("Region", true, false, ConcurrencyStrategy.None, false,null, true);

          public static readonly DataEntityProperty<Supplier, String> PostalCode = new DataEntityProperty<Supplier, String>("PostalCode", true, false, ConcurrencyStrategy.None, false,null, true);

          public static readonly DataEntityProperty<Supplier, String> Country = new DataEntityProperty<Supplier, String>("Country", true, false, ConcurrencyStrategy.None, false,null, true);

          public static readonly DataEntityProperty<Supplier, String> Phone = new DataEntityProperty<Supplier, String>("Phone", true, false, ConcurrencyStrategy.None, false,null, true);

          public static readonly DataEntityProperty<Supplier, String> Fax = new DataEntityProperty<Supplier, String>("Fax", true, false, ConcurrencyStrategy.None, false,null, true);

          /// <summary>
          /// Same arguments as the other optional strings, even though the HomePage property has no
          /// length verifier.
          /// </summary>
          public static readonly DataEntityProperty<Supplier, String> HomePage = new DataEntityProperty<Supplier, String>("HomePage", true, false, ConcurrencyStrategy.None, false,null, true);
          #endregion Data Member Properties

          #region Navigation Properties

          /// <summary>
          /// Names the FK_Products_Suppliers relation declared in EntityRelations, where
          /// Product.SupplierID refers to Supplier.SupplierID, many products to one supplier, with
          /// Product listed first; this descriptor queries in direction ToRole1. The link is by
          /// name only, so renaming the relation means changing this string too.
          /// </summary>
          public static readonly NavigationListEntityProperty<Supplier, Product> Products = new NavigationListEntityProperty<Supplier, Product>("Products", true, "FK_Products_Suppliers", QueryDirection.ToRole1, false, true);
          #endregion Navigation Properties
        }
        /// <summary>
        /// Entity property names.
        /// </summary>
        public new class EntityPropertyNames : Entity.EntityPropertyNames {
          #region Scalar Properties
          /// <summary>
          /// Declared with new, like the nested class itself, to hide any same-named member
          /// inherited from Entity.EntityPropertyNames; each value equals both the C# property name
          /// and its DisplayAttribute Name.
          /// </summary>
          new public const string SupplierID = "SupplierID";
          new public const string CompanyName = "CompanyName";
          new public const string ContactName = "ContactName";
          new public const string ContactTitle = "ContactTitle";
          new public const string Address = "Address";
          new public const string City = "City";
          new public const string Region = "Region";
          new public const string PostalCode = "PostalCode";
          new public const string Country = "Country";
          new public const string Phone = "Phone";
          new public const string Fax = "Fax";
          new public const string HomePage = "HomePage";
          #endregion Scalar Properties

          #region Navigation Properties
          /// <summary>
          /// Navigation property name, kept with the scalar names so code can refer to the Products
          /// list by string as well.
          /// </summary>
          new public const string Products = "Products";
          #endregion Navigation Properties

        }
    }
}
