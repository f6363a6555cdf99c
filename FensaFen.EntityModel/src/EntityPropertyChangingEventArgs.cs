namespace FensaFen.EntityModel {
  /// <summary>
  /// Domain event args used with the <see cref="EntityManager.EntityPropertyChanging"/> event, 
  /// dispatched when an attempt is made to set a property's value on an <see cref="Entity"/>.
  /// </summary>
  public class EntityPropertyChangingEventArgs : EntityChangeCancelEventArgs {
    /// <summary>
    /// Used for domain event handlers.
    /// </summary>
    /// <param name="wrapper">The affected EntityAspect.</param>
    /// <param name="property">Affected property.</param>
    /// <param name="value">The new intended value for the property.</param>
    public EntityPropertyChangingEventArgs(EntityAspect wrapper, EntityProperty property, object value)
      : base(wrapper) {
        // In the simple case the parent is the top-level wrapper and both property slots hold the
        // same property.
        ProposedValueParent = wrapper;
        Property = property;
        ProposedValueProperty = property;
        ProposedValue = value;
        // Cancel starts false on each instance; handlers set it to stop the change.
        Cancel = false;
    }

    /// <summary>
    /// Used for for event args where the top level wrapper, top level property, and
    /// proposed value are different. See <see cref="ProposedValueParent"/> and
    /// <see cref="ProposedValueProperty"/> for a full explanation.
    /// </summary>
    /// <param name="topLevelWrapper">The top level wrapped entity of the entity with the change requested.</param>
    /// <param name="topLevelProperty">The top level property being changed.</param>
    /// <param name="proposedValueParent">The entity with the proposed value.</param>
    /// <param name="proposedValueProperty">The property with the proposed value.</param>
    /// <param name="value">The new intended value for the property.</param>
    public EntityPropertyChangingEventArgs(EntityAspect topLevelWrapper, EntityProperty topLevelProperty,
      object proposedValueParent, EntityProperty proposedValueProperty, object value)
      : base(topLevelWrapper) {
        // For nested or composite key changes the parent and inner property differ from the top
        // level; compare Property with ProposedValueProperty to tell the cases apart.
        ProposedValueParent = proposedValueParent;
        Property = topLevelProperty;
        ProposedValueProperty = proposedValueProperty;
        ProposedValue = value;
        Cancel = false;
    }

    /// <summary>
    /// The top level property with the proposed change being handled by this instance.
    /// </summary>
    public EntityProperty Property { get; private set; }

    /// <summary>
    /// In the case where Property refers to a top level (simple or complex) property, 
    /// contains a copy of <see cref="EntityChangeEventArgs.EntityAspect"/>. In the case where Property
    /// is part of a Composite Key or complex properties, this property contains
    /// the object (entity or complex object) that has the property being changed..
    /// </summary>
    public object ProposedValueParent { get; private set; }

    /// <summary>
    /// In the case where Property refers to a top level (simple or complex) property, then 
    /// <see cref="Property"/>, contains a copy of the same reference For
    /// Composite Key, or complex properties, this property contains the property that is being changed.
    /// </summary>
    public EntityProperty ProposedValueProperty { get; private set; }

    /// <summary>
    /// The new value of the property, may be changed by an event handlers.
    /// Default is the value passed in when the event args were created.
    /// </summary>
    public object ProposedValue { get; set; }
  }
}
