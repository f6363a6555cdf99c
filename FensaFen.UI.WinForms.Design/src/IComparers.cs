/*
 * Case-insensitive comparers that order assemblies by full name, binding declarations by property
 * path and property descriptors by name. They serve both generic and non-generic sorting. A null
 * item compares as an empty string, so nulls sort before any non-empty key.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Reflection;

namespace FensaFen.UI.WinForms.Design {
  public class AssemblyComparer : IComparer<Assembly>, IComparer {
    public AssemblyComparer() : base() {}

    public int Compare(Assembly pX, Assembly pY) {
      var x = pX != null ? pX.FullName : String.Empty;
      var y = pY != null ? pY.FullName : String.Empty;
      return String.Compare(x, y, true);
    }

    /// <summary>
    /// The non-generic overload casts its arguments, so a non-null argument of another type throws
    /// InvalidCastException.
    /// </summary>
    public int Compare(object pX, object pY) {
      var x = pX != null ? ((Assembly)pX).FullName : String.Empty;
      var y = pY != null ? ((Assembly)pY).FullName : String.Empty;
      return String.Compare(x, y, true);
    }
  }

  public class BindingDeclarationComparer : IComparer<BindingDeclaration>, IComparer {
    public BindingDeclarationComparer() : base() {}

    public int Compare(BindingDeclaration pX, BindingDeclaration pY) {
      var x = pX != null ? pX.PropertyPath : String.Empty;
      var y = pY != null ? pY.PropertyPath : String.Empty;
      return String.Compare(x, y, true);
    }

    public int Compare(object pX, object pY) {
      var x = pX != null ? ((BindingDeclaration)pX).PropertyPath : String.Empty;
      var y = pY != null ? ((BindingDeclaration)pY).PropertyPath : String.Empty;
      return String.Compare(x, y, true);
    }
  }

  /// <summary>
  /// Provides only the non-generic IComparer, so it suits ArrayList-style sorting of descriptors.
  /// </summary>
  public class PropertyDescriptorComparer : IComparer {
    public PropertyDescriptorComparer() : base() {}

    public int Compare(object pX, object pY) {
      var x = pX != null ? ((PropertyDescriptor)pX).Name : String.Empty;
      var y = pY != null ? ((PropertyDescriptor)pY).Name : String.Empty;
      return String.Compare(x, y, true);
    }
  }
}
