using System.Diagnostics;

namespace FensaFen.Core {
  /// <summary>
  /// A collection of debugging methods that can be called to assert or write debug information.
  /// With the exception of the <see cref="DebugFns.DebugFns"/> class, 
  /// all functions in this class have a <see cref="ConditionalAttribute"/> on the method, based on the 
  /// value of the configuration string 'DEBUG'. This means that calls to these 
  /// functions are compiled only if the 'DEBUG' configuration constant is set to 'true' in the
  /// Debug "Compiler" property page for a VS project. 
  /// </summary>
  public class DebugFns : TraceFns {

    /// <summary>
    /// The private constructor prevents instances; all members are static.
    /// </summary>
    private DebugFns() {
    }

    #region Debug Methods

    /// <overloads>Asserts the specified condition is true.</overloads>
    /// <summary>
    ///   Asserts that a condition is true. If false, an exception is thrown.
    /// </summary>
    /// <param name="condition">A Boolean value.</param>
    [Conditional("DEBUG")]
    public static void Assert(bool condition) {
      StackAssert(condition, "");
    }

    /// <summary>
    ///   Asserts that a condition is true. If false, an exception is thrown.
    /// </summary>
    /// <param name="condition">A Boolean value.</param>
    /// <param name="message">A message to write to the debugger file.</param>
    [Conditional("DEBUG")]
    public static void Assert(bool condition, string message) {
      StackAssert(condition, message);
    }

    /// <summary>
    /// Causes the program to fail.  Emits a message and then throws a <see cref="DebugAssertionException"/>.
    /// </summary>
    /// <param name="message">A message to be included in the exception text.</param>
    [Conditional("DEBUG")]
    public static void Fail(string message) {
      StackFail(message);
    }

    /// <summary>
    /// Writes a line of information into the debugger log. This call is <c>respected</c> only when the DEBUG
    /// system constant is defined.
    /// </summary>
    /// <param name="message">What to be written to the debugger log. ToString() is called in the object.</param>
    [Conditional("DEBUG")]
    public static void WriteLine(object message) {
      // A null message writes nothing rather than failing.
      if (message == null) return;
      StackWriteLineIf(true, message.ToString());
    }

    /// <summary>
    /// Conditionally writes a line of information into the debugger log. This call is <c>respected</c> only when the DEBUG
    /// system constant is defined.
    /// </summary>
    /// <param name="condition">The condition to test for.</param>
    /// <param name="message">What to be written to the debugger log. ToString() is called in the object.</param>
    [Conditional("DEBUG")]
    public static void WriteLineIf(bool condition, object message) {
      // A null message writes nothing whatever the condition; the condition itself is passed on to
      // the write.
      if (message == null) return;
      StackWriteLineIf(condition, message.ToString());
    }
    #endregion Debug Methods
  }
}
