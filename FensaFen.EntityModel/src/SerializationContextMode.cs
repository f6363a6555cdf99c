namespace FensaFen.EntityModel {

 /// <summary>
 /// Enumeration used to selected a SerializationContext
 /// </summary>
 public enum SerializationContextMode {
  /// <summary>
  /// Use the DefaultSerializationContext
  /// </summary>
  Default = 0,
  /// <summary>
  /// Use the StandardSerializationContext
  /// </summary>
  Standard = 1,
  /// <summary>
  /// Uses the AlternateSerializationContext
  /// </summary>
  Alternate = 2
 }
}
