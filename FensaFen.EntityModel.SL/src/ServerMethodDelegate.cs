/*
 * Server method signature: it takes a principal, a server EntityManager and arguments, and returns
 * an Object.
 */
using System;
using System.Security.Principal;

namespace FensaFen.EntityModel {
  public delegate Object ServerMethodDelegate(IPrincipal principal, EntityManager serverEntityManager, params Object[] args);

}
