namespace FensaFen.DevTools.Orm {
  /// <summary>
  /// List of MetaPropertyPair objects.
  ///</summary>
  public class MetaPropertyPairList : MetaBaseList<MetaPropertyPair> {
    /// <summary>
    /// Parent wiring and modification marking come from MetaBaseList.
    /// </summary>
    public MetaPropertyPairList()
      : base() {
    }
  }
}
