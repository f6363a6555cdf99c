using System;
using System.Runtime.Serialization;

namespace FensaFen.Util {
  /// <summary>
  /// The exception FensaFen code throws for its own errors; the message may be a format string.
  /// </summary>
  [Serializable()]
  public class FensaFenException : Exception {
    public FensaFenException() { }
    public FensaFenException(string pMessage) : base(pMessage) { }
    public FensaFenException(string pMessage, params object[] pMessageArgs) : base(string.Format(pMessage, pMessageArgs)) { }
    public FensaFenException(string pMessage, Exception pInnerException) : base(pMessage, pInnerException) { }
    protected FensaFenException(SerializationInfo pInfo, StreamingContext pContext) : base(pInfo, pContext) { }
  }

  /// <summary>
  /// Thrown when a feature is used that the current licence does not cover.
  /// </summary>
  [Serializable()]
  public class FensaFenLicenseException : FensaFenException {
    public FensaFenLicenseException() { }
    public FensaFenLicenseException(string pMessage) : base(pMessage) { }
    public FensaFenLicenseException(string pMessage, Exception pInnerException) : base(pMessage, pInnerException) { }
    protected FensaFenLicenseException(SerializationInfo pInfo, StreamingContext pContext) : base(pInfo, pContext) { }
  }

  /// <summary>
  /// Carries an encrypted licence key on a probe assembly (read by AuthHelper.InitializeFromAssembly).
  /// </summary>
  [AttributeUsage(AttributeTargets.Assembly | AttributeTargets.Module, AllowMultiple = true)]
  public sealed class FensaFenLicenseAttribute : Attribute {
    public FensaFenLicenseAttribute(string pLicenseKey) { LicenseKey = pLicenseKey; }
    public string LicenseKey { get; private set; }
  }
}
