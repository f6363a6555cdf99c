/*
 * Binds the generic enum-class property-grid converter to ConcurrencyStrategy, adding nothing of
 * its own.
 */
using FensaFen.EntityModel.Edm.Metadata;
using Microsoft.Data.Entity.Design.Extensibility;
using System.ComponentModel.Composition;
using System.ComponentModel;
namespace FensaFen.VisualStudio.OM.Designer {
  public class ConcurrencyStrategyTypeConverter : EnumClassTypeConverter<ConcurrencyStrategy> {
  }
} 
