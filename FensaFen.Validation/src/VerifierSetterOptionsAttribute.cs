using System;
using System.ComponentModel.DataAnnotations;
using FensaFen.Core;
using FensaFen.Core.Composition;

namespace FensaFen.Validation {
  /// <summary>
  /// Defines the order of execution and whether the property setter
  /// should be halted following failure of a verifier.
  /// </summary>
  /// <remarks>
  /// If the verifier engine is enriching your properties with verifier functionality, then
  /// the default values on the VerifierEngine can also be overidden using this attribute.
  /// </remarks>
  [AttributeUsage(AttributeTargets.Property)]
  public sealed class VerifierSetterOptionsAttribute : Attribute {
    public VerifierSetterOptionsAttribute(VerifierSetterOptions options) {
      this.Options = options;
    }

    public VerifierSetterOptions Options { get; set; }
  }

  public static class VerifierSetterOptionsFns {
    /// <summary>
    /// Verifier executes before the property's value is set.
    /// </summary>
    public static Boolean CanVerifyBefore(this VerifierSetterOptions options) {
      // Checks for any overlap with the flag. Values with both BeforeSet and AfterSet enabled
      // return true from both methods.
      return ((int)options & (int)VerifierSetterOptions.BeforeSet) > 0;
    }
    /// <summary>
    /// Verifier executes after the property's value is set.
    /// </summary>
    public static Boolean CanVerifyAfter(this VerifierSetterOptions options) {
      return ((int)options & (int)VerifierSetterOptions.AfterSet) > 0;
    }

  }


}
