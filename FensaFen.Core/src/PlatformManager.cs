namespace FensaFen.Core {
  /// <summary>
  /// Caches the instance of a IPlatformResolver once it's been resolved.
  /// </summary>
  internal class PlatformManager {
    private static IPlatformResolver _current;

    /// <summary>
    /// The setter takes no lock, so a resolver must be injected before the first read to have an
    /// effect.
    /// </summary>
    public static IPlatformResolver Current {
      get {
        lock (typeof (IPlatformResolver)) {
          if (_current != null) {
            return _current;
          }

          _current = new PlatformResolver();
        }
        return _current;
      }
      set { _current = value; }
    }
  }
}
