namespace FensaFen.EntityModel {
  /// <summary>
  /// Specifies the level of support for distributed transactions offered by the connection.
  /// </summary>

  public enum UseDTCOption {
    /// <summary>
    /// UseConfigurationSetting = 0 is the default. True and False are enum members, not Boolean
    /// values.
    /// </summary>
    UseConfigurationSetting,
    True, 
    False
  }
}
