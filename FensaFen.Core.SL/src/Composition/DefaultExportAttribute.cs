/*
 * Declares an inherited export attribute that is also a metadata attribute, so parts carrying it
 * expose IsDefault, which the constructor sets to true, in their export metadata.
 */
using System;
using System.ComponentModel.Composition;

namespace FensaFen.Core.Composition
{
  [AttributeUsageAttribute(AttributeTargets.Class | AttributeTargets.Method
    | AttributeTargets.Property | AttributeTargets.Field, AllowMultiple = true, Inherited = false)]
  [MetadataAttribute]
  public class DefaultExportAttribute : InheritedExportAttribute
  {
    public DefaultExportAttribute(Type exportedType)
      : base(exportedType)
    {
      IsDefault = true;
    }

    public bool IsDefault { get; internal set; }
  }
}
