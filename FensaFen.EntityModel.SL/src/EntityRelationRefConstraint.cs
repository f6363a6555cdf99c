namespace FensaFen.EntityModel {
  /// <summary>
  /// Sets the EntitiyRelationProperty constraints
  /// </summary>
  public enum EntityRelationRefConstraint {
    /// <summary>
    /// No Constraint
    /// </summary>
    None, 
    /// <summary>
    /// Link is a constraint on the principal
    /// </summary>
    Principal,
    /// <summary>
    /// Link is a constraint on the dependent
    /// </summary>
    Dependent,
  }
}
