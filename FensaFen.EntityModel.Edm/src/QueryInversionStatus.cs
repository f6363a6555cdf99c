namespace FensaFen.EntityModel.Edm {
  /// <summary>
  /// What the server does about inverting a query, as worked out from its QueryInversionMode.
  /// </summary>
  internal enum QueryInversionStatus {
    DoNotInvert,
    TryToInvert,
    MustInvert
  }
}
