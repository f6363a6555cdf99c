namespace FensaFen.Core {
  /// <summary>
  /// Marks a type whose values are converted by its static <c>CustomConvert(IEnumerable)</c> method when
  /// anonymous or dynamic types are built (see <see cref="AnonymousFns.CustomConvert"/>).
  /// </summary>
  public interface INeedsCustomConversion {
  }
}
