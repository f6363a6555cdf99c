/*
 * Bit flags naming attribute kinds; each value is a distinct power of two, so kinds combine.
 */
using System;

namespace FensaFen.EntityModel.Edm.Metadata
{
  [Flags]
  public enum AttributeType: int
  {
    None = 0,
    Bindable = 1,
    Validation = 2,
    DisplayName = 4,
    Editable = 8,
    ReadOnly = 16,
    Metadata = 32,
    DefaultValue = 64,
    Key = 128
  }
}
