using System;

namespace FensaFen.Core
{
  /// <summary>
  /// An assembly attribute that encodes one entitlement (right) in an entity model assembly.
  /// <para>
  /// <strong>Used only internally</strong> by the FensaFen Entity Model Assembly Generator
  /// to produce entity models that customized for the current user's entitlement.
  /// </para>
  /// </summary>
  [AttributeUsage(AttributeTargets.Module, AllowMultiple=true)]
  public sealed class FensaFenLicenseAttribute : Attribute
  {
    /// <summary>
    /// Create an instance.
    /// </summary>
    /// <param name="licenseKey">The encrypted license key as a string.</param>
    public FensaFenLicenseAttribute(string licenseKey)
    {
      // Stored as given. AuthHelper takes one attribute per module and tries to decrypt it with
      // each FensaFenGuidAttribute guid.
      LicenseKey = licenseKey;
    }

    /// <summary>
    /// Encrypted license key (as a string).
    /// </summary>
    public string LicenseKey { get; private set; }
  }
}
