using FensaFen.Core;
using FensaFen.Core.Composition;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Primitives;
using System.Linq;
using System;
using FensaFen.Validation;
using System.Collections.Generic;
using FensaFen.EntityModel.Security;
using System.Security.Principal;
using FensaFen.Core.Reflection;
using FensaFen.Core.DomainServices;

namespace FensaFen.EntityModel.Server {
  /// <summary>
  /// EntityServerSaveInterceptor is an interceptor which is automatically applied on the server to all
  /// EntityManager save requests prior to their being validated and saved. By providing a method which inherits from
  /// this class and by setting the EntityServer.SaveInterceptorName = "MyServerSaveInterceptorName"
  /// it is possible to modify the behavior of any save request that the entityServer ( the EntityServer 
  /// whose SaveInterceptorName value has been set so that it matches the Name property 
  /// of this interceptor) handles.  
  /// </summary>
  [DefaultExport(typeof(EntityServerSaveInterceptor))]
  public class EntityServerSaveInterceptor {
    private bool _wentThruBaseValidateSave;
    private SaveWorkState _workState;
    private IEntityServer _entityServer;
    private EntityManager _entityManager ;

    internal Boolean Execute(SaveWorkState workState, IEntityServer entityServer){
      _workState = workState;
      _entityServer = entityServer;
      if (!OnAuthorizeSave()) {
        return false;
      }
      if (!OnValidateSave()) {
        return false;
      }
      if (!OnExecuteSave()) {
        return false;
      }
      return ( _workState.Exception == null);
    }


    /// <summary>
    /// The default authorization for types without either a [ClientCanSave] attribute or [Authorize] attribute.
    /// </summary>
    protected virtual Boolean DefaultAuthorization {
      get {
        return true;
      }
    }

    /// <summary>
    /// The IPrincipal making the current request.
    /// </summary>
    protected IPrincipal Principal {
      get {
        return System.Threading.Thread.CurrentPrincipal;
      }
    }

    /// <summary>
    /// The request context for this save - this is supplied by the client.
    /// </summary>
    protected Object Context { get; set; }

    /// <summary>
    /// An EntityManager instance that is configured to allow save operations from the server.
    /// The returned EntityManager has a ServerSession that also allows acces to DataSources, but
    /// no EntityManager.EntityChanging or EntityManager.EntityChanged events attached.
    /// </summary>
    protected EntityManager EntityManager {
      get {
        if (_entityManager == null) {
          _entityManager = _entityServer.CreateServerEntityManager(_workState);
          _entityManager.VerifierEngine = _entityServer.ConcurrentVerifierEngine;
          _entityManager.EntityChanging += (s, e) => {
            if (((e.Action & EntityAction.Remove) > 0)) {
              WorkStateNeedsUpdating = true;
            }
          };
        }
        return _entityManager;
      }

    }

    private bool WorkStateNeedsUpdating { get; set; }

    /// <summary>
    /// The verfier engine used in validation.  This is initialized by default to the verifer engine for the EntityServer, but 
    /// can be overridden to any custom verifier engine.
    /// </summary>
    protected VerifierEngine VerifierEngine {
      get { return EntityManager.VerifierEngine; }
    }

    /// <summary>
    /// Any save options associated with this save request.
    /// </summary>
    protected SaveOptions SaveOptions {
      get {
        return _workState.SaveOptions;
      }
    }

    /// <summary>
    /// Indicates whether this save is being requested from the server itself - applies to services only.
    /// </summary>
    protected Boolean IsServerSave {
      get{return _workState.SessionBundle.IsServerSessionBundle;}
    }

    /// <summary>
    /// Authorize the requester of this save to verify that the changes can be posted to the server.
    /// By default this method tests that all of the types references in the save are authorized to be saved
    /// ( using the rules depicted in the <see cref="ClientCanSaveAttribute"/>. 
    /// Unauthorized types result in an EntityServerException. 
    /// </summary>
    /// <returns></returns>
    protected virtual Boolean AuthorizeSave() {
      if (IsServerSave) return true;
      var types = from g in _workState.EntityWrappersGroupedByType
                  select g.Key;
      var failedTypes = (from t in types
                        where !ClientCanSave(t)
                        select t).ToList();
      if (failedTypes.Any()) {
        var typesString = failedTypes.Select(t => t.FullName).ToAggregateString("\n");
        var msg = @"The following types have not been authorized as savable types for this user. If you want to save these types then mark them with the [ClientCanSave] attribute:
" + typesString;
        throw new EntityServerException(msg, null, PersistenceOperation.Save, PersistenceFailure.Authorization);
      }
      return true;
    }

    /// <summary>
    /// Determines whether the save has permissions to save instances of a specified type.
    /// </summary>
    /// <param name="type">Type of entity</param>
    protected virtual Boolean ClientCanSave(Type type) {
      if (IsServerSave) return true;

      var authorizations = AuthorizationHelperFns.GetAuthorizeType(type);
      authorizations(_workState.SessionBundle.Principal);

      EntityMetadata metadata = EntityMetadataStore.Instance.GetEntityMetadata(type, true);
      var canSave =  metadata.AuthorizeSave(_workState.SessionBundle.Principal, DefaultAuthorization);  // true here makes CanSave() default to true, false makes default to false.
      return canSave;
    }

    internal virtual Boolean InternalCanSave(Type type){
      return ClientCanSave(type);
    }


    /// <summary>
    /// Override to add any validation that cannot be automatically determined from the model's metadata.
    /// If true this method proceeds to the execute save method. If false, an ArgumentException is thrown. 
    /// If an exception is thrown during this method then the OnError method is called.
    /// </summary>
    /// <returns></returns>
    protected virtual bool ValidateSave() {
      _wentThruBaseValidateSave = true;
      UpdateWorkState();
      foreach (var ew in _workState.EntityWrappers) {
        if (EntityStateFns.IsDeletedOrDetached(ew.EntityState)) continue;
        VerifierEngine.Execute(ew.Entity);

        if (!CheckEntityAspectForErrors(ew)) return false;
      }
      return true;
    }


    /// <summary>
    /// Override to provide custom save logic. The default behavior will be to perform any inserts, updates, or deletes
    /// indicated by the entity manager.
    /// </summary>
    /// <returns></returns>
    protected virtual Boolean ExecuteSave() {
      UpdateWorkState();
      var tm = new EntitySaveTransactionManager();
      tm.Save(_entityServer, _workState);
      return (_workState.Exception == null);
    }


    /// <summary>
    /// An an optional override intended to be overriden by the user to clean up resources in the event of an error condition.
    /// </summary>
    protected virtual void OnError(Exception e, PersistenceFailure failureType) {
    }


    // method called by the interceptor.
    private Boolean OnAuthorizeSave() {
      try {
        if (AuthorizeSave()) return true;
        HandleCancelOrException("Cancelled during AuthorizeSave", PersistenceFailure.Authorization);
        return false;
      } catch (Exception e) {
        HandleException(e, PersistenceFailure.Authorization);
        return false;
      }
    }

    private Boolean OnValidateSave() {
      try {
        if (ValidateSave()) return true;
        PostProcessValidationErrors();
        HandleCancelOrException("Cancelled during ValidateSave", PersistenceFailure.Validation);
        return false;
      } catch (Exception e) {
        PostProcessValidationErrors();
        HandleException(e, PersistenceFailure.Validation);
        return false;
      }
    }

    private Boolean CheckEntityAspectForErrors(EntityAspect ew) {
      var vrc = ew.ValidationErrors;
      if (!vrc.Any(vr => vr.IsError))
        return true;

      _workState.EntityWrappersWithErrors = new List<EntityAspect>{ew};
      String msg = vrc.Select(vr => vr.Message).ToAggregateString("\n");
      _workState.CoerceAndSetException(new EntityServerException(msg, null, PersistenceOperation.Save, PersistenceFailure.Validation));

      return false;
    }


    private void PostProcessValidationErrors() {
      if (_wentThruBaseValidateSave) return;

      foreach (var ew in _workState.EntityWrappers) {
        if (EntityStateFns.IsDeletedOrDetached(ew.EntityState)) continue;
        CheckEntityAspectForErrors(ew);
      }
    }


    private Boolean OnExecuteSave() {
      try {
        if (ExecuteSave()) return true;
        HandleCancelOrException("Cancelled during ExecuteSave", PersistenceFailure.Data);
        return false;
      } catch (Exception e) {
        HandleException(e, PersistenceFailure.Data);
        return false;
      }
    }

    internal void UpdateWorkState() {
      if (_entityManager != null && WorkStateNeedsUpdating) {
        var dqs = _entityManager.DefaultQueryStrategy;
        _workState.UpdateFromEntityManager(_entityManager);
        _entityManager.DefaultQueryStrategy = dqs;
      }
    }

    private void HandleCancelOrException(String message, PersistenceFailure defaultFailureType) {
      if (_workState.Exception == null) {
        EntityManagerSaveException ex = new EntityManagerSaveException(message, PersistenceOperation.Save, PersistenceFailure.Cancelled);
        _workState.CoerceAndSetException( SendToErrorInterceptor(ex));
      } else {
        HandleException(_workState.Exception, defaultFailureType);
      }
    }

    private void HandleException(Exception e, PersistenceFailure defaultFailureType) {

      // we don't want exceptions within the error handler to 'shadow' 
      // the original exception, but we want the error handler to be able to 
      // examine the orignal exception  -so we only call the error handler once and
      // then throw away any secondary exceptions it throws.
      if (e == null) return; 
      var saveException = e as EntityServerException;
      try {
        if (saveException != null) {
          OnError(saveException, saveException.FailureType);
        } else {
          OnError(e, defaultFailureType);
        }
      } catch (Exception ex) {
        e = ex;
      }
      _workState.CoerceAndSetException( SendToErrorInterceptor(e));
    }

    private Exception SendToErrorInterceptor(Exception ex){
      if (ex == null) return null;
      EntityServerErrorInterceptor interceptor = CompositionHost.Instance.GetExportedInstance<EntityServerErrorInterceptor>(true, ImportCardinality.ZeroOrOne, CreationPolicy.Any, _entityServer.CompositionContext );
      var args = new ErrorInterceptorArgs(ex);
      interceptor.OnError(args);
      return args.Exception;
    }

  }

}
