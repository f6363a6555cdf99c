namespace FensaFen.Core {
  /// <summary>
  /// NotAuthorized is 0, so an unset value means not authorized.
  /// </summary>
  internal enum AuthorizedFrom {
    /// <summary>The current license is not authorized for the disclosed/intended application.</summary>
    NotAuthorized = 0,
    /// <summary>Authorized by value in HKLM or HKCU registry key.</summary>
    Registry = 1,
    /// <summary>Authorized by appSettings in application configuration file.</summary>
    Assembly = 2,
  }

} // namespace FensaFen.Core
