using IB = FensaFen.EntityModel.Edm.Metadata;

namespace FensaFen.VisualStudio.OM.Designer {
  /// <summary>
  /// TypeConverter for DevForceTemplate.
  /// </summary>
  public class DevForceTemplateTypeConverter : EnumClassTypeConverter<IB.DevForceTemplate> {
  }
}
