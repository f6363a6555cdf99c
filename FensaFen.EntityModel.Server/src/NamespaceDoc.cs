namespace FensaFen.EntityModel.Server
{
  /// <summary>
  /// The FensaFen.EntityModel.Server namespace contains a set of extensibility types
  /// for use with any remote database or service.
  /// </summary>
  public class NamespaceDoc
  {
  }
}
