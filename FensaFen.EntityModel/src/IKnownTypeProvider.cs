using FensaFen.Core.Composition;
using System;
using System.Collections.Generic;

namespace FensaFen.EntityModel {

  /// <summary>
  /// Exportable interface for registering Known Types.
  /// </summary>
  [InterfaceExport(typeof(IKnownTypeProvider))]
  public interface IKnownTypeProvider {
     /// <summary>
     /// Gets the <see cref="Type">Known Types</see> provided by this interface.
     /// </summary>
     IEnumerable<Type> AddKnownTypes();
  }
}
