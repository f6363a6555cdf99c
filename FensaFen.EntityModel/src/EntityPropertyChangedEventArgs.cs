namespace FensaFen.EntityModel {

  /// <summary>
  /// Domain event args used with the <see cref="EntityManager.EntityPropertyChanged"/> event, 
  /// dispatched when the value of an <see cref="Entity"/> has changed.
  /// </summary>
  public class EntityPropertyChangedEventArgs : EntityChangeEventArgs {
    /// <summary>
    /// Used for domain event handlers.
    /// </summary>
    /// <param name="wrapper">The affected EntityAspect.</param>
    /// <param name="property">Affected property.</param>
    /// <param name="newValue">The new value for the property.</param>
    public EntityPropertyChangedEventArgs(EntityAspect wrapper, EntityProperty property, object newValue)
      : base(wrapper) {
        // Mirrors the changing args: in the simple case the parent is the wrapper and both
        // property slots match.
        NewValueParent = wrapper;
        Property = property;
        NewValueProperty = property;
        NewValue = newValue;
    }


    /// <summary>
    /// Used for for event args where the top level wrapper, top level property, and
    /// new value are different. See <see cref="NewValueParent"/> and
    /// <see cref="NewValueProperty"/> for a full explanation.
    /// </summary>
    /// <param name="topLevelWrapper">The top level wrapped entity of the entity with the property changed.</param>
    /// <param name="topLevelProperty">The top level property changed.</param>
    /// <param name="newValueParent">The entity with the changed property.</param>
    /// <param name="newValueProperty">The property that changed.</param>
    /// <param name="value">The new value for the property.</param>
    public EntityPropertyChangedEventArgs(EntityAspect topLevelWrapper, EntityProperty topLevelProperty,
      object newValueParent, EntityProperty newValueProperty, object value)
      : base(topLevelWrapper) {
        // Here the top-level property and the property actually changed may differ, as on a
        // complex value.
        NewValueParent = newValueParent;
        Property = topLevelProperty;
        NewValueProperty = newValueProperty;
        NewValue = value;
    }

    /// <summary>
    /// The top level property that was changed.
    /// </summary>
    public EntityProperty Property { get; private set; }

    /// <summary>
    /// The actual property that was changed. In the case where <see cref="EntityPropertyChangingEventArgs.Property"/> 
    /// points directly to the property that was changed,
    /// the value of this property will be the same as <see cref="EntityPropertyChangingEventArgs.Property"/>.
    /// In the case where Property refers to a top level complex property such as Name, or Company,
    /// NewValueProperty may be set to the first name property of Name, or the AddressProperty of company.
    /// </summary>
    public EntityProperty NewValueProperty { get; private set; }

    ///<summary>
    /// In the case where <see cref="EntityPropertyChangingEventArgs.Property"/> refers to a top level simple or
    /// complex type property such as AddressProperty or Company, this property contains a reference to the <see cref="EntityChangeEventArgs.Entity"/>.
    /// In the case where Property refers to a property on a complex property, then this property refers to the
    /// complex property itself. For example, if the AddressProperty.StreetProperty was the property
    /// being changed, then this property would refer to the AddressProperty instance. You can
    /// test the <see cref="EntityPropertyChangingEventArgs.Property"/> and this property for equality
    /// to see if the event <see cref="EntityPropertyChangingEventArgs.Property"/> was a top-level
    /// property like AddressProperty, or a complex property on AddressProperty like StreetProperty.
    ///</summary>
    public object NewValueParent { get; private set; }

    /// <summary>
    /// Event handlers may introduce a new value, which will be set when the event bubbling is complete.
    /// </summary>
    public object NewValue { get; set; }


  }
}
