using System;

namespace FensaFen.Core {
  /// <summary>
  /// Factory that callers use to get an ITypeWrapper without naming the wrapper class; on the desktop
  /// it is the [DataContract] <see cref="TypeWrapper"/>.
  /// </summary>
  internal static class WrapperFns {
    public static ITypeWrapper CreateTypeWrapper(this Type type) {
      return new TypeWrapper(type);
    }
  }
}
