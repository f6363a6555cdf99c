namespace FensaFen.EntityModel {
  public partial class SaveWorkState {

    /// <summary>
    /// Readies a work state that reached the server for the save. The server's copy comes from
    /// deserialization (WCF, or DeepClone for an in-process client), which already rebuilds its
    /// aspects through EntitiesToSerialize, so nothing more is needed here.
    /// </summary>
    internal void PreSaveServerProcessing() {
    }

    /// <summary>
    /// Readies the saved work state to go back to the client. The saved aspects go back as they are:
    /// the client merges them into its cache by key (EntityManager.SaveEntitiesPostProcessing).
    /// </summary>
    internal void PostSaveServerProcessing() {
    }
  }
}
