/*
 * Saves one batch of client-side entity changes through an Entity Framework ObjectContext for a
 * single data source. Save stores the resolver, key, work state and concurrency strategy in
 * fields, creates a context, and hands off to SaveWithinContext. That method saves, refreshes and
 * records many-to-many keys in that order. ProcessSaves puts each entity into the context with the
 * state its aspect reports, replays many-to-many link changes, and drops unwanted Added entries.
 * It then re-marks deletions, calls SaveChanges and maps temporary ids to real ones. The private
 * methods read the fields set at the start of Save, so they only work inside a Save call.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Data.Entity.Core.Objects;
using System.Data.Entity.Core.Objects.DataClasses;
using System.Data.Entity.Core.Metadata.Edm;
using System.Linq;
using System.Reflection;
using FensaFen.Core;
using FensaFen.Core.Composition;
using St = System.Threading;
using Sd = System.Data.Entity;

namespace FensaFen.EntityModel.Edm {

  [DefaultExport(typeof(IEdmSaveExecutor))]
  [ExportMetadata("IsFake", false)]
  internal class EdmSaveExecutor : IEdmSaveExecutor {

    public EdmSaveExecutor() {
    }

    /// <summary>
    /// Exceptions from the try block are not rethrown; they are reported through the work state.
    /// The strategy lookup and UpdateMapFor sit before the try, so failures there reach the caller.
    /// </summary>
    public void Save(DataSourceResolver dataSourceResolver, IDataSourceKey dsKey, SaveWorkState workState) {
      _dataSourceResolver = dataSourceResolver;
      _edmKey = dsKey as EdmKey;
      _workState = workState;
      _concurrencyStrategy = _dataSourceResolver.GetConcurrencyStrategy(dsKey);
      EdmMetadataHelper.Instance.UpdateMapFor(_edmKey);
      try {
        // The finally block resets the thread-local value to null even when the save fails, so
        // later code on the same thread does not see the saving state.
        SerializationContext.ThreadLocalValue = SerializationContext.Saving;
        _context = _edmKey.CreateContext();
        // The EFContext scope is disposed when SaveWithinContext returns or throws, before the
        // catch block runs.
        using (new EFContext(_context, dsKey)) {
          SaveWithinContext();
        }
      } catch (Exception e) {
        TraceFns.WriteLine("Entity Save Error: " + e.ToString());
        // Only an UpdateException yields a list of failing aspects; any other exception leaves
        // this null.
        _workState.EntityWrappersWithErrors = GetEntityAspectsWithErrors(e);
        _workState.CoerceAndSetException(GetInnerException(e));
      } finally {
        SerializationContext.ThreadLocalValue = null;
      }
    }

    private void SaveWithinContext() {

      // Only groups whose type resolves to this executor's key are saved. Refresh must follow
      // ProcessSaves because it rereads rows written by SaveChanges.
      var groupsByType = _workState.EntityWrappersGroupedByType.Where(g =>
        _dataSourceResolver.GetDataSourceKey(g.Key) == _edmKey).ToList();

      var entities = ProcessSaves(groupsByType);

      RefreshEntities(groupsByType);

      PostProcessManyToMany(entities);
    }

    /// <summary>
    /// Perform the saves until we get things just right.
    /// 
    /// Especially complex due to many-to-many treatment.
    /// </summary>
    private List<IEntity> ProcessSaves(IEnumerable<IGrouping<Type, EntityAspect>> groupsByType) {

      // entities gathers only entities with a non-empty many-to-many change map; their keys are
      // reported afterwards. Deleted entities are set aside so Deleted state is applied after the
      // link and Added-entry passes.
      var entities = new List<IEntity>();
      var deletedEntities = new List<Tuple<IEntity, EntityMetadata>>();

      foreach (var group in groupsByType) {
        var et = group.Key;
        var metadata = EntityMetadataStore.Instance.GetEntityMetadata(et, true);
        foreach (var ea in group) {
          var entity = (IEntity)ea.Entity;
          // Note: metadata comes from the group and may not equal entity 
          // if it's a POCO object
          MarkStoreGeneratedId(entity, metadata);
          // Deleted entities get no context entry here; they enter the context later through
          // ProcessManyToMany or ProcessAllDeleted.
          ProcessEntity(entity, metadata);
          if (ea.ManyToManyChangeMap != null && !ea.ManyToManyChangeMap.IsEmpty()) {
            entities.Add(entity);
          }
          if (EntityStateFns.IsDeleted(ea.EntityState)) {
            deletedEntities.Add(Tuple.Create(entity, metadata));
          }
        }
      }
      // Runs after every grouped entity has been put into the context, so both ends of a link can
      // be found.
      ProcessManyToMany(entities);

      // ToList takes a snapshot because AcceptChanges alters entry states while the loop runs.
      var addedEntries = 
        _context.ObjectStateManager.GetObjectStateEntries(Sd.EntityState.Added).ToList();
      // An Added entry survives only if it is a real insert or a link both sides recorded;
      // AcceptChanges turns the others Unchanged so SaveChanges writes nothing for them.
      addedEntries
        .ForEach(ose => {
          var entity = ose.Entity as IEntity;
          if (entity != null) {
            // This can occur in cases of entity mod followed by delete - so state is added, but 
            // mtm orig is there. entity may not belong to a group.
            if (entity.EntityAspect.ManyToManyChangeMap == null &&
                !entity.EntityAspect.EntityState.IsAdded()) {
              ose.AcceptChanges();
            }
          } else if (ose.IsRelationship && ose.CurrentValues.FieldCount > 0) {
            var entity1 = ose.ObjectStateManager.GetObjectStateEntry(
              ose.CurrentValues[0]).Entity as IEntity;
            if (entity1.EntityAspect.ManyToManyChangeMap == null) {
              ose.AcceptChanges();
              return;
            }
            var entity2 = ose.ObjectStateManager.GetObjectStateEntry(
              ose.CurrentValues[1]).Entity as IEntity;
            if (entity2.EntityAspect.ManyToManyChangeMap == null) {
              ose.AcceptChanges();
              return;
            }
            // for some reason, most commonly seen with self-referencing many-to-many association, the 
            // relationship is added twice - this works around it
            if (!entity1.EntityAspect.ManyToManyChangeMap.ContainsEntity(entity2)) {
              ose.AcceptChanges();
              return;
            }
            if (!entity2.EntityAspect.ManyToManyChangeMap.ContainsEntity(entity1)) {
              ose.AcceptChanges();
            }
          }
        });

      // Deletes are re-marked only when there are any, after all other entries are set up.
      if (deletedEntities.Any()) ProcessAllDeleted(deletedEntities);

      // AcceptAllChangesAfterSave leaves entries Unchanged after success, with store-generated key
      // values filled in.
      _context.SaveChanges(System.Data.Entity.Core.Objects.SaveOptions.AcceptAllChangesAfterSave);

      // The real ids are only present after SaveChanges, so this must come after it.
      UpdateIdMapWithStoreGeneratedIds();

      return entities;
    }

    /// <summary>
    /// Modified is tested first, then Added, then Deleted; any other state counts as unchanged.
    /// </summary>
    private void ProcessEntity(IEntity entity, EntityMetadata metadata) {
      var entityState = entity.EntityAspect.EntityState;
      if (entityState.IsModified()) {
        HandleModified(entity, metadata);
      } else if (entityState.IsAdded()) {
        HandleAdded(entity, metadata);
      } else if (entityState.IsDeleted()) {
        HandleDeletedPart1(entity, metadata);
      } else {
        HandleUnchanged(entity, metadata);
      }
    }

    /// <summary>
    /// A deleted entity is set Unchanged so its related ends can be edited. ProcessAllDeleted later
    /// moves it back to Deleted.
    /// </summary>
    private void ProcessManyToMany(List<IEntity> entities) {
      // Holds reversed pairs so the mirror memo of a link is skipped. Example: A lists tag T as
      // added, and T lists A. Processing A stores (T, A); processing T builds (T, A) as its own
      // pair, finds it, and adds nothing. Pairs of the same type skip this check.
      var mtmEntitiesSeen = new HashSet<Tuple<IEntity, IEntity>>();
      entities.ForEach(e1 => {
        e1.EntityAspect.ManyToManyChangeMap.ForEach(kvp => {
          var propertyName = kvp.Key;

          if (EntityStateFns.IsDeleted(e1.EntityAspect.EntityState)) {
            var objseDeleted = GetOrAddObjectStateEntry(e1);
            objseDeleted.ChangeState(Sd.EntityState.Unchanged);
          }
          var relatedEnd = GetRelatedEnd(e1, propertyName);
          var memos = kvp.Value;
          memos.ForEach(memo => {
            var e2 = (IEntity)memo.Entity;
            // Because our "raw" mtm changeList does not 'know' which entity is serving the
            // role of parent/child (if any), we need to dedupe our entity-pairs.  A pair is a duplicate if
            // it's the same pair - but of course reversed.
            var sameType = e1.GetType() == e2.GetType();
            var tuple12 = Tuple.Create(e1, e2);
            var tuple21 = Tuple.Create(e2, e1);
            if (sameType || !mtmEntitiesSeen.Contains(tuple12) && !mtmEntitiesSeen.Contains(tuple21)) {
              mtmEntitiesSeen.Add(tuple21);
              // An added memo creates an Added link entry. Otherwise the link is attached as
              // Unchanged and then removed, which leaves a Deleted link entry so SaveChanges
              // deletes that row.
              if (memo.WasAdded) {
                relatedEnd.Add(e2);
              } else {
                // A deleted end is set Unchanged first so Attach can accept it.
                if (EntityStateFns.IsDeleted(e2.EntityAspect.EntityState)) {
                  var objse2 = GetOrAddObjectStateEntry(e2);
                  objse2.ChangeState(Sd.EntityState.Unchanged);
                  // this will happen if e2 is in a cascade delete.
                  relatedEnd.Attach(e2);
                } else if (EntityStateFns.IsDeleted(e1.EntityAspect.EntityState)) {
                  var objse1 = GetOrAddObjectStateEntry(e1);
                  objse1.ChangeState(Sd.EntityState.Unchanged);
                  // this will happen if e1 is in a cascade delete.
                  relatedEnd.Attach(e2);
                } else {
                  relatedEnd.Attach(e2);
                }
                relatedEnd.Remove(e2);
              }
            }
          });
        });
      });
    }

    /// <summary> 
    /// Ugly, and a big hack, but appears to work... 
    /// We are unable to order our saves correctly in many cases due to our 
    /// particular use of the ObjectStateManager.  Here we attempt the ADO.NET "fixup" maneuver.
    /// </summary>
    private void ProcessAllDeleted(List<Tuple<IEntity, EntityMetadata>> deletedEntities) {
      // For each deleted entity, original foreign-key values are restored and internal references
      // cleared. Original concurrency values are put back, so the delete is checked against values
      // read from the store. Only then is the entry set to Deleted.
      deletedEntities.ForEach(tpl => {
        var entity = tpl.Item1;
        var entityMetadata = tpl.Item2;
        // If we 'know' about the relation, then EF does because the objects are "fixed up" so ours are as well.
        // If we don't, we'll need to reattach our relation
        ReattachDeletedFks(entity, entityMetadata);
        entity.EntityAspect.ReferenceManager.InternalReferences.ForEach(r => {
          // Clear the inverse navigation props of unresolved FKs (which were "unobservable").
          r.Clear();
        });
        var objse = GetOrAddObjectStateEntry(entity);
        // Without an original-values map, the current concurrency values are used as they are.
        if (entity.EntityAspect.OriginalValuesMap != null) {
          // fix up concurrency properties
          entity.EntityAspect.EntityMetadata.ConcurrencyProperties.ForEach(property => {
            object originalValue;
            if (entity.EntityAspect.OriginalValuesMap.TryGetValue(property.Name,
                  out originalValue)) {
              entity.EntityAspect.SetValueRaw(property, originalValue);
            }
          });
        }
        objse.ChangeState(Sd.EntityState.Deleted);
      });
    }

    /// <summary>
    /// Each original value marks its property modified. The value is written into the original
    /// record unless it is a complex object, which is only marked. A property that throws is
    /// skipped and the loop goes on, so one unknown name does not stop the rest.
    /// </summary>
    private static void UpdateOriginalValues(ObjectStateEntry entry, IEntity entity) {
      var originalValues = entity.EntityAspect.OriginalValuesMap;
      if (originalValues == null) return;
      var originalValuesRecord = entry.GetUpdatableOriginalValues();
      originalValues.ForEach(kvp => {
        var pn = kvp.Key;
        var ov = kvp.Value;
        try {
          // if we are only updating key properties we need to to this.
          entry.SetModifiedProperty(pn);
          if (!(ov is IComplexObject)) {
            var ordinal = originalValuesRecord.GetOrdinal(pn);
            originalValuesRecord.SetValue(ordinal, ov);
          }
        } catch {
          // nop
        }
      });
    }

    /// <summary>
    /// Unlike UpdateOriginalValues, nothing is caught here, so an unknown property name throws to
    /// the caller.
    /// </summary>
    private static void SetOriginalValue(ObjectStateEntry entry, string propertyName, object originalValue) {
      var originalValuesRecord = entry.GetUpdatableOriginalValues();
      entry.SetModifiedProperty(propertyName);
      var ordinal = originalValuesRecord.GetOrdinal(propertyName);
      originalValuesRecord.SetValue(ordinal, originalValue);
    }

    /// <summary>
    /// Only entries whose property the metadata finds and marks as a foreign key are used; their
    /// original value becomes the current value again. The same entity is returned.
    /// </summary>
    private IEntity ReattachDeletedFks(IEntity entity, EntityMetadata entityMetadata) {
      if (entity.EntityAspect.OriginalValuesMap == null) return entity;

      var ovTpls = entity.EntityAspect.OriginalValuesMap
        .Select(kvp => new { kvp, dp = entityMetadata.DataProperties[kvp.Key] })
        .Where(a => a.dp != null && a.dp.IsForeignKeyProperty)
        .Select(a => Tuple.Create(a.dp, a.kvp.Value));

      ovTpls.ForEach(ov => {
        entity.EntityAspect.SetValueRaw(ov.Item1, ov.Item2);
      });

      return entity;
    }

    private void PostProcessManyToMany(List<IEntity> entities) {
      // Runs after SaveChanges and refresh, using the keys the entities hold at that point.
      _workState.EntityKeysForManyToManyRelations.AddRange(entities.Select(e => e.EntityAspect.EntityKey));
    }

    private ObjectStateEntry HandleAdded(IEntity entity, EntityMetadata metadata) {
      // AddObject already gives the entry the Added state wanted here.
      var objse = AddObjectStateEntry(entity, metadata);
      objse.ChangeState(Sd.EntityState.Added);
      return objse;
    }

    private ObjectStateEntry HandleModified(IEntity entity, EntityMetadata metadata) {
      var objse = AddObjectStateEntry(entity, metadata);
      // Starting from Unchanged lets original values be written and single properties flagged.
      // Only flagged properties then take part in the update.
      objse.ChangeState(Sd.EntityState.Unchanged);
      UpdateOriginalValues(objse, entity);
      var modifiedComplexProperties = GetModifiedComplexTypeProperties(entity, metadata);
      foreach (var cp in modifiedComplexProperties) {
        objse.SetModifiedProperty(cp.Name);
      }
      // Concurrency values are set after the originals are copied, so the original value is
      // checked while the new value is written.
      metadata.ConcurrencyProperties
        .ForEach(p => SetConcurrencyValue(entity, p, objse));

      // Makes sure the entry ends Modified even if nothing above flagged a property.
      if (objse.State != Sd.EntityState.Modified) {
        objse.ChangeState(Sd.EntityState.Modified);
      }
      return objse;
    }

    private IEnumerable<DataEntityProperty> GetModifiedComplexTypeProperties(IEntity entity,
      EntityMetadata metadata) {
      // A complex property is flagged as a whole when any level of its nested values has changes.
      return metadata.ComplexTypeProperties
        .Select(cp => Tuple.Create(cp, (IComplexObject)entity.EntityAspect.GetValueRaw(cp)))
        .Where(t => HasModifications(t.Item2))
        .Select(t => t.Item1);

    }

    /// <summary>
    /// True if this complex object has an original-values map. Otherwise it recurses into its
    /// nested complex properties. Example: an address with no originals whose nested complex value
    /// has originals still counts as modified.
    /// </summary>
    private bool HasModifications(IComplexObject co) {
      if (co.ComplexAspect._originalValuesMap != null) return true;

      var cm = EntityMetadataStore.Instance.GetEntityMetadata(co.GetType(), true);
      var cocs = cm.ComplexTypeProperties.Select(cp =>
        co.ComplexAspect.GetValueRaw(cp, FensaFen.EntityModel.EntityVersion.Current)).Cast<IComplexObject>();
      return cocs.Any(cov => HasModifications(cov));
    }

    private ObjectStateEntry HandleUnchanged(IEntity entity, EntityMetadata metadata) {
      // An unchanged entity needs a context entry only to carry link changes; otherwise it stays
      // out of the context and no SQL is produced.
      if (entity.EntityAspect.ManyToManyChangeMap != null &&
          !entity.EntityAspect.ManyToManyChangeMap.IsEmpty()) {
        var objse1 = AddObjectStateEntry(entity, metadata);
        objse1.ChangeState(Sd.EntityState.Unchanged);
        return objse1;
      } else {
        return null;
      }
    }

    private ObjectStateEntry HandleDeletedPart1(IEntity entity, EntityMetadata metadata) {
      return null;
    }

    private IRelatedEnd GetRelatedEnd(IEntity entity, string propertyName) {
      // First throws if the entity's metadata has no navigation property with this name.
      var navProp = entity.EntityAspect.EntityGroup.EntityMetadata.NavigationProperties
        .First(np => np.Name == propertyName);
      return GetRelatedEnd(entity, navProp);
    }

    private IRelatedEnd GetRelatedEnd(IEntity entity, NavigationEntityProperty navProp) {
      // Relationship names are matched by suffix, so "Ns.Rel" matches ".Rel". The first related
      // end that matches wins.
      var relationshipNameEnd = "." + navProp.UnqualifiedRelationName;
      var relatedEnds = _context.ObjectStateManager.GetRelationshipManager(entity).GetAllRelatedEnds();
      var relatedEnd = relatedEnds.FirstOrDefault(re => re.RelationshipName.EndsWith(relationshipNameEnd));
      if (relatedEnd == null) {
        throw new FensaFenException("Unable to locate related end for: " + entity.GetType() + " with RelationshipName ending: " + navProp.UnqualifiedRelationName);
      }
      return relatedEnd;
    }

    private IEnumerable<object> EnumerateRelatedEnd(IRelatedEnd relatedEnd) {
      foreach (object item in relatedEnd) {
        yield return item;
      }
    }

    /// <summary>
    /// Must run before SaveChanges replaces the temporary key. Only the first auto-incrementing key
    /// property is checked, and the entity is recorded only if that value is one of the work
    /// state's temporary ids.
    /// </summary>
    private void MarkStoreGeneratedId(IEntity entity, EntityMetadata metadata) {
      if (!metadata.HasStoreGeneratedId) return;
      // Keep track of any pending store-generated keys
      var keyProp = metadata.KeyProperties.First(kp => kp.IsAutoIncrementing);
      var uid = new UniqueId(keyProp, keyProp.GetValue(entity));
      if (_workState.TempIds.Contains(uid)) {
        _storeGeneratedIdMap.Add(entity, uid);
      }
    }
    /// <summary>
    /// Maps each entity instance to the temporary id it held before the save.
    /// </summary>
    private Dictionary<IEntity, UniqueId> _storeGeneratedIdMap = new Dictionary<IEntity, UniqueId>();

    /// <summary>
    /// Example: a key held -1 before the save and 42 after, so TempIdMap maps the -1 id to 42.
    /// </summary>
    private void UpdateIdMapWithStoreGeneratedIds() {
      foreach (KeyValuePair<IEntity, UniqueId> pair in _storeGeneratedIdMap) {
        IEntity entity = pair.Key;
        UniqueId uid = pair.Value;
        DataEntityProperty property = uid.Property;
        object realId = property.GetValue(entity);
        _workState.TempIdMap[uid] = realId;
      }
    }

    private List<EntityAspect> GetEntityAspectsWithErrors(Exception e) {
      // Relationship entries are left out; only entity entries become aspects.
      var ex = e as Sd.Core.UpdateException;
      if (ex == null) return null;
      return ex.StateEntries.Where(ose => !ose.IsRelationship)
        .Select(ose => ose.Entity)
        .Cast<IEntity>().Select(x => x.EntityAspect).ToList();
    }

    /// <summary>
    /// Other exceptions come back unchanged. An UpdateException is unwrapped to the innermost
    /// exception in its chain.
    /// </summary>
    private static Exception GetInnerException(Exception ex) {
      if (typeof(Sd.Core.UpdateException).IsAssignableFrom(ex.GetType())) {
        var innerEx = ex;
        while (innerEx.InnerException != null) innerEx = innerEx.InnerException;
        return innerEx;
      } else {
        return ex;
      }
    }

    private void RefreshEntities(IEnumerable<IGrouping<Type, EntityAspect>> groupsByType) {
      var entityAspects = Enumerable.Empty<EntityAspect>();
      // Groups of excluded types are skipped, and their keys are recorded in the work state as
      // excluded from refetch.
      var excludedTypes = _workState.SaveOptions.EntityTypesExcludedFromPostSaveRefetch.ToList();
      if (excludedTypes.Any()) {
        entityAspects = groupsByType
          .Where(g => {
            // poco changes are not refreshed
            if (typeof(PocoEntityAspect).IsAssignableFrom(g.Key)) {
              return false;
            }
            if (excludedTypes.Contains(g.Key)) {
              _workState.EntityKeysExcludedFromRefetch.AddRange(g.Select(ew => ew.EntityKey));
              return false;
            }
            return true;
          })
          .SelectMany(g => g);
      } else {
        // With no exclusions, only POCO aspects are dropped.
        entityAspects = groupsByType.SelectMany(g => g).Where(ew => !(ew is PocoEntityAspect));

      }
      // This is the aspect's client-side state; context entries are already Unchanged after the
      // save.
      entityAspects = entityAspects.Where(ew => ew.EntityState.IsAddedOrModified());

      // StoreWins overwrites the entities with database values. On failure, each entry has its
      // changes accepted and the refresh runs once more; a second failure reaches Save's catch.
      try {
        _context.Refresh(RefreshMode.StoreWins, entityAspects.Select(ew => ew.Entity));
      } catch (Exception) {
        entityAspects.ForEach(ew => {
          var objse = GetObjectStateEntry((IEntity)ew.Entity);
          objse.AcceptChanges();
        });
        _context.Refresh(RefreshMode.StoreWins, entityAspects.Select(ew => ew.Entity));
      }
    }

    /// <summary>
    /// Reuses an existing entry. Otherwise the entity is added with the metadata of its runtime
    /// type, which makes the entry Added.
    /// </summary>
    private ObjectStateEntry GetOrAddObjectStateEntry(IEntity entity) {
      ObjectStateEntry objse;
      if (_context.ObjectStateManager.TryGetObjectStateEntry(entity, out objse)) {
        return objse;
      }
      var metadata = EntityMetadataStore.Instance.GetEntityMetadata(entity.GetType(), true);
      return AddObjectStateEntry(entity, metadata);
    }

    private ObjectStateEntry AddObjectStateEntry(IEntity entity, EntityMetadata metadata) {
      _context.AddObject(metadata.DefaultEntitySetName, entity);
      return GetObjectStateEntry(entity);
    }

    private ObjectStateEntry AttachObjectStateEntry(IEntity entity, EntityMetadata metadata) {
      _context.AttachTo(metadata.DefaultEntitySetName, entity);
      return GetObjectStateEntry(entity);
    }

    /// <summary>
    /// Throws EntityServerException when the context has no entry for the entity.
    /// </summary>
    private ObjectStateEntry GetObjectStateEntry(IEntity entity) {
      ObjectStateEntry objse;
      if (!_context.ObjectStateManager.TryGetObjectStateEntry(entity, out objse)) {
        throw new EntityServerException("unable to add to context: " + entity.EntityAspect.EntityKey);
      }
      return objse;
    }

    /// <summary>
    /// The original value is read before any new value is generated. Auto strategies write a new
    /// value to the entity; Client keeps the value the client set. Any other strategy writes no
    /// original value.
    /// </summary>
    private void SetConcurrencyValue(IEntity entity, DataEntityProperty property, ObjectStateEntry entry) {
      bool addValueToOriginals = true;
      var originalValue = entity.EntityAspect.GetValueRaw(property, EntityVersion.Original);
      switch (property.ConcurrencyStrategy) {
        case ConcurrencyStrategy.AutoDateTime:
          entity.EntityAspect.SetValueRaw(property, DateTime.Now);
          break;
        case ConcurrencyStrategy.AutoGuid:
          entity.EntityAspect.SetValueRaw(property, Guid.NewGuid());
          break;
        // Example: an Int32 value of 7 becomes the Int64 8 and is converted back to Int32 8. Null
        // or DBNull becomes 1.
        case ConcurrencyStrategy.AutoIncrement:
          object val = entity.EntityAspect.GetValueRaw(property);
          if (val == null || val == Convert.DBNull)
            val = 1;
          else
            val = Convert.ChangeType(Convert.ToInt64(val) + 1, val.GetType());
          entity.EntityAspect.SetValueRaw(property, val);
          break;
        // Uses the strategy resolved in Save. Errors are traced and rethrown, ending in Save's
        // catch block.
        case ConcurrencyStrategy.ServerCallback:
          try {
            _concurrencyStrategy.SetNewConcurrencyValue(property, entity);
          } catch (Exception e) {
            TraceFns.WriteLine(String.Format("Error in probed concurrency setter {0}: {1}",
              _concurrencyStrategy.GetType().Name, e.Message));
            throw;
          }
          break;
        case ConcurrencyStrategy.Client:
          break;
        default:
          addValueToOriginals = false;
          break;
      }
      // Marks the property modified and stores the old value as the original, so the update writes
      // the new value and checks the old one.
      if (addValueToOriginals) {
        SetOriginalValue(entry, property.Name, originalValue);
      }
    }

    /// <summary>
    /// These fields are set at the start of each Save and read by every private method.
    /// </summary>
    private DataSourceResolver _dataSourceResolver;
    private ObjectContext _context;
    private EdmKey _edmKey;
    private SaveWorkState _workState;
    private IConcurrencyStrategy _concurrencyStrategy;
  }
}
