using System;

namespace FensaFen.Core.DomainServices {
  /// <summary>
  /// Marks a server class whose query, insert/update/delete and remote server methods the
  /// entity server finds and offers to clients (see UdtMethodMap).
  /// </summary>
  [AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = true)]
  public sealed class EnableClientAccessAttribute : Attribute {
  }
}
