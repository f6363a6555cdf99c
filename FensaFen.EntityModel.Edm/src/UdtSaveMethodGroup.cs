/*
 * Collects the insert, update and delete wrappers for one entity type, with one slot per kind. A
 * kind with no method leaves its slot null, and a second method of the same kind replaces the
 * first.
 */
using System;
using System.Collections.Generic;
using FensaFen.Core;

namespace FensaFen.EntityModel.Edm {
  internal class UdtSaveMethodGroup {
    public UdtSaveMethodGroup(IEnumerable<UdtSaveMethod> saveMethods) {
      saveMethods.ForEach(udtm => AddMethod(udtm));
    }
    
    private void AddMethod(UdtSaveMethod udtSaveMethod) {
      if (SaveType == null) {
        SaveType = udtSaveMethod.GetSaveType();
      } else if (SaveType != udtSaveMethod.GetSaveType()) {
        // The first method fixes SaveType, and any later method that names another type stops
        // construction.
        throw new InvalidOperationException("Invalid SaveType for " + udtSaveMethod.Method.Name);
      }
      switch (udtSaveMethod) {
        case UdtInsertMethod usm: UdtInsertMethod = usm; break;
        case UdtUpdateMethod usm: UdtUpdateMethod = usm; break;
        case UdtDeleteMethod usm: UdtDeleteMethod = usm; break;
      }
    }

    public Type SaveType { get; private set; }
    public UdtInsertMethod UdtInsertMethod { get; private set; }
    public UdtUpdateMethod UdtUpdateMethod { get; private set; }
    public UdtDeleteMethod UdtDeleteMethod { get; private set; }

  }
}
