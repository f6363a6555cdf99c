using System.Data.Entity.Core.Metadata.Edm;

namespace FensaFen.EntityModel.Edm.Metadata {
  /// <summary>
  /// Wraps a possibly null Documentation; Summary and LongDescription fall back to an empty string
  /// when it is missing.
  /// </summary>
  public class DocumentationWrapper : BaseMetadataWrapper {

    /// <summary>
    /// Creates a new DocumentationWrapper that decorates the specified <see cref="BaseMetadataWrapper"/>.
    /// </summary>
    public DocumentationWrapper(BaseMetadataWrapper parent, Documentation doc): base(parent, doc) {
    }

    /// <summary>
    /// Returns the wrapped Documentation instance.
    /// </summary>
    public Documentation Value {
      get { return (Documentation)WrappedItem; }
    }

    public string Summary {
      get { return Value != null ? Value.Summary : string.Empty;  }
    }

    public string LongDescription {
      get { return Value != null ? Value.LongDescription : string.Empty; }
    }

  }
}
