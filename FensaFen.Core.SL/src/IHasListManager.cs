namespace FensaFen.Core {
  /// <summary>
  /// Interface for testing whether a member supports setting or retrieving a list manager.
  /// </summary>
  public interface IHasListManager {
    /// <summary>
    /// Gets and sets the <see cref="IListManager"/>.
    /// </summary>
    IListManager ListManager { get; set; }
  }

}
