namespace FensaFen.Persistence {
  /// <summary>
  /// Declares a method called after an EntityDataSet is received for a save operation if an IPersistenceServerSaved instance is configured on the server.
  /// </summary>
  public interface IPersistenceServerSaved {
    /// <summary>Called after an EntityDataSetSurrogate is received for a save operation </summary>
    /// <param name="pArgs">The event arguments.</param>
    void OnSaved(PersistenceServerSavedEventArgs pArgs);
  }
}
