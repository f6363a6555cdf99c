using FensaFen.EntityModel;
using FensaFen.Core;
using System.ComponentModel.DataAnnotations;

namespace DevForceSilverlightApp {
  /// <summary>
  /// All entity relations (associations).
  /// </summary>
  [FensaFenGuid("eba9b9c7-6eaf-4548-b5ba-3e5403ec686d", "2.1.4")]
  public class EntityRelations : IEntityRelations{

    /// <summary>
    /// Gets or sets the FK_Orders_Customers relation.
    /// </summary>
    public static EntityRelation FK_Orders_Customers = new EntityRelation(
      typeof(Order), 
      typeof(Customer), 
      new DataEntityProperty[]{Order.PropertyMetadata.CustomerID},
      new DataEntityProperty[]{Customer.PropertyMetadata.CustomerID},
      Multiplicity.Many, Multiplicity.One, OnDeleteMode.None, OnDeleteMode.None, "FK_Orders_Customers", true);

    /// <summary>
    /// Gets or sets the FK_Employees_Employees relation.
    /// </summary>
    public static EntityRelation FK_Employees_Employees = new EntityRelation(
      typeof(Employee), 
      typeof(Employee), 
      new DataEntityProperty[]{Employee.PropertyMetadata.ReportsTo},
      new DataEntityProperty[]{Employee.PropertyMetadata.EmployeeID},
      Multiplicity.Many, Multiplicity.One, OnDeleteMode.None, OnDeleteMode.None, "FK_Employees_Employees", true);

    /// <summary>
    /// Gets or sets the FK_Orders_Employees relation.
    /// </summary>
    public static EntityRelation FK_Orders_Employees = new EntityRelation(
      typeof(Order), 
      typeof(Employee), 
      new DataEntityProperty[]{Order.PropertyMetadata.EmployeeID},
      new DataEntityProperty[]{Employee.PropertyMetadata.EmployeeID},
      Multiplicity.Many, Multiplicity.One, OnDeleteMode.None, OnDeleteMode.None, "FK_Orders_Employees", true);

    /// <summary>
    /// Gets or sets the FK_Order_Details_Orders relation.
    /// </summary>
    public static EntityRelation FK_Order_Details_Orders = new EntityRelation(
      typeof(Order_Detail), 
      typeof(Order), 
      new DataEntityProperty[]{Order_Detail.PropertyMetadata.OrderID},
      new DataEntityProperty[]{Order.PropertyMetadata.OrderID},
      Multiplicity.Many, Multiplicity.ZeroOrOne, OnDeleteMode.None, OnDeleteMode.None, "FK_Order_Details_Orders", true);

    /// <summary>
    /// Gets or sets the FK_Order_Details_Products relation.
    /// </summary>
    public static EntityRelation FK_Order_Details_Products = new EntityRelation(
      typeof(Order_Detail), 
      typeof(Product), 
      new DataEntityProperty[]{Order_Detail.PropertyMetadata.ProductID},
      new DataEntityProperty[]{Product.PropertyMetadata.ProductID},
      Multiplicity.Many, Multiplicity.ZeroOrOne, OnDeleteMode.None, OnDeleteMode.None, "FK_Order_Details_Products", true);

    /// <summary>
    /// Gets or sets the FK_Products_Suppliers relation.
    /// </summary>
    public static EntityRelation FK_Products_Suppliers = new EntityRelation(
      typeof(Product), 
      typeof(Supplier), 
      new DataEntityProperty[]{Product.PropertyMetadata.SupplierID},
      new DataEntityProperty[]{Supplier.PropertyMetadata.SupplierID},
      Multiplicity.Many, Multiplicity.One, OnDeleteMode.None, OnDeleteMode.None, "FK_Products_Suppliers", true);

  }
}
