/*
 * Exposes one parameterless method, UpdateNullEntity, that returns nothing.
 */
namespace FensaFen.EntityModel {
  public interface IUpdateNullEntity {
    void UpdateNullEntity();
  }
}
