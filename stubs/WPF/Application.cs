// Stand-in for WPF's System.Windows.Application (PresentationFramework), which Mono lacks: only Current, which
// the Visual Studio package framework reads. No WPF application runs here, so it is null.
namespace System.Windows {
  public class Application {
    public static Application Current { get { return null; } }
  }
}
