/*
 * Converts BindableMode values for the property grid through EnumClassTypeConverter.
 */
using System.ComponentModel;
using FensaFen.Core;
using FensaFen.EntityModel.Edm.Metadata;

namespace FensaFen.VisualStudio.OM.Designer {
  public class BindableModeTypeConverter : EnumClassTypeConverter<BindableMode> {
  }
}
