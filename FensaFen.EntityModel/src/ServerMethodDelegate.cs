using System.Security.Principal;

namespace FensaFen.EntityModel {
  /// <summary>
  /// Delegate for a server method. The first parameter will be the IPrincipal 
  /// representing the client, if any. The second parameter will be the server-side EntityManager.
  /// </summary>
  public delegate object ServerMethodDelegate(IPrincipal principal, EntityManager serverEntityManager, params object[] args);
}
