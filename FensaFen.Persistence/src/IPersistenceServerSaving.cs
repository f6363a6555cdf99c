namespace FensaFen.Persistence {
  /// <summary>
  /// Declares a method called before an EntityDataSet is returned for a save operation if an IPersistenceServerSaving instance is configured on the server.
  /// </summary>
  public interface IPersistenceServerSaving {
    /// <summary>Called after an EntityDataSetSurrogate is received for a save operation </summary>
    /// <param name="pArgs">The event arguments.</param>
    void OnSaving(PersistenceServerSavingEventArgs pArgs);
  }
}
