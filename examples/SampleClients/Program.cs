using System;

namespace SampleClients {
  /// <summary>
  /// Runs the three sample clients against the in-process entity server. Like any program on this
  /// framework it needs a valid licence: without one, the first EntityManager reports the licence error.
  /// </summary>
  public static class Program {
    public static int Main(string[] args) {
      try {
        FakeServer.Seed();
        using (var ui = new UiThread()) {
          MvvmLightDemoExample.Run(ui);
          SilverlightApplication1Example.Run(ui);
          DFSilverlightAppExample.Run(ui);
          foreach (var error in ui.Errors) Console.WriteLine("UI thread error: " + error);
          return ui.Errors.IsEmpty ? 0 : 1;
        }
      } catch (Exception e) {
        Console.WriteLine(e.GetType().Name + ": " + e.Message);
        return 1;
      }
    }
  }
}
