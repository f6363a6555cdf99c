using System;

namespace FensaFen.Core {
  /// <summary>
  /// Decides whether a failed service call is tried again, and after what delay.
  /// </summary>
  public interface IRetryPolicy {
    bool ShouldRetry(int currentRetryCount, Exception exception, out TimeSpan delay);
  }
}
