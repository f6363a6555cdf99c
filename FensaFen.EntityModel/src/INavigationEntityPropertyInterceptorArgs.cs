using FensaFen.Core;

namespace FensaFen.EntityModel {

  /// <summary>
  /// Contract for navigation property interceptors.
  /// </summary>
  /// <seealso cref="IEntityPropertyInterceptorArgs"/>
  /// <seealso cref="IPropertyInterceptorArgs"/>
  public interface INavigationEntityPropertyInterceptorArgs : IEntityPropertyInterceptorArgs {

    /// <summary>
    /// The navigation property.
    /// </summary>
    NavigationEntityProperty NavigationEntityProperty { get; }

  }

}
