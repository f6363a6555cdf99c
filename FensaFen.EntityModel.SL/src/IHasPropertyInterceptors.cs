/*
 * Exposes separate PropertyInterceptor instances for property getters and setters.
 */
using FensaFen.Core;

namespace FensaFen.EntityModel {
  public interface IHasPropertyInterceptors {
    PropertyInterceptor GetterInterceptor { get; }
    PropertyInterceptor SetterInterceptor { get; }
  }
}
