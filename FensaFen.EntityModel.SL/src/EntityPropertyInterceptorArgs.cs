using FensaFen.Core;

namespace FensaFen.EntityModel {

  /// <summary>
  /// Provides arguments to EntityProperty interceptor events and methods
  /// </summary>
  public interface IEntityPropertyInterceptorArgs : IPropertyInterceptorArgs {
    /// <summary>
    /// Returns the EntityProperty that triggered this invocation.
    /// </summary>
    EntityProperty EntityProperty { get; }
  }

  /// <summary>
  /// Provides arguments to EntityProperty get interceptors
  /// </summary>
  public interface IEntityPropertyGetInterceptorArgs : IEntityPropertyInterceptorArgs {
    /// <summary>
    /// Returns the version of the entity being read.
    /// </summary>
    EntityVersion EntityVersion { get; }
  }
}
