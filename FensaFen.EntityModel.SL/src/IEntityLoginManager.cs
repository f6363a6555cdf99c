/*
 * Declares the login contract: Login turns a credential into an IPrincipal for an entity manager,
 * and Logout takes that principal back.
 */
using System.Security.Principal;
using FensaFen.Core.Composition;

namespace FensaFen.EntityModel {

  /// <summary>
  /// Authenticates users.
  /// </summary>
  [InterfaceExport(typeof(IEntityLoginManager))]
  public interface IEntityLoginManager {
    IPrincipal Login(ILoginCredential credential, EntityManager entityManager);
    void Logout(IPrincipal principal, EntityManager entityManager);
  }
}
