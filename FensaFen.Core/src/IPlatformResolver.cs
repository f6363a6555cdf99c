namespace FensaFen.Core {
  /// <summary>
  /// Resolves platform specific implementations (see <see cref="PlatformManager"/>).
  /// </summary>
  internal interface IPlatformResolver {
    T Resolve<T>(bool throwIfNotFound = true);
    object CallStaticMethod(string typeName, string methodName, params object[] args);
  }
}
