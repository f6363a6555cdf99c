using FensaFen.Core;

namespace FensaFen.EntityModel {

  /// <summary>
  /// Contract for property interceptor arguments.
  /// </summary>
  /// <seealso cref="FensaFen.Core.IPropertyInterceptorArgs"/>
  public interface IEntityPropertyInterceptorArgs : IPropertyInterceptorArgs {

    /// <summary>
    /// The property for which to perform work within a property interceptor.
    /// </summary>
    EntityProperty EntityProperty { get; }

  }

}
