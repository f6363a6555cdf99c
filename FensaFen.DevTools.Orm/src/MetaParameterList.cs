namespace FensaFen.DevTools.Orm {
  /// <summary>
  /// List of MetaParameter objects.
  ///</summary>
  public class MetaParameterList : MetaBaseList<MetaParameter> {
    /// <summary>
    /// Parent wiring and modification marking come from MetaBaseList.
    /// </summary>
    public MetaParameterList()
      : base() {
    }
  }
}
