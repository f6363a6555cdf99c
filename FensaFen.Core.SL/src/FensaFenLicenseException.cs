using System;

namespace FensaFen.Core
{
  /// <summary>
  /// This Exception indicates that an FensaFen License violation has occurred.  These errors may
  /// be internal, i.e. not under the control of the developer, or the result of the use of an 
  /// FensaFen function not supported by their license.
  /// </summary>
#pragma warning disable 1591 // missing documentation
  public class FensaFenLicenseException : FensaFenException
  {
    public FensaFenLicenseException() {
    }

    public FensaFenLicenseException(string pMessage) : base(pMessage) {
    }

    public FensaFenLicenseException(string pMessage, Exception pInnerException) : base(pMessage, pInnerException) {
    }
  }
#pragma warning restore 1591
}
