namespace FensaFen.EntityModel.Server {
  /// <summary>
  /// Marks an entity server whose operations answer synchronously (the EntityServer contract's
  /// methods return their results directly).
  /// </summary>
  interface IEntityServerSync {
  }
}
