/*
 * Declares the single relation that links many Orders to one Customer by matching Order.CustomerID
 * to Customer.CustomerID, with OnDeleteMode.None on both ends. It is built when the type is first
 * used, and Order's Customer navigation refers to it by name.
 */
using FensaFen.Core;
using FensaFen.EntityModel;


namespace MvvmLightDemo {  
  [FensaFenGuid("08adf130-6a9f-4a95-883b-8abc52c018eb", "2.1.4")]
  public class EntityRelations : IEntityRelations {
    public static EntityRelation FK_Order_Customer;

    static EntityRelations() {
      FK_Order_Customer = new EntityRelation(
                     typeof(Order),
                    typeof(Customer),
               new DataEntityProperty[] {Order.PropertyMetadata.CustomerID},
              new DataEntityProperty[] {Customer.PropertyMetadata.CustomerID},
                Multiplicity.Many,
               Multiplicity.One,
               OnDeleteMode.None,
               OnDeleteMode.None,
                 "FK_Order_Customer", true);
    }

  } // End of EntityRelations
}// MvvmLightDemo
