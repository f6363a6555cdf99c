namespace FensaFen.Core {
  /// <summary>
  /// Starts at 1, so an unset value matches no error code.
  /// </summary>
  internal enum AuthErrorCode:int {
    /// <summary>Invalid, Corrupt or Unauthorized license.</summary>
    Invalid = 1,
    /// <summary>Expired license key.</summary>
    Expired = 2,
    /// <summary>Revoked license key.</summary>
    Revoked = 3,
  }

} // namespace FensaFen.Core
