/*
 * Holds an entity's data property values in an array indexed by property ordinal, plus two
 * name-keyed backup maps, one for original values and one for proposed values. A tracked write
 * goes through SetValueWithChangeTracking, which calls TrackChange to save the pre-change value
 * the first time a property changes, and then SetValueRaw. GetValueRaw reads from the array or the
 * original map depending on the version asked for. RestoreBackupVersion writes a map back into the
 * array and discards it, while ClearBackupVersion only discards it. The serialization callbacks
 * set SerializationContext, which SetValueRaw checks so that it skips key re-indexing and
 * complex-object absorption during serialization.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Runtime.Serialization;
using System.Windows;
using FensaFen.Core;

namespace FensaFen.EntityModel {
  /// <summary>
  /// Base class for Entities.
  /// </summary>
  [DataContract(IsReference = true)]
  public abstract class Entity :  EntityWrapper  {

      /// <summary>
      ///   Creates a new Entity
      /// </summary>
      protected Entity() {
        var entityMetadata = EntityMetadataStore.Instance.GetEntityMetadata(this.GetType());
        // DefaultValues and DataProperties are indexed in parallel by i. Each complex-type slot
        // gets a fresh ComplexObject bound to this entity and property rather than the shared
        // default instance, so every entity owns its own complex objects.
        _currentValues =
          entityMetadata.DefaultValues.Select((v,i) =>
            v is ComplexObject ? ComplexObject.Create(this, entityMetadata.DataProperties[i]) : v)
              .ToArray();
      }

      [OnSerializing]
      internal void OnSerializing(StreamingContext context) {
          SerializationContext currentCtx = FensaFen.EntityModel.SerializationContext.ThreadLocalValue;
          // A thread-local context, when present, is copied rather than shared, so later changes
          // to it do not reach this entity.
          if (currentCtx != null) {
              SerializationContext = new SerializationContext(currentCtx);
          } else {
              SerializationContext = null;
          }

          // With no thread-local context, or one that is still in the Deserializing state, the
          // shared Serializing context is used so the entity is always marked as serializing.
          if (SerializationContext == null || SerializationContext.State == SerializationState.Deserializing) {
              SerializationContext = FensaFen.EntityModel.SerializationContext.Serializing;
          }
      }

      [OnSerialized]
      internal void OnSerialized(StreamingContext context) {
          // Clearing the context lets SetValueRaw go back to re-indexing keys and absorbing
          // complex objects.
          SerializationContext = null;
      }

      [OnDeserializing]
      internal void OnDeserializingMethod(StreamingContext context) {
          // A non-null context during deserialization makes SetValueRaw store incoming values
          // directly, without UpdatePrimaryKey or complex-object absorption.
          this.SerializationContext = FensaFen.EntityModel.SerializationContext.Deserializing;
      }

      [OnDeserialized]
      internal void OnDeserializedMethod(StreamingContext context) {
          this.SerializationContext = null;
      }

      protected override void ReplaceAllCore(EntityWrapper sourceWrapper, bool copy) {
          var source = (Entity)sourceWrapper;
          // The source's backup maps are copied into new map instances, so later backups on either
          // entity do not change the other. A null source map clears this entity's map.
          if (source._originalValuesMap!=null) {
              _originalValuesMap = new OriginalValuesMap(source._originalValuesMap);
          } else {
              _originalValuesMap = null;
          }
          if (source._proposedValuesMap!=null) {
            _proposedValuesMap = new BackupValuesMap(source._proposedValuesMap);
          } else {
            _proposedValuesMap = null;
          }

          // With copy, values go into this entity's own array and complex objects are cloned.
          // Without it, the source's array instance is shared.
          if (copy) {
              AbsorbCurrentValues(source);
          } else {
              _currentValues = source.CurrentValues;
          }
      }

      /// <summary>
      /// Writes slot by slot into this entity's existing CurrentValues array, so that array must be
      /// at least as long as the data property list. Complex values are cloned and re-parented to
      /// this entity, and all other values are assigned as they are.
      /// </summary>
      internal void AbsorbCurrentValues(Entity sourceEntity) {
        var em = EntityMetadataStore.Instance.GetEntityMetadata(this.GetType());
        em.DataProperties.ForEach((p, i) => {
          if (p.IsComplexType) {
            CurrentValues[i] = ((ComplexObject)sourceEntity._currentValues[i]).CloneAndAttachToParent(this, p);
          } else {
            CurrentValues[i] = sourceEntity._currentValues[i];
          }
        });
      }

      protected override void ReplaceOriginalCore(EntityWrapper sourceWrapper, bool copy) {
          var sourceEntity = (Entity)sourceWrapper;
          // The original map is rebuilt from scratch. A source value is recorded only where the
          // two slots differ under != on object, which compares references. For example, if this
          // entity's Name is "A" and the source's is "B", the original Name becomes "B".
          // Properties that are not recorded fall back to their current value in GetOriginalValue.
          _originalValuesMap = new OriginalValuesMap();
          sourceEntity.EntityGroup.DataProperties.Where(dp => sourceEntity.CurrentValues[dp.Ordinal] != CurrentValues[dp.Ordinal])
              .ForEach(dp => {
                  _originalValuesMap.Add(dp.Name, sourceEntity.CurrentValues[dp.Ordinal]);
              });
      }

      protected override void ReplaceCurrentOnLoadCore(EntityWrapper sourceWrapper) {
          var newValues = ((Entity)sourceWrapper).CurrentValues;
          // The changed foreign keys must be collected before _currentValues is replaced, because
          // after that line the old values can no longer be compared.
          var oldFkpsWithChanges = sourceWrapper.EntityGroup.ForeignKeyProperties.Where(p => ! Object.Equals(newValues[p.Ordinal], _currentValues[p.Ordinal])).ToList();
          _currentValues = newValues;
          // The loaded values become the new baseline, so any earlier original backup is dropped.
          ClearBackupVersion(EntityVersion.Original);
          // Next line is important because changed fk properties will not produce the
          // correct set Count on their related navigation properties.
          oldFkpsWithChanges.ForEach(p => {
              var nep = p.RelatedNavEntityProperty;
              var reference = (IScalarEntityReference)nep.GetEntityReference(this);
              reference.RefreshForFkChange();
          });
      }

    internal void TrackChange(DataEntityProperty property)
    {
      // An added entity has no stored original to keep, so it only saves a proposed backup while
      // in the Proposed version. Other entities save the original in the Current version, and both
      // the original and the proposed value in the Proposed version.
      if (EntityStateFns.IsAdded(EntityState)) {
        if (EntityVersion == EntityVersion.Proposed) {
          BackupProposedValueIfNeeded(property);
        }
      } else {
        if (EntityVersion == EntityVersion.Current) {
          BackupOriginalValueIfNeeded(property);
        } else if (EntityVersion == EntityVersion.Proposed) {
          BackupOriginalValueIfNeeded(property);
          BackupProposedValueIfNeeded(property);
        }
      }
    }

    internal void BackupOriginalValueIfNeeded(DataEntityProperty property) {
      if (_originalValuesMap == null) {
          _originalValuesMap = new OriginalValuesMap();
      }
      // The first write wins. If X goes 1, then 2, then 3, the map still holds 1 until the map is
      // cleared.
      if (_originalValuesMap.ContainsKey(property.Name)) {
          return;
      }
      _originalValuesMap.Add(property.Name, CurrentValues[property.Ordinal]);
    }

    internal void BackupProposedValueIfNeeded(DataEntityProperty property) {
      if (_proposedValuesMap == null) {
        _proposedValuesMap = new BackupValuesMap();
      }
      // The same first-write-wins rule applies to the proposed map.
      if (_proposedValuesMap.ContainsKey(property.Name)) {
        return;
      }
      _proposedValuesMap.Add(property.Name, CurrentValues[property.Ordinal]);
    }

      protected internal override void ClearBackupVersion(EntityVersion version) {
          // Only Original and Proposed are handled. Any other version leaves both maps untouched.
          if (version == EntityVersion.Original) {
              _originalValuesMap = null;
          } else if (version == EntityVersion.Proposed) {
              _proposedValuesMap = null;
          }
      }

      protected override void RestoreBackupVersion(EntityVersion version) {
          if (version == EntityVersion.Original) {
              if (_originalValuesMap != null) {
                  RestoreOriginalValues(_originalValuesMap, version);
                  // The map is discarded after restoring, so a second call does nothing until new
                  // changes are tracked.
                  _originalValuesMap = null;
              }
          } else if (version == EntityVersion.Proposed) {
              if (_proposedValuesMap != null) {
                  RestoreOriginalValues(_proposedValuesMap, version);
                  _proposedValuesMap = null;
              }
          }
      }

      private void RestoreOriginalValues(BackupValuesMap backupMap, EntityVersion version) {
          // Used for both the original and the proposed map. A ComplexObject value also restores
          // its own inner backup before it is written back.
          backupMap.ForEach(kvp => {
              var localValue = kvp.Value;
              if (localValue is ComplexObject) {
                  ((ComplexObject)localValue).RestoreBackupVersion(version);
              }
              var p = this.EntityGroup.DataProperties[kvp.Key];
              // Foreign keys are written only when the reference differs, and each such write
              // refreshes the related navigation reference so it follows the restored key. Other
              // properties are assigned unconditionally.
              if (p.IsForeignKeyProperty) {
                  if (CurrentValues[p.Ordinal] != localValue) {
                      CurrentValues[p.Ordinal] = localValue;
                      var reference = (IScalarEntityReference)p.RelatedNavEntityProperty.GetEntityReference(this);
                      reference.RefreshForFkChange();
                  }
              }
              else {
                  CurrentValues[p.Ordinal] = localValue;
              }
          }
          );
      }

      protected override bool AreEqual(EntityWrapper sourceWrapper, IEnumerable<DataEntityProperty> properties) {
          var sourceArray = ((Entity)sourceWrapper).CurrentValues;
          // Uses Object.Equals, so boxed values are compared by value. An empty property list
          // yields true.
          bool result = properties.All(p => Object.Equals(CurrentValues[p.Ordinal], sourceArray[p.Ordinal]));
          return result;
      }

      protected internal override EntityWrapper CloneCore() {
          var entity = (Entity)base.CloneCore();
          if (this._originalValuesMap != null) {
              entity._originalValuesMap = new OriginalValuesMap(this._originalValuesMap);
          }
          if (this._proposedValuesMap != null) {
            entity._proposedValuesMap = new BackupValuesMap(this._proposedValuesMap);
          }
          // A fresh array of the same length is filled through AbsorbCurrentValues, so the clone
          // gets its own complex objects parented to itself.
          entity._currentValues = new object[this._currentValues.Length];
          entity.AbsorbCurrentValues(this);
          return entity;
      }

      internal object[] CurrentValues {
        get {
          // If the array is null, it is built from the group's metadata defaults in the same way
          // as in the constructor.
          if (_currentValues == null) {
            var entityMetadata = EntityGroup.EntityMetadata;
            _currentValues =
              entityMetadata.DefaultValues.Select((v, i) =>
                v is ComplexObject ? ComplexObject.Create(this, entityMetadata.DataProperties[i]) : v)
                .ToArray();
          }
          return _currentValues;
        }
        set {
          _currentValues = value;
        }
      }

      /// <summary>
      /// This is the only backup map marked as a data member here, so original values travel with
      /// the serialized entity.
      /// </summary>
      [DataMember]
      internal OriginalValuesMap OriginalValuesMap {
        get {
          return _originalValuesMap;
        }
        set {
          _originalValuesMap = value;
        }
      }

      #region EntityValuesMaps

      #region Support for nonCurrentValues

      protected internal override void SetValueWithChangeTracking(DataEntityProperty property, object newValue)
      {
        // Changes are tracked when the group has change tracking enabled or the entity is
        // detached. The single | evaluates both sides.
        if (EntityGroup.ChangeTrackingEnabled | EntityStateFns.IsDetached(EntityState)) TrackChange(property);
        SetValueRaw(property, newValue);
      }

      protected internal override void SetValueRaw(DataEntityProperty property, object newValue) {
          // The property is first mapped to its counterpart in this entity's group, so Ordinal
          // indexes this array.
          property = property.GetMatchingProperty(this.EntityGroup);
          if (property.IsPartOfKey) {
              // For an attached entity outside serialization, the old key is captured before the
              // write so the group can re-index the entity from the old key to the new one.
              if (this.SerializationContext == null && !EntityStateFns.IsDetached(EntityState)) {
                  var oldEntityKey = EntityKey;
                  CurrentValues[property.Ordinal] = newValue;
                  EntityGroup.UpdatePrimaryKey(this, oldEntityKey);
              } else {
                  CurrentValues[property.Ordinal] = newValue;
              }
          } else {
              // Outside serialization, a complex value is copied into the existing ComplexObject,
              // which keeps its instance and parent link. During serialization, the incoming
              // object replaces the slot.
              if (this.SerializationContext == null && property.IsComplexType) {
                  var co = ((ComplexObject)CurrentValues[property.Ordinal]);
                  co.AbsorbCurrentValues((ComplexObject)newValue);
              } else {
                  CurrentValues[property.Ordinal] = newValue;
              }
          }
      }

      protected internal override object GetValueRaw(DataEntityProperty property, EntityVersion version) {
          property = property.GetMatchingProperty(this.EntityGroup);
          // Default resolves to the entity's own EntityVersion.
          if (version == EntityVersion.Default) version = EntityVersion;
          object result;
          if (version == EntityVersion.Current) {
              result = CurrentValues[property.Ordinal];
          } else if (version == EntityVersion.Original) {
              result = GetOriginalValue(property);
          } else if (version == EntityVersion.Proposed) {
              // Proposed edits live in the current array, and the proposed map holds only the
              // backup, so this reads the array.
              result = CurrentValues[property.Ordinal];
          } else {
              throw new ArgumentException("Invalid entity version");
          }
          // A null complex slot is created lazily and stored. An object whose parent is another
          // entity is re-pointed at this one and this property.
          if (property.IsComplexType) {
              var co = (ComplexObject)result;
              if (co == null) {
                  // lazily create
                  co = ComplexObject.Create(this, property);
                  CurrentValues[property.Ordinal] = co;
                  return co;
              } else {
                  // only necessary because we allow cross entity complex objects
                  if (co.Parent == null || co.Parent != this) {
                      co.Parent = this;
                      co.ParentProperty = property;
                  }
                  return co;
              }
          } else {
              return result;
          }
      }

      private object GetOriginalValue(DataEntityProperty property) {
          // A complex property gets its original from its own ComplexObject. A scalar uses the map
          // entry and otherwise the current value, since an unchanged property has no entry.
          if (property.IsComplexType) {
              var co = (ComplexObject)CurrentValues[property.Ordinal];
              return co.GetOriginalVersion();
          } else {
              object result;
              if (_originalValuesMap != null && _originalValuesMap.TryGetValue(property.Name, out result)) {
                return result;
              }

              return CurrentValues[property.Ordinal];
          }
      }

      private object GetProposedValue(DataEntityProperty property)
      {
        object result;
        // Follows the same lookup as the original map, falling back to the current value.
        if (_proposedValuesMap != null && _proposedValuesMap.TryGetValue(property.Name, out result))
        {
          return result;
        }

        return CurrentValues[property.Ordinal];
      }

      #endregion

      #endregion

      // privates
      private object[] _currentValues;
      /// <summary>
      /// Keyed by property name. Null means no backup exists, and the map is created on the first
      /// backup.
      /// </summary>
      private OriginalValuesMap _originalValuesMap;
      private BackupValuesMap _proposedValuesMap;

    }
}
