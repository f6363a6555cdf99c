namespace FensaFen.EntityModel {

  /// <summary>
  /// Domain event args for events <see cref="EntityManager.EntityChanged"/>, dispatched when a change to an 
  /// <see cref="Entity"/> has occurred through a call to <see cref="PersistenceManager.SaveChanges"/> or Mark* 
  /// methods on <see cref="EntityManager"/>. Not cancellable.
  /// </summary>
  public class EntityChangedEventArgs : EntityChangeEventArgs {

    /// <summary>
    /// Used for domain event handlers.
    /// </summary>
    /// <param name="wrapper">The affected EntityAspect.</param>
    /// <param name="action">The intended action.</param>
    public EntityChangedEventArgs(EntityAspect wrapper, EntityAction action) : base(wrapper) {
      // The action is recorded as given and cannot be changed or cancelled.
      Action = action;
    }

    /// <summary>
    /// The action chosen by the user.
    /// </summary>
    public EntityAction Action { get; private set; }
  }
}
