namespace FensaFen.EntityModel {
  /// <summary>Event arguments for the <see cref="AutoCreateEntityEngine.PendingEntityResolved"/> event.</summary>
  public class PendingEntityResolvedEventArgs : System.EventArgs {
    /// <summary>Constructor</summary>
    /// <param name="entity"/>
    public PendingEntityResolvedEventArgs(object entity) {
      // Holds the resolved entity exactly as passed in.
      this.ResolvedEntity = entity;
    }

    /// <summary>The newly resolved entity.</summary>
    public object ResolvedEntity { get; private set; }
  }
}
