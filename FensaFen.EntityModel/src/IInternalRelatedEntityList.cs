/*
 * Receives notice when a pending related entity list is resolved.
 */
namespace FensaFen.EntityModel {
  internal interface IInternalRelatedEntityList {
    void OnPendingEntityListResolved(IInternalRelatedEntityList relatedEntityList);
  }
}
