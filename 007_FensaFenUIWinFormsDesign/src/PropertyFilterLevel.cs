namespace FensaFen.UI.WinForms.Design {
  /// <summary>
  /// Members keep default numbering: Low is 0, High is 2.
  /// </summary>
  public enum PropertyFilterLevel {
    Low,
    Medium,
    High
  }
}
