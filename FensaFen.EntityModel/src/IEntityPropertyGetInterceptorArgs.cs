using FensaFen.Core;

namespace FensaFen.EntityModel {

  /// <summary>
  /// Contract for property 'get' interceptor arguments.
  /// </summary>
  /// <seealso cref="IPropertyInterceptorArgs"/>
  /// <seealso cref="IEntityPropertyInterceptorArgs"/>
  public interface IEntityPropertyGetInterceptorArgs : IEntityPropertyInterceptorArgs {

    /// <summary>
    /// The version of the entity for which the property value is being retrieved.
    /// </summary>
    EntityVersion EntityVersion { get; }

  }

}
