using FensaFen.Core.Composition;

namespace FensaFen.Core {
  /// <summary>
  /// Represents a trace logging destination.
  /// </summary>
  public interface ITraceLogger {

    /// <summary>
    /// Whether logger will be called from only one thread. See <see cref="TracePublisher"/> for details.
    /// </summary>
    bool IsSingleThreaded { get; }

    /// <summary>
    /// Method invoked when a new trace message is available for logging.
    /// </summary>
    /// <param name="message">Trace information</param>
    void Log(object message);

  }

  [InterfaceExport(typeof(ITraceLoggerProvider))]
  public interface ITraceLoggerProvider {
    /// <summary>
    /// Each provider supplies one logger, whose IsSingleThreaded decides how it may be called.
    /// </summary>
    ITraceLogger GetLogger();
  }
}
