namespace FensaFen.DevTools.Orm {
  /// <summary>
  /// List of MetaDataSource instances.
  ///</summary>
  public class MetaDataSourceList : MetaBaseList<MetaDataSource> {
    public MetaDataSourceList()
      : base() {
    }

    /// <summary>
    /// OrmRoot should be set as the Parent prior to this call
    /// </summary>
    public override void Register(OrmRoot pRoot) {
      base.Register(pRoot);
    }

    /// <summary>
    /// The item is read before removal so its id can be released from the root afterwards. Root
    /// must be set.
    /// </summary>
    protected override void RemoveItem(int index) {
      MetaDataSource metaDataSource = this[index];
      base.RemoveItem(index);
      Root.DeregisterId(metaDataSource.DataSourceId);
    }

  }
}
