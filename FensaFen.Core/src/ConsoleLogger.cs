// ReSharper disable once CheckNamespace
namespace FensaFen.Core {
  public class ConsoleLogger : ITraceLogger {
    public bool IsSingleThreaded { get { return false; } }

    /// <summary>
    /// Prints the message's ToString() text to standard output; a null message prints an empty
    /// line.
    /// </summary>
    public void Log(object message) {
      System.Console.WriteLine(message);
    }
  }
}
