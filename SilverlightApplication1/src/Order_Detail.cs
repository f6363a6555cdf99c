/*
 * Defines the Order_Detail entity with five serializable, bindable columns. The values live not in
 * fields of the class but in the static DataEntityProperty objects of the nested PropertyMetadata
 * class. Each property getter and setter hands the entity to that object's GetValue or SetValue.
 * Each column name is repeated as a string in its metadata object, its Display name, its verifier
 * resource name and EntityPropertyNames, so a rename must change all of them together.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Linq.Expressions;

using FensaFen.Core;
using FensaFen.EntityModel;
using FensaFen.Validation;
using System.Runtime.Serialization;

namespace SilverlightApplication1 {
   /// <summary>
   ///  Class representing entities in the Order_Detail table.
   /// </summary>
  [DefaultEntitySetName("NorthwindEntities.Order_Details")]
  [DataSourceKeyName("NorthwindEntities")]
  [DataContract(IsReference=true)]
   public class Order_Detail : Entity {

    /// <summary>
    /// Obtains the Entity Path for the entity's property specified by the expression.
    /// </summary>
    public static string PathFor(Expression<Func<Order_Detail, object>> expr) {
      // For example, PathFor(o => o.Quantity); value-type members arrive boxed in the expression
      // because the lambda returns object.
      return PropertyPath.For<Order_Detail>(expr);
    }
    
        
        #region OrderID Properties
          /// <summary>
          /// These static holders are shared by every Order_Detail. Each generic argument must
          /// match the type of the property that reads it, as with Int16 for Quantity on both
          /// sides.
          /// </summary>
          public class PropertyMetadata {
            /// <summary>
            /// The third constructor argument is true only here and for ProductID, the two
            /// properties documented as key properties.
            /// </summary>
            public static readonly DataEntityProperty<Order_Detail, System.Int32>
              OrderID = new DataEntityProperty<Order_Detail, System.Int32>("OrderID", false, true, ConcurrencyStrategy.None, false, null);
            public static readonly DataEntityProperty<Order_Detail, System.Int32>
              ProductID = new DataEntityProperty<Order_Detail, System.Int32>("ProductID", false, true, ConcurrencyStrategy.None, false, null);
            /// <summary>
            /// Decimal keeps prices exact in base ten, so sums of amounts such as 0.10 do not drift
            /// as they would in Single.
            /// </summary>
            public static readonly DataEntityProperty<Order_Detail, System.Decimal>
              UnitPrice = new DataEntityProperty<Order_Detail, System.Decimal>("UnitPrice", false, false, ConcurrencyStrategy.None, false, null);
            /// <summary>
            /// Int16 limits quantities to the range -32768 to 32767, and a larger value will not
            /// fit the property type.
            /// </summary>
            public static readonly DataEntityProperty<Order_Detail, System.Int16>
              Quantity = new DataEntityProperty<Order_Detail, System.Int16>("Quantity", false, false, ConcurrencyStrategy.None, false, null);
            /// <summary>
            /// Single here, unlike UnitPrice, so a discount such as 0.15 is stored only
            /// approximately.
            /// </summary>
            public static readonly DataEntityProperty<Order_Detail, System.Single>
              Discount = new DataEntityProperty<Order_Detail, System.Single>("Discount", false, false, ConcurrencyStrategy.None, false, null);            
          }

    
    /// <summary>
    /// Strongly-typed property.
    /// <para>
    /// Entity Path: <c>OrderID</c>       
    /// </para>
    /// <para>
    /// Key property.
    /// </para>
    /// <para>
    /// Database column name:  <i>OrderID</i>
    /// </para>
    /// </summary>
    [EditableAttribute(true)]
    [DataMember]

    [Display(Name = "OrderID", AutoGenerateField = true)]

    [FensaFen.Validation.RequiredValueVerifier(ErrorMessageResourceName = "Order_Detail_OrderID")]
    
    [Bindable(true, BindingDirection.TwoWay)]
    public System.Int32 OrderID {
      // There is no backing field; reads go through the shared metadata object with this entity as
      // the target.
      get {
        return PropertyMetadata.OrderID.GetValue(this);
      }
      // Writes go through SetValue with this entity, so code that sets OrderID never touches the
      // storage directly.
      set {
        PropertyMetadata.OrderID.SetValue(this, value);
      }
    }
    
    #endregion
        
    #region ProductID Properties
    
    /// <summary>
    /// Strongly-typed property.
    /// <para>
    /// Entity Path: <c>ProductID</c>       
    /// </para>
    /// <para>
    /// Key property.
    /// </para>
    /// <para>
    /// Database column name:  <i>ProductID</i>
    /// </para>
    /// </summary>
    [EditableAttribute(true)]
    [DataMember]

    [Display(Name = "ProductID", AutoGenerateField = true)]

    [FensaFen.Validation.RequiredValueVerifier(ErrorMessageResourceName = "Order_Detail_ProductID")]
    
    [Bindable(true, BindingDirection.TwoWay)]
    public System.Int32 ProductID {
      get {
        return PropertyMetadata.ProductID.GetValue(this);
      }
      set {
        PropertyMetadata.ProductID.SetValue(this, value);
      }
    }
    
    #endregion
        
    #region UnitPrice Properties
    
    /// <summary>
    /// Strongly-typed property.
    /// <para>
    /// Entity Path: <c>UnitPrice</c>       
    /// </para>
    /// <para>
    /// Database column name:  <i>UnitPrice</i>
    /// </para>
    /// </summary>
    [EditableAttribute(true)]
    [DataMember]

    [Display(Name = "UnitPrice", AutoGenerateField = true)]

    [FensaFen.Validation.RequiredValueVerifier(ErrorMessageResourceName = "Order_Detail_UnitPrice")]
    
    [Bindable(true, BindingDirection.TwoWay)]
    public System.Decimal UnitPrice {
      get {
        return PropertyMetadata.UnitPrice.GetValue(this);
      }
      // Callers holding double values must convert them to decimal, since C# has no implicit
      // conversion from double to decimal.
      set {
        PropertyMetadata.UnitPrice.SetValue(this, value);
      }
    }
    
    #endregion
        
    #region Quantity Properties
    
    /// <summary>
    /// Strongly-typed property.
    /// <para>
    /// Entity Path: <c>Quantity</c>       
    /// </para>
    /// <para>
    /// Database column name:  <i>Quantity</i>
    /// </para>
    /// </summary>
    [EditableAttribute(true)]
    [DataMember]

    [Display(Name = "Quantity", AutoGenerateField = true)]

    [FensaFen.Validation.RequiredValueVerifier(ErrorMessageResourceName = "Order_Detail_Quantity")]
    
    [Bindable(true, BindingDirection.TwoWay)]
    public System.Int16 Quantity {
      get {
        return PropertyMetadata.Quantity.GetValue(this);
      }
      // Assigning an int expression needs an explicit cast, as in Quantity = (short)(a + b),
      // because int arithmetic does not narrow implicitly.
      set {
        PropertyMetadata.Quantity.SetValue(this, value);
      }
    }
    
    #endregion
        
    #region Discount Properties
    
    /// <summary>
    /// Strongly-typed property.
    /// <para>
    /// Entity Path: <c>Discount</c>       
    /// </para>
    /// <para>
    /// Database column name:  <i>Discount</i>
    /// </para>
    /// </summary>
    [EditableAttribute(true)]
    [DataMember]

    [Display(Name = "Discount", AutoGenerateField = true)]

    [FensaFen.Validation.RequiredValueVerifier(ErrorMessageResourceName = "Order_Detail_Discount")]
    
    [Bindable(true, BindingDirection.TwoWay)]
    public System.Single Discount {
      get {
        return PropertyMetadata.Discount.GetValue(this);
      }
      // A double literal such as 0.05 must be written 0.05f to be assigned here.
      set {
        PropertyMetadata.Discount.SetValue(this, value);
      }
    }
    
    #endregion        

    /// <summary>
    /// Inherits the base entity's property-name constants and adds one per column. Being const,
    /// these values are copied into callers at compile time, so callers must be rebuilt if a value
    /// changes.
    /// </summary>
    public class EntityPropertyNames : FensaFen.EntityModel.Entity.EntityPropertyNames {
      public const String OrderID = "OrderID";
      public const String ProductID = "ProductID";
      public const String UnitPrice = "UnitPrice";
      public const String Quantity = "Quantity";
      public const String Discount = "Discount";
    }


   } // End Entity Class
} // End Namespace
