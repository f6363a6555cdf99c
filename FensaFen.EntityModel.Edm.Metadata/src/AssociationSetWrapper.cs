using System.Data.Entity.Core.Metadata.Edm;

namespace FensaFen.EntityModel.Edm.Metadata {
  /// <summary>
  /// Both properties have private setters and nothing here assigns them, so instances built here
  /// keep both as null.
  /// </summary>
  public class PropertyPair {
    public EdmPropertyWrapper FromProperty { get; private set; }
    public EdmPropertyWrapper ToProperty { get; private set; }
  }

  /// <summary>
  /// Provides access to all of the FensaFen annotation attributes on a AssociationSet
  /// as well as its child properties.
  /// </summary>
  public class AssociationSetWrapper : BaseMetadataWrapper {

    public AssociationSetWrapper(EntityContainerWrapper parent, AssociationSet assocSet)
      : base(parent, assocSet) {
    }


    /// <summary>
    /// Throws InvalidCastException if the wrapped item is not an AssociationSet.
    /// </summary>
    public AssociationSet Value {
      get {
        return (AssociationSet)WrappedItem;
      }
    }

  }
}
