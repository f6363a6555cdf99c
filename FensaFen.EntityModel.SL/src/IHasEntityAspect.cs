/*
 * Marks objects that carry an EntityAspect which can be both read and replaced.
 */
namespace FensaFen.EntityModel {
  public interface IHasEntityAspect {
    EntityAspect EntityAspect { get; set; }
  }
}
