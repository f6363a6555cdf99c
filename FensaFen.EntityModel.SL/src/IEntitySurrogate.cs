/*
 * Contract for turning an object into an EntityWrapper within an EntityGroup.
 */
namespace FensaFen.EntityModel {
  public interface IEntitySurrogate {
    EntityWrapper ToEntityWrapper(EntityGroup group);
  }
}
