/*
 * Gives each SaveStatus value a boolean test that is true only for that single enum member; for
 * example, WasCancelled is true only for Cancelled.
 */
namespace FensaFen.EntityModel {
  public static class SaveStatusExtensions {
    public static bool WasCancelled(this SaveStatus op) {
      return op == SaveStatus.Cancelled;
    }
    public static bool WasExceptionHandled(this SaveStatus op) {
      return op == SaveStatus.ExceptionHandled;
    }
    public static bool WasNoOperation(this SaveStatus op) {
      return op == SaveStatus.NoOperation;
    }
    public static bool WasNormal(this SaveStatus op) {
      return op == SaveStatus.Normal;
    }
  }
}
