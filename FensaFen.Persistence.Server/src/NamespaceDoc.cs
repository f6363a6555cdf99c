/*
 * Declares an empty public class in this namespace, with no members.
 */
namespace FensaFen.Persistence.Server {
  public class NamespaceDoc {
  }
}
