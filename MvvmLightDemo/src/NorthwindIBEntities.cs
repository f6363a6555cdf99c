using System;
using System.ComponentModel;
using System.Linq.Expressions;
using FensaFen.Core;
using FensaFen.EntityModel;

using System.Reflection;
using System.Runtime.Serialization;
using System.ComponentModel.DataAnnotations;
using FensaFen.Validation;

namespace MvvmLightDemo {
    /// <summary>
    /// Defines the <see cref="NorthwindIBEntities"/> EntityManager. This class provides a number of extensions to
    /// the <see cref="EntityManager"/> object; primarily, a number of properties that represent
    /// all the available top-level queries.
    /// </summary>
    public class NorthwindIBEntities : EntityManager {

        /// <summary>
        /// Static constructor that will be executed once before the first time any instance of <see cref="NorthwindIBEntities" />
        /// is constructed.
        /// </summary>
        static NorthwindIBEntities() {
            // Resolve all entity relationships of the assembly where the entities are defined.
            EntityRelation.InitializeEntityRelations(Assembly.GetExecutingAssembly());
        }
        #region Constructors

        /// <summary>
		/// Initializes a new instance of the <see cref="NorthwindIBEntities"/> class.
		/// </summary>
		/// <param name="shouldConnect">If true, connect to the entity server.</param>
		/// <param name="dataSourceExtension">Data source extension to use.</param>
		/// <param name="entityServiceOption">Service option to use (remote, local or default).</param>
		/// <param name="compositionContextName">Name of the composition context.</param>
		public NorthwindIBEntities(bool shouldConnect = true, string dataSourceExtension = null,
			EntityServiceOption entityServiceOption = EntityServiceOption.UseDefaultService, string compositionContextName = null)
			: base(shouldConnect, dataSourceExtension, entityServiceOption, compositionContextName) { }

	/// <summary>
	/// Initializes a new instance of the <see cref="NorthwindIBEntities"/> class.
	/// </summary>
		/// <param name="entityManagerContext">Allows setting properties on the underlying <see cref="EntityManager"/> object.</param>
		public NorthwindIBEntities(EntityManagerContext entityManagerContext) : base(entityManagerContext) { }
	
	/// <summary>
	/// Initializes a new instance of the <see cref="NorthwindIBEntities"/> class.
	/// </summary>
		/// <param name="entityManager">The entity manager to 'wrap'.</param>
		/// <param name="shouldConnect">If true, connect to the entity server.</param>
		/// <param name="dataSourceExtension">Data source extension to use.</param>
		/// <param name="entityServiceOption">Service option to use (remote, local or default).</param>
		/// <param name="compositionContextName">Name of the composition context.</param>
		public NorthwindIBEntities(EntityManager entityManager, bool shouldConnect, string dataSourceExtension = null,
			EntityServiceOption entityServiceOption = EntityServiceOption.UseDefaultService, string compositionContextName = null)
			: base(entityManager, shouldConnect, dataSourceExtension, entityServiceOption, compositionContextName) { }

	/// <summary>
	/// Initializes a new instance of the <see cref="NorthwindIBEntities"/> class.
	/// </summary>
	/// <remarks>
		/// Warning: this constructor does not call <see cref="EntityManager.Connect"/>, you must call it if necessary.
		/// </remarks>
		/// <param name="entityManager">The entity manager to 'wrap'.</param>
		/// <param name="entityManagerContext">Allows setting properties on the underlying <see cref="EntityManager"/> object.</param>
		public NorthwindIBEntities(EntityManager entityManager, EntityManagerContext entityManagerContext = null)
			: base(entityManager, entityManagerContext) { }

        #endregion

        /// <summary>
        /// Gets an <see cref="EntityQuery" /> representing the 'Customers' query.
        /// </summary>
        public EntityQuery<Customer> Customers {
            // A new query object is returned on every read, so composing one (for example adding
            // OrderBy) does not affect later reads.
            get { return new EntityQuery<Customer>("Customers", this); }
        }

        /// <summary>
        /// Gets an <see cref="EntityQuery" /> representing the 'Orders' query.
        /// </summary>
        public EntityQuery<Order> Orders {
            // A new query object is returned on every read, like Customers.
            get { return new EntityQuery<Order>("Orders", this); }
        }
    }

    /// <summary>
    /// The <see cref="Customer"/> entity type.
    /// </summary>
    [DataContract(IsReference = true)]
	[DataSourceKeyName("NorthwindIBEntities")]
	[DefaultEntitySetName("NorthwindIBEntities.Customers")]
	public class Customer : Entity {

		/// <summary>
		/// Gets a collection containing metadata for the <see cref="Customer"/> entity type.
		/// </summary>
		public class PropertyMetadata {
			/// <summary>
			/// CustomerID is the only property here marked as key, matching the Key attribute on
			/// the CustomerID property.
			/// </summary>
			public static readonly DataEntityProperty<Customer, Guid> CustomerID = new DataEntityProperty<Customer, Guid>("CustomerID", false, true, ConcurrencyStrategy.None, false, null, true);
			/// <summary>
			/// CustomerID_OLD is a separate string column, limited below to 5 characters, and is
			/// not part of the key.
			/// </summary>
			public static readonly DataEntityProperty<Customer, String> CustomerID_OLD = new DataEntityProperty<Customer, String>("CustomerID_OLD", true, false, ConcurrencyStrategy.None, false, null, true);
			/// <summary>
			/// CompanyName is the one string declared non-nullable here, matching its required
			/// length verifier.
			/// </summary>
			public static readonly DataEntityProperty<Customer, String> CompanyName = new DataEntityProperty<Customer, String>("CompanyName", false, false, ConcurrencyStrategy.None, false, null, true);
			public static readonly DataEntityProperty<Customer, String> ContactName = new DataEntityProperty<Customer, String>("ContactName", true, false, ConcurrencyStrategy.None, false, null, true);
			public static readonly DataEntityProperty<Customer, String> ContactTitle = new DataEntityProperty<Customer, String>("ContactTitle", true, false, ConcurrencyStrategy.None, false, null, true);
			public static readonly DataEntityProperty<Customer, String> Address = new DataEntityProperty<Customer, String>("Address", true, false, ConcurrencyStrategy.None, false, null, true);
			public static readonly DataEntityProperty<Customer, String> City = new DataEntityProperty<Customer, String>("City", true, false, ConcurrencyStrategy.None, false, null, true);
			public static readonly DataEntityProperty<Customer, String> Region = new DataEntityProperty<Customer, String>("Region", true, false, ConcurrencyStrategy.None, false, null, true);
			public static readonly DataEntityProperty<Customer, String> PostalCode = new DataEntityProperty<Customer, String>("PostalCode", true, false, ConcurrencyStrategy.None, false, null, true);
			public static readonly DataEntityProperty<Customer, String> Country = new DataEntityProperty<Customer, String>("Country", true, false, ConcurrencyStrategy.None, false, null, true);
			public static readonly DataEntityProperty<Customer, String> Phone = new DataEntityProperty<Customer, String>("Phone", true, false, ConcurrencyStrategy.None, false, null, true);
			public static readonly DataEntityProperty<Customer, String> Fax = new DataEntityProperty<Customer, String>("Fax", true, false, ConcurrencyStrategy.None, false, null, true);
			/// <summary>
			/// RowVersion is a nullable int with ConcurrencyStrategy.None, so it plays no part in
			/// concurrency checks as declared.
			/// </summary>
			public static readonly DataEntityProperty<Customer, Int32?> RowVersion = new DataEntityProperty<Customer, Int32?>("RowVersion", true, false, ConcurrencyStrategy.None, false, null, true);
			/// <summary>
			/// Orders are reached through the FK_Order_Customer relation, so the Order side must
			/// hold the customer reference.
			/// </summary>
			public static readonly NavigationListEntityProperty<Customer, Order> Orders = new NavigationListEntityProperty<Customer, Order>("Orders", true, "FK_Order_Customer", QueryDirection.ToRole1, false, true);
		}

		/// <summary>
		/// Lists the string constants for each property for the <see cref="Customer"/> entity type.
		/// </summary>
		public new class EntityPropertyNames : Entity.EntityPropertyNames {
			/// <summary>
			/// These strings must match the names passed to PropertyMetadata and the interceptor
			/// attributes.
			/// </summary>
			public const string CustomerID = "CustomerID";
			public const string CustomerID_OLD = "CustomerID_OLD";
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
			public const string RowVersion = "RowVersion";
			public const string Orders = "Orders";
		}

		#region PropertyPath methods and fields

		/// <summary>
		/// Creates a PropertyPath for the specified "property expression".
		/// </summary>
		/// <remarks>
		/// Note that many property path methods support the same expression pattern.
		/// When passing a property expression to a property path method you may omit the parameter
		/// of the lambda expression.
		/// </remarks>
		/// <param name="expr">
		/// Expression containing the property path. For example: <code>c => c.Purchases.WithFilter(p => p.Date &lt;= DateTime.Now).WithOrderBy(p => p.Amount)</code>
		/// <para>
		/// Value may be partial path or null.
		/// </para>
		/// </param>
		/// <returns>Property path as a string, e.g. Purchases.WithFilter("Date &lt;= Dts'1900-01-01'").WithOrderBy("Amount")</returns>
		public static string PathFor(Expression<Func<Customer, object>> expr) {
			// Turns a lambda into a path string, e.g. c => c.Orders becomes "Orders".
			return PropertyPath.For(expr);
		}
		#endregion

		#region Property CustomerID

		/// <summary>
		/// The Guid key is required; design customers get one from Guid.NewGuid.
		/// </summary>
		[Display(Name="CustomerID", AutoGenerateField = true)]
		[Bindable(true, BindingDirection.TwoWay), Editable(true), Key]
		[DataMember]
		[RequiredValueVerifier(ErrorMessageResourceName = "Customer_CustomerID")]
		public System.Guid CustomerID {
			get { return Customer.PropertyMetadata.CustomerID.GetValue(this); }
			set { Customer.PropertyMetadata.CustomerID.SetValue(this, value); }
		}
		#endregion

		#region Property CustomerID_OLD

		[Display(Name="CustomerID_OLD", AutoGenerateField = true)]
		[Bindable(true, BindingDirection.TwoWay), Editable(true)]
		[DataMember]
		[StringLengthVerifier(IsRequired=false, MaxValue=5, ErrorMessageResourceName = "Customer_CustomerID_OLD")]
		public System.String CustomerID_OLD {
			get { return Customer.PropertyMetadata.CustomerID_OLD.GetValue(this); }
			set { Customer.PropertyMetadata.CustomerID_OLD.SetValue(this, value); }
		}
		#endregion

		#region Property CompanyName

		/// <summary>
		/// CompanyName is required and limited to 40 characters.
		/// </summary>
		[Display(Name="CompanyName", AutoGenerateField = true)]
		[Bindable(true, BindingDirection.TwoWay), Editable(true)]
		[DataMember]
		[StringLengthVerifier(IsRequired=true, MaxValue=40, ErrorMessageResourceName = "Customer_CompanyName")]
		public System.String CompanyName {
			// Reads go through the AfterGet interceptor below, so callers always see an uppercase
			// name.
			get { return Customer.PropertyMetadata.CompanyName.GetValue(this); }
			set { Customer.PropertyMetadata.CompanyName.SetValue(this, value); }
		}
		#endregion

		#region Property ContactName

		[Display(Name="ContactName", AutoGenerateField = true)]
		[Bindable(true, BindingDirection.TwoWay), Editable(true)]
		[DataMember]
		[StringLengthVerifier(IsRequired=false, MaxValue=30, ErrorMessageResourceName = "Customer_ContactName")]
		public System.String ContactName {
			get { return Customer.PropertyMetadata.ContactName.GetValue(this); }
			set { Customer.PropertyMetadata.ContactName.SetValue(this, value); }
		}
		#endregion

		#region Property ContactTitle

		[Display(Name="ContactTitle", AutoGenerateField = true)]
		[Bindable(true, BindingDirection.TwoWay), Editable(true)]
		[DataMember]
		[StringLengthVerifier(IsRequired=false, MaxValue=30, ErrorMessageResourceName = "Customer_ContactTitle")]
		public System.String ContactTitle {
			get { return Customer.PropertyMetadata.ContactTitle.GetValue(this); }
			set { Customer.PropertyMetadata.ContactTitle.SetValue(this, value); }
		}
		#endregion

		#region Property Address

		[Display(Name="Address", AutoGenerateField = true)]
		[Bindable(true, BindingDirection.TwoWay), Editable(true)]
		[DataMember]
		[StringLengthVerifier(IsRequired=false, MaxValue=60, ErrorMessageResourceName = "Customer_Address")]
		public System.String Address {
			get { return Customer.PropertyMetadata.Address.GetValue(this); }
			set { Customer.PropertyMetadata.Address.SetValue(this, value); }
		}
		#endregion

		#region Property City

		/// <summary>
		/// City, Region and Country are each limited to 15 characters.
		/// </summary>
		[Display(Name="City", AutoGenerateField = true)]
		[Bindable(true, BindingDirection.TwoWay), Editable(true)]
		[DataMember]
		[StringLengthVerifier(IsRequired=false, MaxValue=15, ErrorMessageResourceName = "Customer_City")]
		public System.String City {
			get { return Customer.PropertyMetadata.City.GetValue(this); }
			set { Customer.PropertyMetadata.City.SetValue(this, value); }
		}
		#endregion

		#region Property Region

		[Display(Name="Region", AutoGenerateField = true)]
		[Bindable(true, BindingDirection.TwoWay), Editable(true)]
		[DataMember]
		[StringLengthVerifier(IsRequired=false, MaxValue=15, ErrorMessageResourceName = "Customer_Region")]
		public System.String Region {
			get { return Customer.PropertyMetadata.Region.GetValue(this); }
			set { Customer.PropertyMetadata.Region.SetValue(this, value); }
		}
		#endregion

		#region Property PostalCode

		[Display(Name="PostalCode", AutoGenerateField = true)]
		[Bindable(true, BindingDirection.TwoWay), Editable(true)]
		[DataMember]
		[StringLengthVerifier(IsRequired=false, MaxValue=10, ErrorMessageResourceName = "Customer_PostalCode")]
		public System.String PostalCode {
			get { return Customer.PropertyMetadata.PostalCode.GetValue(this); }
			set { Customer.PropertyMetadata.PostalCode.SetValue(this, value); }
		}
		#endregion

		#region Property Country

		[Display(Name="Country", AutoGenerateField = true)]
		[Bindable(true, BindingDirection.TwoWay), Editable(true)]
		[DataMember]
		[StringLengthVerifier(IsRequired=false, MaxValue=15, ErrorMessageResourceName = "Customer_Country")]
		public System.String Country {
			get { return Customer.PropertyMetadata.Country.GetValue(this); }
			set { Customer.PropertyMetadata.Country.SetValue(this, value); }
		}
		#endregion

		#region Property Phone

		/// <summary>
		/// Phone and Fax share a 24 character limit.
		/// </summary>
		[Display(Name="Phone", AutoGenerateField = true)]
		[Bindable(true, BindingDirection.TwoWay), Editable(true)]
		[DataMember]
		[StringLengthVerifier(IsRequired=false, MaxValue=24, ErrorMessageResourceName = "Customer_Phone")]
		public System.String Phone {
			get { return Customer.PropertyMetadata.Phone.GetValue(this); }
			set { Customer.PropertyMetadata.Phone.SetValue(this, value); }
		}
		#endregion

		#region Property Fax

		[Display(Name="Fax", AutoGenerateField = true)]
		[Bindable(true, BindingDirection.TwoWay), Editable(true)]
		[DataMember]
		[StringLengthVerifier(IsRequired=false, MaxValue=24, ErrorMessageResourceName = "Customer_Fax")]
		public System.String Fax {
			get { return Customer.PropertyMetadata.Fax.GetValue(this); }
			set { Customer.PropertyMetadata.Fax.SetValue(this, value); }
		}
		#endregion

		#region Property RowVersion

		/// <summary>
		/// Unlike the other columns RowVersion has no length verifier, and null is allowed.
		/// </summary>
		[Bindable(true, BindingDirection.TwoWay), Editable(true)]
		[DataMember]
		[Display(Name="RowVersion", AutoGenerateField = true)]
		public System.Nullable<int> RowVersion {
			get { return Customer.PropertyMetadata.RowVersion.GetValue(this); }
			set { Customer.PropertyMetadata.RowVersion.SetValue(this, value); }
		}
		#endregion

		#region Navigation Property Orders

		[Display(Name="Orders", AutoGenerateField = false)]
		[Bindable(false)]
		[DataMember]
		public RelatedEntityList<Order> Orders {
			// There is no setter; the list is filled through each order's Customer reference.
			get { return Customer.PropertyMetadata.Orders.GetValue(this); }
		}
		#endregion
		
		#region AfterSet CompanyName
		/// <summary>
		/// Stored values are uppercased after a set, so "Acme" is stored as "ACME".
		/// </summary>
		[AfterSet("CompanyName")]
		public void UppercaseCompanyNameAfterSet(PropertyInterceptorArgs<Customer, String> args)
		{
			// Ensure value is uppercase after set.
			var s = args.Value;
			// Null and empty names pass through unchanged, leaving the required check to the
			// verifier.
			if (!string.IsNullOrEmpty(s))
			{
				args.Value = args.Value.ToUpper();
			}
		}
		
		#endregion
		#region AfterGet CompanyName
		/// <summary>
		/// Reads are uppercased too, so values that bypass the setter, such as loaded ones, are
		/// still shown uppercase.
		/// </summary>
		[AfterGet("CompanyName")]
		public void UppercaseCompanyNameAfterGet(PropertyInterceptorArgs<Customer, String> args)
		{
			// Ensure value is uppercase after get.
			var s = args.Value;
			// Null and empty names are returned as they are.
			if (!string.IsNullOrEmpty(s))
			{
				args.Value = args.Value.ToUpper();
			}
		}
		
		#endregion
	}

}
