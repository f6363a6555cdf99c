using System;

namespace FensaFen.EntityModel {
  /// <summary>
  /// Base class for EventArgs specific to Entity changes.
  /// </summary>
  public abstract class EntityChangeEventArgs : EventArgs {

    /// <summary>
    /// Create a new instance of this class.
    /// </summary>
    /// <param name="wrapper">The EntityWrapper this event pertains to.</param>
    protected EntityChangeEventArgs(EntityWrapper wrapper) {
      // The wrapper can be a null entity; Entity and NativeEntity below read through it on every
      // access.
      EntityWrapper = wrapper;
    }

    /// <summary>
    /// The Entity or NullEntity this event applies to.
    /// </summary>
    public EntityWrapper EntityWrapper { get; private set; }

    /// <summary>
    /// Returns the entity being wrapped by this instance.  It's better to use this property
    /// and cast to a specific entity type than to use the imbedded cast here.
    /// </summary>
    public Object Entity { get { return EntityWrapper.Entity; } }

    /// <summary>
    /// Return the native entity being wrapped by this instance
    /// </summary>
    public Entity NativeEntity { get { return Entity as Entity; } }
  }
}
