namespace FensaFen.DevTools.Orm {
  /// <summary>
  /// A node of the model tree (items, lists and the root): its parent, the root it hangs under,
  /// and the marking of a change up the tree.
  /// </summary>
  public interface IHasParent {
    IHasParent Parent { get; }
    OrmRoot Root { get; }
    void MarkModified();
  }
}
