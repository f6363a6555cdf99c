using System;

namespace FensaFen.Util {

  /// <summary>
  /// SetterDelegate - Delegate for calling into an Object's SET method.
  /// </summary>
  public delegate void SetterDelegate(
    object pObject,
    object pValue);

  /// <summary>
  /// GetterDelegate - Delegate for calling into an Object's GET method.
  /// </summary>
  public delegate object GetterDelegate(
    object pObject);

  /// <summary>IterSelectDelegate - Delegate used by IteratorUtil.SelectReturn</summary>
  /// A client specified IterSelectDelegate instance returns true if an object
  /// passed to it preserves the object within some client-defined context.
  public delegate bool IterSelectDelegate(
    object o);

  /// <summary>
  /// Parameterless callback, assigned to IConsoleService.ConsoleHandler for control-type console
  /// messages.
  /// </summary>
  public delegate void ConsoleHandlerDelegate();

}
