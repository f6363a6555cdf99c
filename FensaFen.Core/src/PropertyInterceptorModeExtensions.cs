namespace FensaFen.Core {
  /// <summary>
  /// Extension methods on <see cref="PropertyInterceptorMode"/> values.
  /// </summary>
  public static class PropertyInterceptorModeExtensions {

    /// <summary>
    /// Utility method that converts a <see cref="PropertyDirection"/> to
    /// an appropriate member of the <see cref="PropertyInterceptorMode"/> enum.
    /// </summary>
    /// <param name="operationMode">Operation mode to use as a reference</param>
    /// <param name="timing">Execution time to use as a reference</param>
    /// <returns>PropertyInterceptorMode</returns>
    public static PropertyInterceptorMode With(this PropertyDirection operationMode, PropertyInterceptorTiming timing) {
      // Every direction other than Get is treated as Set, so a direction value outside the two
      // names yields a set mode.
      if (operationMode == PropertyDirection.Get) {
        // Every timing other than Before maps to the After mode.
        return (timing == PropertyInterceptorTiming.Before) ? PropertyInterceptorMode.BeforeGet : PropertyInterceptorMode.AfterGet;
      } else {
        return (timing == PropertyInterceptorTiming.Before) ? PropertyInterceptorMode.BeforeSet : PropertyInterceptorMode.AfterSet;
      }
    }

    /// <summary>
    /// Utility method that returns whether this PropertyInterceptor mode
    /// with respect to getting a property value.
    /// </summary>
    /// <param name="mode">This <see cref="PropertyInterceptorMode" /></param>
    /// <returns>Whether this mode is in search of a get</returns>
    public static bool IsGetMode(this PropertyInterceptorMode mode) {
      // Only the two get modes return true here.
      return mode == PropertyInterceptorMode.BeforeGet || mode == PropertyInterceptorMode.AfterGet;
    }

    /// <summary>
    /// Utility method that returns whether this PropertyInterceptor mode
    /// with respect to setting a property value.
    /// </summary>
    /// <param name="mode">This <see cref="PropertyInterceptorMode" /></param>
    /// <returns>Whether this mode is in search of a set</returns>
    public static bool IsSetMode(this PropertyInterceptorMode mode) {
      // Defined as the complement of IsGetMode, so any mode that is not a get mode, including an
      // unnamed value, counts as a set mode.
      return !mode.IsGetMode();
    }

    /// <summary>
    /// Utility method that returns whether this PropertyInterceptor mode
    /// with respect to setting or getting a property value is executed 
    /// before the property change is made.
    /// </summary>
    /// <param name="mode">This <see cref="PropertyInterceptorMode" /></param>
    /// <returns>Whether this 'beforeness' mode executed before any property change is evaluated</returns>
    public static bool IsBeforeMode(this PropertyInterceptorMode mode) {
      // Only the two before modes return true here.
      return mode == PropertyInterceptorMode.BeforeGet || mode == PropertyInterceptorMode.BeforeSet;
    }

    /// <summary>
    /// Utility method that returns whether this PropertyInterceptor mode
    /// with respect to setting or getting a property value is executed 
    /// after the property change is made.
    /// </summary>
    /// <param name="mode">This <see cref="PropertyInterceptorMode" /></param>
    /// <returns>Whether this 'beforeness' mode executed after any property change is evaluated</returns>
    public static bool IsAfterMode(this PropertyInterceptorMode mode) {
      // Defined as the complement of IsBeforeMode, so any mode that is not a before mode counts as
      // an after mode.
      return !mode.IsBeforeMode();
    }

    /// <summary>
    /// Utility method that returns whether this PropertyInterceptor mode
    /// with respect to getting or setting a property.  Ex: returns PropertyDirection.Set
    /// if the mode is either 'before' or 'after' setting property values.
    /// </summary>
    /// <param name="mode">This <see cref="PropertyInterceptorMode" /></param>
    /// <returns>Property direction being intercepted</returns>
    public static PropertyDirection GetPropertyDirection(this PropertyInterceptorMode mode) {
      // This pairs with With: mode.GetPropertyDirection().With(mode.GetLocationMode()) gives back
      // the same mode for each of the four named modes.
      return mode.IsGetMode() ? PropertyDirection.Get : PropertyDirection.Set;
    }

    /// <summary>
    /// Utility method that returns the PropertyInterceptorTiming of this PropertyInterceptor mode.
    /// Ex: PropertyInterceptorMode.BeforeGet or BeforeSet returns PropertyInterceptorTiming.Before.
    /// PropertyInterceptorMode.AfterGet or AfterSet returns PropertyInterceptorTiming.After.
    /// </summary>
    /// <param name="mode">This <see cref="PropertyInterceptorMode" /></param>
    /// <returns>PropertyInterceptorTiming</returns>
    public static PropertyInterceptorTiming GetLocationMode(this PropertyInterceptorMode mode) {
      // For example, AfterSet gives After and BeforeGet gives Before.
      return mode.IsBeforeMode() ? PropertyInterceptorTiming.Before : PropertyInterceptorTiming.After;
    }
  }
}
