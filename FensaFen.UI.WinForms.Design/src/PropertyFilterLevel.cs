namespace FensaFen.UI.WinForms.Design {
  /// <summary>
  /// Members keep default numbering: None is 0, High is 2.
  /// </summary>
  public enum PropertyFilterLevel {
    None,
    FensaFenOnly,
    High
  }
}
