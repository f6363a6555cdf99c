namespace FensaFen.EntityModel {

  /// <summary>
  /// Direction of a query from the role1 or role2 perspective.
  /// </summary>
  public enum QueryDirection {

    /// <summary>
    /// Toward role 1.
    /// </summary>
    ToRole1 = 1,

    /// <summary>
    /// Toward role 2.
    /// </summary>
    ToRole2 = 2

  };

  /// <summary>
  /// How inverse queries should be handled (if at all).
  /// </summary>
  public enum QueryInversionMode {
    /// <summary>
    /// Manual mode.
    /// </summary>
    Manual = 3
    ,
    /// <summary>
    /// Try to invert the query.
    /// </summary>
    Try = 0
    ,
    /// <summary>
    /// Invert the query.
    /// </summary>
    On = 1
    ,
    /// <summary>
    /// No inversion.
    /// </summary>
    Off = 2
  };
}
