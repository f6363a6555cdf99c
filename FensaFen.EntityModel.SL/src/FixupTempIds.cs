namespace FensaFen.EntityModel {
  /// <summary>
  /// Enumeration used with the EntityFactory.FixupTempIds method.
  /// </summary>
  public enum FixupTempIds {
    /// <summary>
    /// Instructs the fixup code to replace all temporary ids found in any form.
    /// </summary>
    All,
    /// <summary>
    /// Instructs the fixup code to replace only those entities that will be found in 
    /// the EntityManager.GetEntitiesInSaveOrder()
    /// </summary>
    InSaveListOnly
  }
}
