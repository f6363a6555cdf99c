/*
 * Defines the Order_Detail entity with five columns, whose values live not in fields but behind
 * static DataEntityProperty descriptors in PropertyMetadata. Each public property reads and writes
 * through its descriptor, passing the entity itself, and carries binding, display, edit and
 * required-value attributes. EntityPropertyNames repeats the same column names as constants, and
 * PathFor turns a lambda over an Order_Detail into a property path string.
 */
using System;
using FensaFen.Core;
using FensaFen.EntityModel;
using FensaFen.Validation;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;
using System.Linq.Expressions;

namespace SilverlightApplication1
{
	[DefaultEntitySetName("NorthwindEntities.Order_Details")]
	[DataSourceKeyName("NorthwindEntities")]
	[DataContract(IsReference=true)]
	public class Order_Detail : Entity
	{
		/// <summary>
		/// For example, PathFor(d =&gt; d.Quantity) passes that expression to PropertyPath.For,
		/// which returns the string; because the lambda names the property directly, the compiler
		/// checks the path when a property is renamed.
		/// </summary>
		public static string PathFor(Expression<Func< Order_Detail, object>> expr)
		{
			return PropertyPath.For(expr);
		}

		public Order_Detail() {}

		public class PropertyMetadata
		{
			public PropertyMetadata() {}

			/// <summary>
			/// These name strings must match the property names and the EntityPropertyNames
			/// constants. OrderID and ProductID differ from the other three only in that their
			/// third constructor argument is true.
			/// </summary>
			public static readonly DataEntityProperty<Order_Detail, int> OrderID = new DataEntityProperty<Order_Detail, int>("OrderID", false, true, ConcurrencyStrategy.None, false);

			public static readonly DataEntityProperty<Order_Detail, int> ProductID = new DataEntityProperty<Order_Detail, int>("ProductID", false, true, ConcurrencyStrategy.None, false);

			public static readonly DataEntityProperty<Order_Detail, decimal> UnitPrice = new DataEntityProperty<Order_Detail, decimal>("UnitPrice", false, false, ConcurrencyStrategy.None, false);

			public static readonly DataEntityProperty<Order_Detail, short> Quantity = new DataEntityProperty<Order_Detail, short>("Quantity", false, false, ConcurrencyStrategy.None, false);

			public static readonly DataEntityProperty<Order_Detail, float> Discount = new DataEntityProperty<Order_Detail, float>("Discount", false, false, ConcurrencyStrategy.None, false);

		}

		[Bindable(true, BindingDirection.TwoWay)]
		[DataMember]
		[Display(Name = "OrderID", AutoGenerateField = true)]
		[Editable(true)]
		[RequiredValueVerifier(ErrorMessageResourceName = "Order_Detail_OrderID")]
		public int OrderID
		{
			// No backing field exists, so get and set must both go through the PropertyMetadata
			// descriptor for this instance.
			get 
			{
				return PropertyMetadata.OrderID.GetValue(this);
			}
			set 
			{
				PropertyMetadata.OrderID.SetValue(this, value);
			}
		}

		[Bindable(true, BindingDirection.TwoWay)]
		[DataMember]
		[Display(Name = "ProductID", AutoGenerateField = true)]
		[Editable(true)]
		[RequiredValueVerifier(ErrorMessageResourceName = "Order_Detail_ProductID")]
		public int ProductID
		{
			get 
			{
				return PropertyMetadata.ProductID.GetValue(this);
			}
			set 
			{
				PropertyMetadata.ProductID.SetValue(this, value);
			}
		}

		[Bindable(true, BindingDirection.TwoWay)]
		[DataMember]
		[Display(Name = "UnitPrice", AutoGenerateField = true)]
		[Editable(true)]
		[RequiredValueVerifier(ErrorMessageResourceName = "Order_Detail_UnitPrice")]
		public decimal UnitPrice
		{
			get 
			{
				return PropertyMetadata.UnitPrice.GetValue(this);
			}
			set 
			{
				PropertyMetadata.UnitPrice.SetValue(this, value);
			}
		}

		[Bindable(true, BindingDirection.TwoWay)]
		[DataMember]
		[Display(Name = "Quantity", AutoGenerateField = true)]
		[Editable(true)]
		[RequiredValueVerifier(ErrorMessageResourceName = "Order_Detail_Quantity")]
		public short Quantity
		{
			get 
			{
				return PropertyMetadata.Quantity.GetValue(this);
			}
			set 
			{
				PropertyMetadata.Quantity.SetValue(this, value);
			}
		}

		[Bindable(true, BindingDirection.TwoWay)]
		[DataMember]
		[Display(Name = "Discount", AutoGenerateField = true)]
		[Editable(true)]
		[RequiredValueVerifier(ErrorMessageResourceName = "Order_Detail_Discount")]
		public float Discount
		{
			get 
			{
				return PropertyMetadata.Discount.GetValue(this);
			}
			set 
			{
				PropertyMetadata.Discount.SetValue(this, value);
			}
		}



		#region EntityPropertyNames

		/// <summary>
		/// Derives from EntityWrapper.EntityPropertyNames, so these constants sit alongside the
		/// base class's names; each value is the same string passed to the matching descriptor
		/// above.
		/// </summary>
		public class EntityPropertyNames:EntityWrapper.EntityPropertyNames
		{
			public EntityPropertyNames() {}

			public const string OrderID = "OrderID";
			public const string ProductID = "ProductID";
			public const string UnitPrice = "UnitPrice";
			public const string Quantity = "Quantity";
			public const string Discount = "Discount";

		}

		#endregion	
	}
}
