using System;
using System.Linq.Expressions;

namespace FensaFen.EntityModel {

  /// <summary>
  /// Domain event args for events <see cref="EntityManager.EntityChanging"/>, dispatched when an attempt is 
  /// made to change an <see cref="Entity"/> through a call to <see cref="PersistenceManager.SaveChanges"/> or 
  /// Mark* methods on <see cref="EntityManager"/>.
  /// </summary>
  public class EntityChangingEventArgs : EntityChangeCancelEventArgs {

    /// <summary>
    /// Used for domain event handlers.
    /// </summary>
    /// <param name="wrapper">The affected EntityAspect.</param>
    /// <param name="action">The intended action.</param>
    public EntityChangingEventArgs(EntityAspect wrapper, EntityAction action) : base(wrapper) {
      // Action is fixed; only Cancel can be changed by handlers.
      Action = action;
      Cancel = false;
    }

    /// <summary>
    /// The intended action.
    /// </summary>
    public EntityAction Action { get; private set; }

  }
}
