/*
 * Translates between a combined property-interceptor mode and its two parts, a get-or-set
 * direction and a before-or-after timing. With builds a mode from the two parts, and the
 * predicates and the two getters split a mode back into them.
 */
namespace FensaFen.Core {

  public static class PropertyInterceptorModeExtensions {

    public static PropertyInterceptorMode With(this PropertyDirection operationMode, PropertyInterceptorTiming timing)
    {
      // Any direction other than Get yields a set mode, and any timing other than Before yields an
      // after mode.
      return operationMode == PropertyDirection.Get
        ? (timing == PropertyInterceptorTiming.Before ? PropertyInterceptorMode.BeforeGet : PropertyInterceptorMode.AfterGet)
        : (timing == PropertyInterceptorTiming.Before ? PropertyInterceptorMode.BeforeSet : PropertyInterceptorMode.AfterSet);
    }

    public static bool IsGetMode(this PropertyInterceptorMode mode)
    {
      return (mode == PropertyInterceptorMode.BeforeGet || mode == PropertyInterceptorMode.AfterGet);
    }

    public static bool IsSetMode(this PropertyInterceptorMode mode)
    {
      // Any mode that is not BeforeGet or AfterGet counts as a set mode, in the same way that
      // IsAfterMode negates IsBeforeMode.
      return !mode.IsGetMode();
    }
    public static bool IsBeforeMode(this PropertyInterceptorMode mode)
    {
      return (mode == PropertyInterceptorMode.BeforeGet || mode == PropertyInterceptorMode.BeforeSet);
    }
    public static bool IsAfterMode(this PropertyInterceptorMode mode)
    {
      return !mode.IsBeforeMode();
    }
    public static PropertyDirection GetPropertyDirection(this PropertyInterceptorMode mode)
    {
      return mode.IsGetMode() ? PropertyDirection.Get : PropertyDirection.Set;
    }

    public static PropertyInterceptorTiming GetLocationMode(this PropertyInterceptorMode mode)
    {
      return mode.IsBeforeMode() ? PropertyInterceptorTiming.Before : PropertyInterceptorTiming.After;
    }
  }
}
