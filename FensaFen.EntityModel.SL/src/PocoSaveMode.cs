/*
 * Save modes; Default is zero, and the other values name a save adapter or convention-found
 * methods.
 */
namespace FensaFen.EntityModel {
  public enum PocoSaveMode {
    Default,
    UseEntitySaveAdapter,
    UseMethodsDiscoveredViaConvention
  }
}
