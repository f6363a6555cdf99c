namespace FensaFen.Validation 
{
  
  /// <summary>
  /// Extension methods associated with <see cref="VerifierSetterOptions"/> anum.
  /// </summary>
  public static class VerifierSetterOptionsFns {
    
    /// <summary>
    /// Whether this enum allows for verification before the setter value is changed.
    /// </summary>
    /// <param name="options">This <see cref="VerifierSetterOptions"/>.</param>
    public static bool CanVerifyBefore(this VerifierSetterOptions options) {
      // This is a flag test, so a value that combines Before and After answers true here as well.
      return (options & VerifierSetterOptions.BeforeSet) > 0;
    }
    /// <summary>
    /// Whether this enum allows for verification after the setter value is changed.
    /// </summary>
    /// <param name="options">This <see cref="VerifierSetterOptions"/>.</param>
    public static bool CanVerifyAfter(this VerifierSetterOptions options) {
      // Like CanVerifyBefore, this is true whenever the After bit is set, whatever other bits are
      // present.
      return (options & VerifierSetterOptions.AfterSet) > 0;
    }
  }
}
