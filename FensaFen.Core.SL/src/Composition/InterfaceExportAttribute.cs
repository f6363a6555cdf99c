/*
 * Declares an inherited export attribute that may also be placed on interfaces, so types deriving
 * from or implementing a marked type are exported under the given type. It defines no properties
 * of its own.
 */
using System;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.ComponentModel.Composition.Primitives;

namespace FensaFen.Core.Composition
{
  [MetadataAttribute]
  [AttributeUsageAttribute(AttributeTargets.Class | AttributeTargets.Method | AttributeTargets.Property
  | AttributeTargets.Field | AttributeTargets.Interface, AllowMultiple = true, Inherited = false)]

  public class InterfaceExportAttribute : InheritedExportAttribute
  {
    public InterfaceExportAttribute(Type exportedType)
      : base(exportedType)
    {

    }
  }
}
