using System;
using System.Linq.Expressions;
using System.Security.Principal;
using System.ServiceModel;
using System.Diagnostics.CodeAnalysis;
using FensaFen.Core;
using FensaFen.Validation;
using FensaFen.EntityModel.Security;

namespace FensaFen.EntityModel {
  /// <summary>
  /// Base class for all entity changed domain events
  /// </summary>
  public abstract class EntityChangeEventArgs : EventArgs {
    /// <summary>
    /// Used for domain event handlers.
    /// </summary>
    /// <param name="entityAspect">The affected EntityAspect.</param>
    protected EntityChangeEventArgs(EntityAspect entityAspect) {
      // Entity and NativeEntity read through this wrapper, so a null wrapper makes them throw.
      EntityAspect = entityAspect;
    }

    /// <summary>
    /// The <see cref="EntityAspect"/> that wraps the entity associated with this
    /// event.
    /// </summary>
    public EntityAspect EntityAspect { get; private set; }

    ///<summary>
    /// The <see cref="EntityAspect"/> that wraps the entity associated with
    /// this event.
    ///</summary>
    [Obsolete("Use EntityAspect instead.")]
    public EntityAspect EntityWrapper { get { return EntityAspect; } }

    /// <summary>
    /// The application entity associated with this event.
    /// </summary>
    public object Entity { get { return EntityAspect.Entity; } }

    /// <summary>
    /// The <see cref="IEntity"/> associated with this event.
    /// </summary>
    public IEntity NativeEntity { get { return Entity as IEntity; } }

  }

  /// <summary>
  /// Base class for all entity changing domain events.
  /// </summary>
  public abstract class EntityChangeCancelEventArgs : EntityChangeEventArgs {
    /// <summary>
    /// Used for domain event handlers.
    /// </summary>
    /// <param name="wrapper">The affected EntityAspect.</param>
    protected EntityChangeCancelEventArgs(EntityAspect wrapper) : base(wrapper) { }

    /// <summary>
    /// Indicates requested change in the target entity will be cancelled.
    /// </summary>
    public bool Cancel { get; set; }
  }
}
