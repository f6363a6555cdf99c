/*
 * Creates a server EntityManager; the SaveWorkState argument defaults to null.
 */
namespace FensaFen.EntityModel {
  internal interface IEntityServerHelper {
    EntityManager CreateServerEntityManager(SaveWorkState workState = null);
  }
}
