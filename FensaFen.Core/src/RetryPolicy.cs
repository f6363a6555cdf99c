using System;

namespace FensaFen.Core {
  /// <summary>
  /// A policy with no retries - each service method will be called exacly once.
  /// </summary>
  public class NoRetry : IRetryPolicy {
    #region Constructors

    /// <summary>
    /// Constructs an instance of this class.
    /// </summary>
    public NoRetry() {
    }

    #endregion

    #region Retry Policy Methods

    /// <summary>
    /// Always returns false - each service method will be called exacly once.
    /// </summary>
    public bool ShouldRetry(int currentRetryCount, Exception exception, out TimeSpan delay) {
      delay = TimeSpan.Zero;
      return false;
    }

    #endregion
  }

  /// <summary>
  /// An instance of a policy with a fixed number of retries and a fixed delay between each retry.
  /// </summary>
  public class FixedRetry : IRetryPolicy {
    #region Constructors

    /// <summary>
    /// Constructs an instance of this class.
    /// </summary>
    public FixedRetry() {
    }

    /// <summary>
    /// Constructs an instance of this class.
    /// </summary>
    /// <param name="maxTries">The maximum number of retries.</param>
    /// <param name="delay">The fixed delay between each retry.</param>
    public FixedRetry(int maxTries, TimeSpan delay) {
      MaxTries = maxTries;
      Delay = delay;
    }

    #endregion

    #region Properties

    /// <summary>
    /// The maximum number of retries.
    /// </summary>
    public int MaxTries { get; set; }

    /// <summary>
    /// The fixed delay between each retry.
    /// </summary>
    public TimeSpan Delay { get; set; }

    #endregion

    #region Retry Policy Methods

    public bool ShouldRetry(int currentRetryCount, Exception exception, out TimeSpan delay) {
      delay = Delay;
      // With MaxTries 3, counts 0, 1 and 2 retry and count 3 stops; a zero or negative MaxTries
      // never retries.
      return currentRetryCount < MaxTries;
    }

    #endregion
  }
}
