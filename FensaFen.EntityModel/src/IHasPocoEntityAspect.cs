namespace FensaFen.EntityModel {

  /// <summary>
  /// Implemented by POCO entities that hold an EntityAspect.
  /// </summary>
  public interface IHasPocoEntityAspect {
    /// <summary>
    /// Get or set the EntityAspect for that POCO entity.
    /// </summary>
    EntityAspect EntityAspect { get; set; }
  }
}
