/*
 * Defines a license-specific exception deriving from FensaFenException, with the usual message,
 * inner-exception and serialization constructors, each passing its arguments straight to the base.
 */
using System;
using System.Runtime.Serialization;

namespace FensaFen.Core {
  [Serializable]
  public class FensaFenLicenseException : FensaFenException {
    public FensaFenLicenseException() {
    }
    public FensaFenLicenseException(string pMessage) : base(pMessage) {
    }
    public FensaFenLicenseException(string pMessage, Exception pInnerException)
      : base(pMessage, pInnerException) {
    }

    protected FensaFenLicenseException(SerializationInfo pInfo, StreamingContext pContext)
      : base(pInfo, pContext) {
    }
    /// <summary>
    /// The class adds no fields, so it only delegates to the base serialization.
    /// </summary>
    public override void GetObjectData(SerializationInfo pInfo, StreamingContext pContext) {
      base.GetObjectData(pInfo, pContext);
    }

  }
}
