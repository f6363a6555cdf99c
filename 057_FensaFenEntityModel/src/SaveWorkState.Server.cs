namespace FensaFen.EntityModel {
  public partial class SaveWorkState {

    /// <summary>
    /// Readies a work state that reached the server for the save.
    /// </summary>
    internal void PreSaveServerProcessing() {
    }

    /// <summary>
    /// Readies the saved work state to go back to the client.
    /// </summary>
    internal void PostSaveServerProcessing() {
    }
  }
}
