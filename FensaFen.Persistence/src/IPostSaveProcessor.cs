using System.Data;

namespace FensaFen.Persistence {

  /// <summary>
  /// Defines an object that can be called on the client or server by the IPersistenceService.SaveChanges method after it is done saving data.
  /// </summary>
  public interface IPostSaveProcessor {

    /// <summary>
    /// Allows the IPersistenceService to inject the client DataSet that is being saved.
    /// </summary>
    /// <param name="dataSet">The client DataSet that is being saved.</param>
    void InjectDataSet(DataSet dataSet);

    /// <summary>
    /// Instructs the PersistenceService to perform the post save actions.
    /// </summary>
    void DoPostSave();
  }
}
