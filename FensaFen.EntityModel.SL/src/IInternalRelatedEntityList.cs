/*
 * Receives notice when a pending related entity list has been resolved.
 */
namespace FensaFen.EntityModel {
  internal interface IInternalRelatedEntityList {
    void OnPendingEntityListResolved(IInternalRelatedEntityList relatedEntityList);
  }
}
