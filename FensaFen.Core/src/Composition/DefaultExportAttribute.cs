/*
 * Marks a class or member as a MEF export of the given type, and adds IsDefault metadata that
 * DefaultsCatalog requires before it will return an export.
 */
using System;
using System.ComponentModel.Composition;

namespace FensaFen.Core.Composition {
  [global::System.ComponentModel.Composition.MetadataAttribute()]
  [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Field,
    AllowMultiple = true, Inherited = false)]
  public class DefaultExportAttribute : InheritedExportAttribute {
    public DefaultExportAttribute(Type exportedType) : base(exportedType) {
      IsDefault = true;
    }

    public bool IsDefault { get; internal set; }
  }
}
