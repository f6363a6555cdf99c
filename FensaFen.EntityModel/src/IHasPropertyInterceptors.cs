/*
 * Exposes separate PropertyInterceptor instances for property get and set.
 */
using FensaFen.Core;

namespace FensaFen.EntityModel {

    public interface IHasPropertyInterceptors {
        PropertyInterceptor GetterInterceptor { get; }
        PropertyInterceptor SetterInterceptor { get; }
    }
}
