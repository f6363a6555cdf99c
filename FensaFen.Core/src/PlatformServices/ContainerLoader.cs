using FensaFen.Core.Composition;
using FensaFen.Portable.Interfaces;

namespace FensaFen.Core.PlatformServices {
  /// <summary>
  /// Creates the MEF containers of this platform for the <see cref="CompositionHost"/>
  /// (called through <see cref="IPlatformResolver.CallStaticMethod"/>).
  /// </summary>
  internal static class ContainerLoader {
    public static IPartsCompositionContainer LoadPartsContainer() {
      return new PartsCompositionContainer();
    }

    public static IDefaultCompositionContainer LoadDefaultContainer() {
      return new DefaultCompositionContainer();
    }
  }
}
