/*
 * Hosts a persistence service in a console process: it makes the trace publisher remotable, starts
 * the service with Remoting or WCF as configured, waits for Enter, then stops the same technology.
 * A console control handler registered through Kernel32 logs Ctrl+C, break, close, logoff or
 * shutdown events and ends the process with the event's number as exit code. Errors while starting
 * or stopping are traced and printed, then the process waits for Enter and exits with code 0.
 */
using System;
using System.Runtime.InteropServices;
using FensaFen.Util;

namespace FensaFen.Persistence.Server {
  public class ConsoleApp {

    public static void Main() {
      // The delegate is held in a local so that GC.KeepAlive below keeps it reachable while native
      // code still holds a pointer to it.
      Win32.HandlerRoutine eventHandler = ConsoleEventHandler;
      // Kernel32 is Windows only: elsewhere the host runs without it
      try { Win32.SetConsoleCtrlHandler(eventHandler, true); } catch (DllNotFoundException) { } catch (EntryPointNotFoundException) { }
      try {
        TracePublisher.LocalInstance.MakeRemotable();
        var syncTech = FensaFenConfig.Instance.Remoting.CommunicationsTechnology;
        // A technology value not listed here starts nothing, yet the host still waits for Enter.
        switch (syncTech) {
          case CommunicationsTechnology.Remoting:
            PersistenceServiceConfigurator.Start(true);
            break;
          case CommunicationsTechnology.WCF:
            WcfPersistenceServiceConfiguratorWrapper.Start(true);
            break;
        }
        Console.WriteLine("Press <Enter> to end publication.");
        Console.ReadLine();
        switch (syncTech) {
          case CommunicationsTechnology.Remoting:
            PersistenceServiceConfigurator.Stop();
            break;
          case CommunicationsTechnology.WCF:
            WcfPersistenceServiceConfiguratorWrapper.Stop();
            break;
        }

      } catch (Exception e) {
        string msg = "An error was encountered: " + e.Message;
        TraceFns.WriteLine(msg);
        Console.WriteLine(msg);
        Console.WriteLine("Press <Enter> to exit server.");
        Console.ReadLine();
      }
      GC.KeepAlive(eventHandler);
      GC.Collect();
      GC.WaitForPendingFinalizers();

      Environment.Exit(0);
    }

    private static bool ConsoleEventHandler(Win32.CtrlTypes CtrlType) {

      string strMessage = "This message should never be seen!";
      switch (CtrlType) {
        case Win32.CtrlTypes.CTRL_C_EVENT:
          strMessage = "A CTRL_C_EVENT was raised.";
          break;
        case Win32.CtrlTypes.CTRL_BREAK_EVENT:
          strMessage = "A CTRL_BREAK_EVENT was raised.";
          break;
        case Win32.CtrlTypes.CTRL_CLOSE_EVENT:
          strMessage = "A CTRL_CLOSE_EVENT was raised.";
          break;
        case Win32.CtrlTypes.CTRL_LOGOFF_EVENT:
          strMessage = "A CTRL_LOGOFF_EVENT was raised.";
          break;
        case Win32.CtrlTypes.CTRL_SHUTDOWN_EVENT:
          strMessage = "A CTRL_SHUTDOWN_EVENT was raised.";
          break;
      }
      strMessage = "Shutting down: " + strMessage;
      TraceFns.WriteLine(strMessage);
      Console.WriteLine(strMessage);
      GC.Collect();
      GC.WaitForPendingFinalizers();
      // The exit code is the event's number, for example 2 for CTRL_CLOSE_EVENT, so the return
      // below is not reached.
      Environment.Exit((int)CtrlType);
      return true;
    }
  }

  public class Win32 {
    public enum CtrlTypes {
      CTRL_C_EVENT = 0,
      CTRL_BREAK_EVENT,
      CTRL_CLOSE_EVENT,
      /// <summary>
      /// Values 3 and 4 are skipped, so logoff is 5 and shutdown, following it, is 6.
      /// </summary>
      CTRL_LOGOFF_EVENT = 5,
      CTRL_SHUTDOWN_EVENT
    }

    public delegate bool HandlerRoutine(CtrlTypes CtrlType);

    /// <summary>
    /// Where this export is missing, the call in Main throws, and Main catches that and carries on
    /// without the handler.
    /// </summary>
    [DllImport("Kernel32", EntryPoint = "SetConsoleCtrlHandler")]
    public static extern bool SetConsoleCtrlHandler(HandlerRoutine Handler, bool Add);
  }

}
