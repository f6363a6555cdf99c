using FensaFen.Core;

namespace FensaFen.EntityModel {

  /// <summary>
  /// Contract for property 'set' interceptor arguments.
  /// </summary>
  /// <seealso cref="IPropertyInterceptorArgs"/>
  /// <seealso cref="IEntityPropertyInterceptorArgs"/>
  public interface IEntityPropertySetInterceptorArgs : IEntityPropertyInterceptorArgs {
  }

}
