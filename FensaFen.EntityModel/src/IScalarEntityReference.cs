/*
 * Internal scalar entity reference that can refresh after a foreign key change.
 */
namespace FensaFen.EntityModel {
  internal interface IScalarEntityReference : IEntityReference {
    void RefreshForFkChange();
  }
}
