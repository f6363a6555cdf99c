using FensaFen.Core;
using FensaFen.Linq;

namespace FensaFen.EntityModel {
  /// <summary>
  /// The base interface for use with all entities.
  /// </summary>
  public interface IEntity {

    /// <summary>
    /// Returns the EntityAspect instance associated with this entity.
    /// </summary>
    EntityAspect EntityAspect { get; }

  }

}
