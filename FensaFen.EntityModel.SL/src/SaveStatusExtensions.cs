using FensaFen.Core;
using FensaFen.EntityModel.Validation;

namespace FensaFen.EntityModel {
  /// <summary>
  /// Extension methods for <see cref="FensaFen.EntityModel.SaveStatus"/>
  /// </summary>
  
  public static class SaveStatusExtensions {

    /// <summary>
    /// Returns true if the status indicates the save operation was cancelled.
    /// </summary>

    public static bool WasCancelled(this SaveStatus op) {
      // Each helper tests exactly one SaveStatus value; combine them when several outcomes count
      // as success.
      return op == SaveStatus.Cancelled;
    }

    /// <summary>
    /// Returns true if the status indicates an exception occured and was handled in the PostSave method.
    /// </summary>

    public static bool WasExceptionHandled(this SaveStatus op) {
      return op == SaveStatus.ExceptionHandled;
    }

    /// <summary>
    /// Returns true if the status indicates the save operation completed without sending any entities to the server.
    /// </summary>

    public static bool WasNoOperation(this SaveStatus op) {
      // NoOperation is distinct from Normal, so callers wanting "nothing failed" must check both,
      // as CompletedNormally does.
      return op == SaveStatus.NoOperation;
    }

    /// <summary>
    /// Returns true if the status indicates the operation completed normally
    /// </summary>

    public static bool WasNormal(this SaveStatus op) {
      return op == SaveStatus.Normal;
    }
  }
}
