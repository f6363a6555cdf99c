namespace FensaFen.EntityModel {
  /// <summary>
  /// The XML namespaces of the entity model's data contracts.
  /// </summary>
  public static class DataContractNamespaces {
    /// <summary>
    /// The namespace of the cache, relation and reference contracts.
    /// </summary>
    public const string NameSpace2009V1 = "http://fensafen.com/EntityModel/2009/V1";
  }
}
