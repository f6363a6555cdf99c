/*
 * Object whose property values can be read raw for a given EntityVersion, written raw, validated
 * before and after a set, or set with change notification.
 */
using System;
using System.ServiceModel;
using FensaFen.Core;
using FensaFen.Validation;

namespace FensaFen.EntityModel {
  public interface IStructuralObject {
    SerializationContext SerializationContext { get; }
    EntityGroup EntityGroup { get; }
    VerifierEngine VerifierEngine { get; }

    Object GetValueRaw(DataEntityProperty property, EntityVersion version);
    void SetValueRaw(DataEntityProperty property, Object newValue);

    /// <summary>
    /// Pre-set validation returns a Boolean, while post-set validation returns nothing to check.
    /// </summary>
    Boolean ValidatePropertyBeforeSet(EntityProperty property, Object newValue);
    void ValidatePropertyAfterSet(EntityProperty property, Object newValue);
    void SetValueWithChangeNotification(DataEntityProperty property, Object newValue);

  }
}
