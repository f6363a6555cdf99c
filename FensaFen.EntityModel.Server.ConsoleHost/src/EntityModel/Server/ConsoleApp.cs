using System;
using System.Runtime.InteropServices;

namespace FensaFen.EntityModel.Server {
  /// <summary>
  /// All server and core types are reached by reflection, so this host binds to those assemblies
  /// only by name and loads them from this folder or the GAC at first use.
  /// </summary>
  internal static class DevForceTypes {
    /// <summary>
    /// Any failure here surfaces as a TypeInitializationException on the first member access, which
    /// Main catches and prints.
    /// </summary>
    static DevForceTypes() {
      InitializeTypes();
    }

    #region Server assembly methods

    public static void StartController(bool useConsole) {
      _startMethod.Invoke(null, new object[] { useConsole });
    }
    public static void StopController() {
      _stopMethod.Invoke(null, null);
    }
    /// <summary>
    /// Tracing must never turn an error report into a second failure, so every exception, including
    /// a failed type initializer, is swallowed.
    /// </summary>
    public static void TryTraceWrite(string message) {
      try {
        _traceMethod.Invoke(null, new object[] { message });
      } catch { }
    }

    #endregion

    #region Core assembly methods

    public static void CheckIbConfig() {
      var configType = _coreAssembly.GetType("FensaFen.Core.FensaFenConfig");
      var method = configType.GetMethod("AssertNonDefaultVersion", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public, null, new Type[] { typeof(bool) }, null);
      method.Invoke(null, new object[] { false });
    }

    public static void StartTracePublishing() {
      var publisherType = _coreAssembly.GetType("FensaFen.Core.TracePublisher");
      // Takes the first public static member named LocalInstance; the cast to PropertyInfo fails
      // if that member is not a property.
      var prop = System.Linq.Enumerable.FirstOrDefault(System.Linq.Enumerable.Cast<System.Reflection.PropertyInfo>(publisherType.GetMember("LocalInstance", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.GetProperty)));
      object instance = prop.GetValue(null, null);
      // MakeRemotable is resolved at run time through the Dynamic Language Runtime, so a missing
      // method fails only when this line runs.
      dynamic inst = instance;
      inst.MakeRemotable();
    }

    #endregion

    #region Helpers

    private static void InitializeTypes() {
      try {
        var assembly = System.Reflection.Assembly.Load(new System.Reflection.AssemblyName("FensaFen.EntityModel.Server"));
        var controllerType = assembly.GetType("FensaFen.EntityModel.Server.EntityServiceController");
        // The exact signature Start(bool) is requested so an overload with other parameters is not
        // picked.
        _startMethod = controllerType.GetMethod("Start", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public, null, new Type[] { typeof(bool) }, null);
        _stopMethod = controllerType.GetMethod("Stop", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public);
      } catch (Exception ex) {
        throw new Exception("Error loading FensaFen.EntityModel.Server assembly.  The assembly must be in this folder or in the GAC.  Error: " + ex.Message, ex);
      }

      try {
        _coreAssembly = System.Reflection.Assembly.Load(new System.Reflection.AssemblyName("FensaFen.Core"));
        var tracingType = _coreAssembly.GetType("FensaFen.Core.TraceFns");
        _traceMethod = tracingType.GetMethod("WriteLine", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public, null, new Type[] { typeof(object) }, null);
      } catch (Exception ex) {
        throw new Exception("Error loading FensaFen.Core assembly.  The assembly must be in this folder or in the GAC.  Error: " + ex.Message, ex);
      }
    }

    private static System.Reflection.Assembly _coreAssembly;
    private static System.Reflection.MethodInfo _startMethod;
    private static System.Reflection.MethodInfo _stopMethod;
    private static System.Reflection.MethodInfo _traceMethod;

    #endregion
  }

  /// <summary>
  /// Entity Service Console Host Application
  /// Hosts the generic server side resources needed by a DevForce Entity Service
  /// </summary>
  [System.Security.SecuritySafeCritical]
  public class ConsoleApp {

    /// <summary>
    /// The handler is registered before anything starts so a console close during startup still
    /// reaches StopController.
    /// </summary>
    public static void Main() {
      // Start the EntityService and EntityServer objects in DevForce
      // Create delegate for PInvoked HandlerRoutine call
      Win32.HandlerRoutine hr = new Win32.HandlerRoutine(ConsoleEventHandler);
      // Set control handler method (Kernel32 is Windows only: elsewhere the host runs without it)
      try { Win32.SetConsoleCtrlHandler(hr, true); } catch (DllNotFoundException) { } catch (EntryPointNotFoundException) { }
      try {
        // Runs before the trace publisher and the controller so a configuration failure stops
        // startup before any service is exposed.
        DevForceTypes.CheckIbConfig();
        // Start the trace publisher to expose trace messages to remote applications (such as FensaFen Trace Viewer)
        DevForceTypes.StartTracePublishing();
        // Start the EntityService loaded from and configured by user config.
        DevForceTypes.StartController(true);
        // Console-based User Interface.
        Console.WriteLine("Press <Enter> to exit server.");
        Console.ReadLine();
        // Trigger shutdown
        DevForceTypes.StopController();
      } catch (System.Exception ex) {
        string message = "An error was encountered: " + ex.ToString();
        Console.WriteLine(message);
        // A failed type initializer is raised at the call itself, before TryTraceWrite's own try.
        try { DevForceTypes.TryTraceWrite(message); } catch (TypeInitializationException) { }
        Console.WriteLine("");
        // Keep console open.
        Console.WriteLine("Press <Enter> to exit server.");
        // Waits after an error so the message stays visible before the process exits.
        Console.ReadLine();
      }

      // Keep the control handler delegate alive until exit so it
      // is not collected while still registered.
      GC.KeepAlive(hr);

      // Force garbage collection to make sure any final instances are
      // removed before EXIT.
      GC.Collect();
      // Finalizers are run before Environment.Exit so pending cleanup completes while the process
      // is still alive.
      GC.WaitForPendingFinalizers();
      Environment.Exit(0);
    }

    /// <summary>
    /// Event handler that monitors for the closing of the OS
    /// Console window.
    /// </summary>
    /// <param name="CtrlType">Type of close event raised.</param>
    /// <returns>True if handled by us, false if we don't want 
    /// event propagated.</returns>
    private static bool ConsoleEventHandler(Win32.CtrlTypes CtrlType) {
      // Kept only if an unlisted control type arrives.
      string str = "This message should never be seen!";
      switch (CtrlType) {
          // Raised when the Console is closing.
        case Win32.CtrlTypes.CTRL_C_EVENT:
          str = "A CTRL_C_EVENT was raised.";
          break;
        case Win32.CtrlTypes.CTRL_BREAK_EVENT:
          str = "A CTRL_BREAK_EVENT was raised.";
          break;
        case Win32.CtrlTypes.CTRL_CLOSE_EVENT:
          str = "A CTRL_CLOSE_EVENT was raised.";
          break;
        case Win32.CtrlTypes.CTRL_LOGOFF_EVENT:
          str = "A CTRL_LOGOFF_EVENT was raised.";
          break;
        case Win32.CtrlTypes.CTRL_SHUTDOWN_EVENT:
          str = "A CTRL_SHUTDOWN_EVENT was raised.";
          break;
      }
      str = "Shutting down: " + str;
      // Traced before stopping the controller so the reason is published while the trace path
      // still works.
      DevForceTypes.TryTraceWrite(str);
      Console.WriteLine(str);

      // Shut down services and cleanup.
      DevForceTypes.StopController();

      // Read a tailing line feed if one exists.
      try {
        while (Console.KeyAvailable) Console.ReadKey(true);
      } catch (InvalidOperationException) { }

      // Force garbage collection to make sure any final instances are
      // removed before EXIT.
      GC.Collect();
      GC.WaitForPendingFinalizers();
      // The exit code is the numeric control type, e.g. 2 for a console close and 6 for a system
      // shutdown, so a caller can tell which event ended the host.
      Environment.Exit((int)CtrlType);
      return true;
    }

  }

  /// <summary>
  /// Class for accessing unmanged API for Win32 interface.
  /// </summary>
  public class Win32 {
    // Native method prototypes
    [DllImport("Kernel32", EntryPoint = "SetConsoleCtrlHandler")]
    public static extern bool SetConsoleCtrlHandler(HandlerRoutine Handler, bool Add);

    // Event control delegate
    public delegate bool HandlerRoutine(CtrlTypes CtrlType);

    // Event types to handle
    public enum CtrlTypes {
      CTRL_C_EVENT = 0,
      CTRL_BREAK_EVENT,
      CTRL_CLOSE_EVENT,
      /// <summary>
      /// Values 3 and 4 are skipped so each member matches the numeric control code passed to the
      /// handler; do not renumber.
      /// </summary>
      CTRL_LOGOFF_EVENT = 5,
      CTRL_SHUTDOWN_EVENT
    }
  }
}
