/*
 * Exported contract that lets components contribute extra types to the known-type set.
 */
using System;
using System.Collections.Generic;
using FensaFen.Core.Composition;

namespace FensaFen.EntityModel {
  [InterfaceExport(typeof(IKnownTypeProvider))]
  public interface IKnownTypeProvider {
    IEnumerable<Type> AddKnownTypes();
  }

}
