/*
 * Inherited MEF export attribute that may also be placed on interfaces. It adds no IsDefault
 * metadata, so DefaultsCatalog leaves its exports out.
 */
using System;
using System.ComponentModel.Composition;

namespace FensaFen.Core.Composition {
  [global::System.ComponentModel.Composition.MetadataAttribute()]
  [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Interface,
    AllowMultiple = true, Inherited = false)]
  public class InterfaceExportAttribute : InheritedExportAttribute {
    public InterfaceExportAttribute(Type exportedType) : base(exportedType) { }

  }
}
