/*
 * Entity reference that can be refreshed after a foreign-key change.
 */
namespace FensaFen.EntityModel {
  internal interface IScalarEntityReference : IEntityReference {
    void RefreshForFkChange();
  }
}
