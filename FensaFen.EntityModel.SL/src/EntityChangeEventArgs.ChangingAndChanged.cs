using System;
using FensaFen.EntityModel;
using FensaFen.Core;
using System.ComponentModel.DataAnnotations;

namespace FensaFen.EntityModel {
  /// <summary>
  /// Invoked before the property value of a <see cref="Entity"/> in the <see cref="EntityManager"/> changes.
  /// Also invoked before the <see cref="EntityAction"/> specified by the provided <see cref="EntityWrapper"/> is performed on the Entity in the EntityManager.
  /// </summary>
  public abstract class EntityChangeCancelEventArgs : EntityChangeEventArgs {

    /// <summary>
    /// Constructs a new instance.  Accessible only to subclasses. 
    /// </summary>
    /// <param name="wrapper">Wrapper of the entity whose property is changing or getting a new value.</param>
    protected EntityChangeCancelEventArgs(EntityWrapper wrapper)
      : base(wrapper) {
    }

    /// <summary>
    /// Indicates whether the callback should cancel further processing.
    /// </summary>
    public bool Cancel { get; set; }
  }

  /// <summary>
  /// Invoked before the property value of a <see cref="Entity"/> in the <see cref="EntityManager"/> changes.
  /// </summary>
  public class EntityPropertyChangingEventArgs : EntityChangeCancelEventArgs {

    /// <summary>
    /// Constructs a new instance.
    /// </summary>
    /// <param name="wrapper">Wrapper of the entity whose property is changing or getting a new value.</param>
    /// <param name="property">Metadata for the property that is changing or getting a new value.</param>
    /// <param name="value">Proposed new value.</param>
    public EntityPropertyChangingEventArgs(EntityWrapper wrapper, EntityProperty property, object value)
      : base(wrapper) {
      // For a change made directly on the entity, the wrapper is the parent and one property fills
      // both roles. The five-argument constructor keeps them apart when the change happens inside
      // a nested complex object.
      this.ProposedValueParent = wrapper;
      this.Property = property;
      this.ProposedValueProperty = property;
      // ProposedValue has a public setter, so a handler can replace the value. Whatever the last
      // handler leaves here is what the event carries afterwards.
      this.ProposedValue = value;
      // A change goes ahead unless a handler sets Cancel to true.
      this.Cancel = false;
    }

    /// <summary>
    /// Constructs a new instance.
    /// </summary>
    /// <param name="topLevelWrapper">Wrapper for the top-level entity whose property is changing or getting a new value.</param>
    /// <param name="topLevelProperty">EntityProperty corresponding to the top-level property that is changing.</param>
    /// <param name="proposedValueParent">Object whose property is changing or getting a new value.</param>
    /// <param name="proposedValueProperty">EntityProperty corresponding to the new value's parent's property that is changing.</param>
    /// <param name="value">Proposed new value.</param>
    public EntityPropertyChangingEventArgs(EntityWrapper topLevelWrapper, EntityProperty topLevelProperty, Object proposedValueParent, EntityProperty proposedValueProperty, Object value)
      : base(topLevelWrapper) {
      // Property always names the top-level property on the wrapped entity. ProposedValueProperty
      // names the property on ProposedValueParent, which may be a complex object nested inside the
      // wrapper. Handlers that only check Property still see the top-level property when a nested
      // value changes.
      this.ProposedValueParent = proposedValueParent;
      this.Property = topLevelProperty;
      this.ProposedValueProperty = proposedValueProperty;
      this.ProposedValue = value;
      // Every cancelable constructor starts with Cancel false, so handlers opt in to cancelling.
      this.Cancel = false;
    }

    /// <summary>
    /// Returns the EntityProperty that is changing its value .
    /// </summary>
    public EntityProperty Property { get; private set; }

    /// <summary>
    /// Object on which the property is changing its value.  Note that this object might be inside the EntityWrapper or might be a nested complex property inside the wrapper.
    /// </summary>
    public object ProposedValueParent { get; private set; }

    /// <summary>
    /// EntityProperty corresponding to the parent of the ProposedValue.
    /// </summary>
    public EntityProperty ProposedValueProperty { get; private set; }

    /// <summary>
    /// Returns the value of the property after the change.
    /// </summary>
    public object ProposedValue { get; set; }
  }

  /// <summary>
  /// Invoked after the property value of a <see cref="Entity"/> in the <see cref="EntityManager"/> has changed.
  /// </summary>
  public class EntityPropertyChangedEventArgs : EntityChangeEventArgs {

    /// <summary>
    /// Constructs a new instance.
    /// </summary>
    /// <param name="wrapper">Wrapper of the entity whose property has changed or gotten a new value.</param>
    /// <param name="property">Metadata for the property that has changed or gotten a new value.</param>
    /// <param name="newValue">New value.</param>
    public EntityPropertyChangedEventArgs(EntityWrapper wrapper, EntityProperty property, object newValue)
      : base(wrapper) {
      // Same pairing as the changing event: wrapper and property fill both the top-level and the
      // parent roles for a direct change.
      this.NewValueParent = wrapper;
      this.Property = property;
      this.NewValueProperty = property;
      this.NewValue = newValue;
    }

    /// <summary>
    /// Constructs a new instance.
    /// </summary>
    /// <param name="topLevelWrapper">Wrapper for the top-level entity whose property is changing or getting a new value.</param>
    /// <param name="topLevelProperty">EntityProperty corresponding to the top-level property that is changing.</param>
    /// <param name="newValueParent">Object whose property is changing or getting a new value.</param>
    /// <param name="newValueProperty">EntityProperty corresponding to the new value's parent's property that is changing.</param>
    /// <param name="value">New value.</param>
    public EntityPropertyChangedEventArgs(EntityWrapper topLevelWrapper, EntityProperty topLevelProperty, Object newValueParent, EntityProperty newValueProperty, object value)
      : base(topLevelWrapper) {
      // Property stays the top-level property, and NewValueParent and NewValueProperty point at
      // the nested object that actually changed.
      this.NewValueParent = newValueParent;
      this.Property = topLevelProperty;
      this.NewValueProperty = newValueProperty;
      this.NewValue = value;
    }

    /// <summary>
    /// Returns the EntityProperty that has changed its value.
    /// </summary>
    public EntityProperty Property { get; private set; }

    /// <summary>
    /// Returns the EntityProperty of the NewValue's parent that has changed its value.
    /// </summary>
    public EntityProperty NewValueProperty { get; private set; }

    /// <summary>
    /// Object on which the property has changed its value.  Not that this object might be inside the EntityWrapper or might be a nested complex property inside the wrapper.
    /// </summary>
    public object NewValueParent { get; private set; }

    /// <summary>
    /// Returns the value of the property after the change.
    /// </summary>
    public object NewValue { get; set; }
  }

  /// <summary>
  /// Invoked before an <see cref="EntityAction"/> performed on a <see cref="Entity"/> in the <see cref="EntityManager"/>. 
  /// </summary>
  public class EntityChangingEventArgs : EntityChangeCancelEventArgs {

    /// <summary>
    /// Construts a new instance. 
    /// </summary>
    /// <param name="wrapper">Wrapper of the entity on which the EntityAction is about to be performed.</param>
    /// <param name="action">EntityAction being performed.</param>
    public EntityChangingEventArgs(EntityWrapper wrapper, EntityAction action)
      : base(wrapper) {
      // Action events carry no property or value details, only the action and the cancel flag.
      this.Action = action;
      this.Cancel = false;
    }

    /// <summary>
    /// Returns the EntityAction that is about to be performed.
    /// </summary>
    public EntityAction Action { get; private set; }

  }

  /// <summary>
  /// Invoked after an <see cref="EntityAction"/> performed on a <see cref="Entity"/> in the <see cref="EntityManager"/>. 
  /// </summary>
  public class EntityChangedEventArgs : EntityChangeEventArgs {

    /// <summary>
    /// Construts a new instance. 
    /// </summary>
    /// <param name="wrapper">Wrapper of the entity on which the EntityAction has been performed.</param>
    /// <param name="action">EntityAction being performed.</param>
    public EntityChangedEventArgs(EntityWrapper wrapper, EntityAction action)
      : base(wrapper) {
      // This type derives from EntityChangeEventArgs rather than the cancelable base, so it has no
      // Cancel.
      this.Action = action;
    }

    /// <summary>
    /// Returns the EntityAction that has been performed.
    /// </summary>
    public EntityAction Action { get; private set; }

  }
}
