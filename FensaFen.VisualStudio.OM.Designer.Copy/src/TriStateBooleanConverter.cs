/*
 * Binds the generic enum-class property-grid converter to TriStateBoolean.
 */
using FensaFen.EntityModel.Edm.Metadata;
using System.ComponentModel;
namespace FensaFen.VisualStudio.OM.Designer {
  public class TriStateBooleanConverter : EnumClassTypeConverter<TriStateBoolean> {
  }
} 
