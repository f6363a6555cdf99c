namespace FensaFen.Core {
  /// <summary>
  /// Extension Methods used to present ClientApplicationType
  /// </summary>
  public static class ClientApplicationTypeExtensions {
    /// <summary>
    /// Extension method simplifying test equivalence with Silverlight
    /// </summary>
    public static bool SupportsSilverlight(this ClientApplicationType type) {
      // These are bit-flag tests, so a value with several flags set can support both.
      return (type & ClientApplicationType.Silverlight) > 0;
    }
    /// <summary>
    /// Extension method simplifying test equivalence with Standard
    /// </summary>
    public static bool SupportsStandard(this ClientApplicationType type) {
      return (type & ClientApplicationType.Standard) > 0;
    }
  }
}
