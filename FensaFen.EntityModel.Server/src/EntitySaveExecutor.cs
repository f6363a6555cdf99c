/*
 * Saves a client's pending entity changes on the server and returns the same work state, updated.
 * Save first maps temporary ids to real ids. It then groups the entities by data source key: each
 * ClientEdmKey source goes to a newly composed IEdmSaveExecutor, and any other key leads to one
 * POCO save after the loop. The POCO save uses a composed save adapter or insert, update and
 * delete methods found through UdtMethodMap. Failures are recorded on the work state instead of
 * being thrown. Save sets the two fields that the POCO helpers read, so it must run before them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Transactions;

using FensaFen.Core;
using FensaFen.Core.Reflection;
using FensaFen.Core.Composition;
using FensaFen.EntityModel.Edm;

namespace FensaFen.EntityModel.Server {
  class EntitySaveExecutor {

    public EntitySaveExecutor() {
    }

    public SaveWorkState Save(IEntityServer entityServer, SaveWorkState workState) {
      _entityServer = entityServer;
      _dataSourceResolver = entityServer.DataSourceResolver;

      // This is to set the entity state accordingly when an event happens
      if (workState.EntityManager != null) {
        workState.EntityManager.IsLoadingEntity = true;
      }

      try {
        #region Pre-Fixup
        var saveOptions = workState.SaveOptions;
        var fixupTransactionSettings = saveOptions.TransactionSettings;

        // The transaction scope is only used to fix ids
        if (fixupTransactionSettings.UseTransactionScope) {
          // RequiresNew gives the id fixup its own transaction, separate from any ambient one, so
          // a completed fixup commits on dispose even if the later save is rolled back.
          var transactionScope = new TransactionScope(TransactionScopeOption.RequiresNew, fixupTransactionSettings.ToTransactionOptions());
          using (transactionScope) {
            IdFixupHelper.MapTempIdsToRealIds(workState, _dataSourceResolver);
            transactionScope.Complete();
          }
        } else {
          IdFixupHelper.MapTempIdsToRealIds(workState, _dataSourceResolver);
        }
        #endregion

        // Distinct leaves one entry per key, so three entity types sharing one EDM key cause a
        // single IEdmSaveExecutor call. Several non-EDM keys still lead to only one SavePoco call.
        var dataSourceKeys =
          workState.EntityWrappersGroupedByType.Select(g => _dataSourceResolver.GetDataSourceKey(g.Key)).
          Distinct().
          ToList();

        var noPoco = false;
        // First handle all the known EdmDataSources 
        foreach (var dataSourceKey in dataSourceKeys) {
          if (dataSourceKey is ClientEdmKey) {
            var edmSaveExecutor = CompositionHost.Instance.GetNewExportedInstance<IEdmSaveExecutor>(true, _entityServer.CompositionContext);
            edmSaveExecutor.Save(_dataSourceResolver, dataSourceKey, workState);
          } else {
            // known that it must be a POCO
            noPoco = true;
          }
          // Once any source records an exception, no further EDM sources are saved.
          if (workState.Exception != null) { break; }
        }
        if (noPoco) {
          SavePoco(workState);
        }

        #region Post-Fixup
        // Types listed as excluded from the post-save refetch have their wrappers removed from the
        // returned work state, but only after a save that succeeded.
        if (workState.Exception == null) {
          var saveOptions2 = workState.SaveOptions;
          // remove all entities of this type after save
          saveOptions2.EntityTypesExcludedFromPostSaveRefetch.ForEach(t => {
            workState.RemoveWrappers(t);
          });
        }
        #endregion

      } catch (Exception e) {
        // The exception is stored, not rethrown, so callers such as EntitySaveTransactionManager
        // must check workState.Exception.
        workState.CoerceAndSetException(e);
        TraceFns.WriteLine("Persistence Save Error: " + e.ToString());
      }

      return workState;
    }

    private void SavePoco(SaveWorkState workState) {

      // A server entity manager is created for the work state before any POCO save code runs.
      _entityServer.CreateServerEntityManager(workState);
      // Groups whose key is an EdmKey are filtered out, leaving only the POCO groups.
      var groupedWrappers = workState.EntityWrappersGroupedByType.Where(g => 
        !(_dataSourceResolver.GetDataSourceKey(g.Key) is EdmKey));

      // Default tries the adapter and falls back to conventions. UseEntitySaveAdapter fails when
      // no adapter exists. Any unknown mode throws, and Save records that exception.
      if (workState.SaveOptions.PocoSaveMode == PocoSaveMode.Default) {
        if (!SavePocoUsingSaveAdapter(groupedWrappers, workState.SaveOptions)) {
          SavePocoUsingConventions(groupedWrappers, workState.SaveOptions);
        }
      } else if (workState.SaveOptions.PocoSaveMode == PocoSaveMode.UseEntitySaveAdapter) {
        if (!SavePocoUsingSaveAdapter(groupedWrappers, workState.SaveOptions))
          throw new FensaFenException("Unable to locate an EntitySaveAdapter subclass.");
      } else if (workState.SaveOptions.PocoSaveMode == PocoSaveMode.UseMethodsDiscoveredViaConvention) {
        SavePocoUsingConventions(groupedWrappers, workState.SaveOptions);
      } else {
        throw new FensaFenException("Invalid PocoSaveMode.");
      }
    }

    /// <summary>
    /// Returns false when no EntityServerPocoSaveAdapter export is found. Otherwise the adapter
    /// saves every group and the method returns true.
    /// </summary>
    private bool SavePocoUsingSaveAdapter(IEnumerable<IGrouping<Type, EntityAspect>> groupedWrappers, SaveOptions saveOptions) {
      var poSaveAdapter = CompositionHost.Instance.GetNewExportedInstance<EntityServerPocoSaveAdapter>(true, _entityServer.CompositionContext);
      if (poSaveAdapter != null) {
        poSaveAdapter.Save(groupedWrappers, saveOptions);
        return true;
      }
      return false;
    }

    private void SavePocoUsingConventions(IEnumerable<IGrouping<Type, EntityAspect>> wrappersByType, SaveOptions saveOptions) {
      // Caches one instance per declaring class, so entity types whose save methods share a class
      // also share one instance.
      Dictionary<Type, object> instanceMap = new Dictionary<Type, object>();

      foreach (var wrapperGroup in wrappersByType) {
        var udtSaveMethodGroup = UdtMethodMap.GetUdtSaveMethodGroup(wrapperGroup.Key);
        if (udtSaveMethodGroup == null)
          throw new FensaFenException("POCO Save error: Unable to locate save methods (using Poco conventions) for type: " + wrapperGroup.Key.FullName);

        // Get instance
        var className = udtSaveMethodGroup.UdtInsertMethod != null ? udtSaveMethodGroup.UdtInsertMethod.Method.ReflectedType
          : udtSaveMethodGroup.UdtUpdateMethod != null ? udtSaveMethodGroup.UdtUpdateMethod.Method.ReflectedType
          : udtSaveMethodGroup.UdtDeleteMethod.Method.ReflectedType;
        object instance;
        // The declaring class comes from the insert method if present, else the update method,
        // else the delete method. The instance is constructed from the method chosen the same way.
        if (!instanceMap.TryGetValue(className, out instance)) {
          instance = udtSaveMethodGroup.UdtInsertMethod != null ? udtSaveMethodGroup.UdtInsertMethod.InstanceCtor()
            : udtSaveMethodGroup.UdtUpdateMethod != null ? udtSaveMethodGroup.UdtUpdateMethod.InstanceCtor()
            : udtSaveMethodGroup.UdtDeleteMethod.InstanceCtor();
          instanceMap.Add(className, instance);
        }

        // Call save methods
        var entityGroups = wrapperGroup.Cast<PocoEntityAspect>().GroupBy(w => w.EntityState);

        // Entities are grouped by state. Groups that are not added, modified or deleted are
        // skipped.
        foreach (var entityGroup in entityGroups) {

          if (entityGroup.Key.IsAdded()) {
            var mi = udtSaveMethodGroup.UdtInsertMethod;
            if (mi == null) throw new InvalidOperationException("unable to locate an Insert method for type: " + wrapperGroup.Key);
            // Authorization is checked once per state group against the current thread principal,
            // before any entity in that group is saved.
            mi.CheckAuthorization(Thread.CurrentPrincipal);
            entityGroup.ForEach(w => mi.Execute(instance, w.Entity));

          } else if (entityGroup.Key.IsModified()) {
            var mi = udtSaveMethodGroup.UdtUpdateMethod;
            if (mi == null) throw new InvalidOperationException("unable to locate an Update method for type: " + wrapperGroup.Key);
            mi.CheckAuthorization(Thread.CurrentPrincipal);
            // Update methods get the original backup entity along with the current one.
            entityGroup.ForEach(w => mi.Execute(instance, w.Entity, w._originalBackupEntity));

          } else if (entityGroup.Key.IsDeleted()) {
            var mi = udtSaveMethodGroup.UdtDeleteMethod;
            if (mi == null) throw new InvalidOperationException("unable to locate an Delete method for type: " + wrapperGroup.Key);
            mi.CheckAuthorization(Thread.CurrentPrincipal);
            entityGroup.ForEach(w => mi.Execute(instance, w.Entity));
          }

        }
      }
    }

    /// <summary>
    /// Set by Save on each call and read by the POCO helpers.
    /// </summary>
    private IEntityServer _entityServer;
    private DataSourceResolver _dataSourceResolver;
  }
}
