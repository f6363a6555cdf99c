namespace FensaFen.Core {
  /// <summary>
  /// Extension methods on ClientApplicationType instances.
  /// </summary>
  public static class ClientApplicationTypeExtensions {

    /// <summary>
    /// Returns whether this type supports Silverlight.  True if bitwise 
    /// compare between type and ClientApplicationType.Silverlight > 0.
    /// </summary>
    /// <param name="type">ClientApplicationType</param>
    /// <returns>Whether this type supports Silverlight</returns>
    public static bool SupportsSilverlight(this ClientApplicationType type) {
      // The flag test is "> 0" rather than "!= 0"; a value that combines several platform flags is
      // still true as long as the Silverlight bit is set.
      return ((type & ClientApplicationType.Silverlight) > 0);
    }

    /// <summary>
    /// Returns whether this type supports Windows Store.  Bitwise compare between type and
    /// ClientApplicationType.WindowsStore.
    /// </summary>
    /// <param name="type">ClientApplicationType</param>
    /// <returns>Whether this type supports Windows Store</returns>
    public static bool SupportsWindowsStore(this ClientApplicationType type) {
      // True whenever the WindowsStore bit is present, whatever other platform bits are combined
      // with it.
      return ((type & ClientApplicationType.WindowsStore) > 0);
    }

    /// <summary>
    /// Returns whether this type supports Windows phones.  Bitwise compare between type and
    /// ClientApplicationType.WindowsPhone.
    /// </summary>
    /// <param name="type">ClientApplicationType</param>
    /// <returns>Whether this type supports Windows phones</returns>
    public static bool SupportsWindowsPhone(this ClientApplicationType type) {
      // True whenever the WindowsPhone bit is present, whatever other platform bits are combined
      // with it.
      return ((type & ClientApplicationType.WindowsPhone) > 0);
    }

    /// <summary>
    /// Returns whether this type supports Xamarin.
    /// Currently returns False.
    /// </summary>
    /// <param name="type">ClientApplicationType</param>
    /// <returns>Whether this type supports Xamarin</returns>
    public static bool SupportsXamarinMobile(this ClientApplicationType type) {
      // Always false, whatever flags the value carries, so callers cannot turn Xamarin support on
      // through the type.
      return false;
    }

    /// <summary>
    /// Returns whether this type supports PCLs or standard API.  Bitwise compare between type and
    /// ClientApplicationType.Standard.
    /// </summary>
    /// <param name="type">ClientApplicationType</param>
    /// <returns>Whether this type supports standard framework</returns>
    public static bool SupportsStandard(this ClientApplicationType type) {
      // True whenever the Standard bit is present, whatever other platform bits are combined with
      // it.
      return ((type & ClientApplicationType.Standard) > 0);
    }
  }
}
