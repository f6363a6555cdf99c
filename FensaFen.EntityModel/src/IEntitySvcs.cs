namespace FensaFen.EntityModel {

  /// <summary>
  /// Implemented by objects that accept an <see cref="EntityAspect"/>.
  /// </summary>
  public interface IEntitySvcs {

    /// <summary>
    /// Sets the <see cref="EntityAspect"/>.
    /// </summary>
    void SetEntityAspect(EntityAspect aspect);
  }
}
