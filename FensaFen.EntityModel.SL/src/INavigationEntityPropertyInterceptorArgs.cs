/*
 * Property interceptor arguments that also expose the NavigationEntityProperty involved.
 */
using FensaFen.Core;

namespace FensaFen.EntityModel {
  public interface INavigationEntityPropertyInterceptorArgs : IEntityPropertyInterceptorArgs, IPropertyInterceptorArgs {
    NavigationEntityProperty NavigationEntityProperty { get; }
  }
}
