using IB = FensaFen.EntityModel.Edm.Metadata;

namespace FensaFen.VisualStudio.OM.Designer {
  /// <summary>
  /// TypeConverter for ConcurrencyStrategy.
  /// </summary>
  public class ConcurrencyStrategyTypeConverter : EnumClassTypeConverter<IB.ConcurrencyStrategy> {
  }
}
