namespace FensaFen.Persistence {

  /// <summary>
  /// Defines a factory that creates instances of IPostSaveProcessor.
  /// </summary>
  public interface IPostSaveFactory {

    /// <summary>
    /// Creates instances of IPostSaveProcessor.
    /// </summary>
    /// <param name="persistanceManager">Instance of a PersistenceManager that will be used to process the instance of the IPostSaveProcessor.</param>
    IPostSaveProcessor Create(PersistenceManager persistanceManager);
  }
}
