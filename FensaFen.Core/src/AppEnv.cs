namespace FensaFen.Core {
  /// <summary>
  /// Provides access to core information about the current Application.
  /// </summary>
  public static class AppEnv {
    private static FensaFen.Portable.Interfaces.IAppEnvironment _current;

    /// <summary>
    /// Returns a singleton instance of <see cref="FensaFen.Portable.Interfaces.IAppEnvironment"/>.
    /// Depending on the platform this may be a platformer specific subclass.
    /// </summary>
    public static FensaFen.Portable.Interfaces.IAppEnvironment Current {
      get {
        // Resolved once under a lock on the interface type, then cached for the life of the
        // process.
        lock (typeof(FensaFen.Portable.Interfaces.IAppEnvironment)) {
          if (_current != null) return _current;
          _current = PlatformManager.Current.Resolve<FensaFen.Portable.Interfaces.IAppEnvironment>();
          return _current;
        }
      }
    }

    /// <summary>
    /// Whether code runs inside a designer or a build tool (see <see cref="FensaFen.Portable.Interfaces.IAppEnvironment.DesignTimeExecution"/>).
    /// </summary>
    public static bool DesignTimeExecution {
      get { return Current.DesignTimeExecution; }
      set { Current.DesignTimeExecution = value; }
    }
  }
}
