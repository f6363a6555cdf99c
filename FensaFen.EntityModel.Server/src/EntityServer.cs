using System;
using System.Linq;
using System.Security.Principal;
using FensaFen.EntityModel.Security;
using FensaFen.EntityModel.Edm;
using FensaFen.Validation;
using FensaFen.Core;
using System.Threading;
using FensaFen.Core.Composition;

namespace FensaFen.EntityModel.Server {
  /// <summary>
  /// The core class for server-side work. 
  /// </summary>
  internal class EntityServer : IEntityServer, IEntityServerContract, IEntityServerHelper, IEntityServerSync, INotificationService {
    [ThreadStatic]
    private static Boolean _tl_saveInProgress;

    public EntityServer(string dataSourceExtension, string compositionContextName) {
      var dsxName = string.IsNullOrEmpty(dataSourceExtension) ? "[None]" : dataSourceExtension;
      var ccName = string.IsNullOrEmpty(compositionContextName) ? CompositionContext.Default.Name : compositionContextName;
      TraceFns.WriteLine(string.Format("EntityServer created for DataSourceExtension: {0}, CompositionContext: {1}", dsxName, ccName));
      this.DataSourceExtension = dataSourceExtension;
      this.CompositionContext = CompositionContext.GetByName(ccName);
      
      this.DataSourceResolver = new DataSourceResolver(dataSourceExtension, this.CompositionContext);
      this.QueryExecutorProvider = new EntityQueryExecutorProvider(this.CompositionContext);
      this.ConcurrentVerifierEngine = new ConcurrentVerifierEngine();
      this.SessionManager = new SessionManager(this, this.CompositionContext);
      this.NotificationServiceManager = new NotificationServiceManager(this);
      AddServer();
    }

    private void AddServer() {
      try {
        // Put us in the world.
        var svcHost = EntityService.LocalInstance;  // Will be null for an EntityServerProxy
        if (svcHost == null) return;
        svcHost.AddServer(this, this.DataSourceExtension, this.CompositionContext.Name);
      } catch {
      }
    }

    /// <summary>
    /// Creates an EntityManager for server-side use.
    /// </summary>
    public EntityManager CreateServerEntityManager(SaveWorkState workState = null) {
      var authCtx = new ServerLocalAuthenticationContext(SessionBundle.NullSessionBundle);
      var emProxy = EntityServerProxy.GetInstance(this.DataSourceExtension, this.CompositionContext.Name);

      return workState != null ? 
        new EntityManager(emProxy, authCtx.SessionBundle, workState) :
        new EntityManager(emProxy, authCtx.SessionBundle, this.DataSourceResolver);
    }

    /// <summary>
    /// Get the DataSourceExtension used by this EntityServer. 
    /// It's immutable for the life of this instance.
    /// </summary>
    public string DataSourceExtension { get; private set; }

    /// <summary>
    /// Get the DataSourceResolver to use for this server. 
    /// It's immutable for the life of this instance.
    /// </summary>
    public DataSourceResolver DataSourceResolver { get; private set; }

    /// <summary>
    /// Get the query executor provider for this server.
    /// </summary>
    public EntityQueryExecutorProvider QueryExecutorProvider { get; private set; }

    /// <summary>
    /// Get the concurrent verifier engine for this server. 
    /// It's immutable for the life of this instance.
    /// </summary>
    public VerifierEngine ConcurrentVerifierEngine { get; private set; }

    /// <summary>
    /// Get the composition context used by this EntityServer.
    /// </summary>
    public CompositionContext CompositionContext { get; private set; }

    private SessionManager SessionManager { get; set; }

    /// <summary>
    /// Serves the push notifications (INotificationService) of this server's clients.
    /// </summary>
    private NotificationServiceManager NotificationServiceManager { get; set; }

    #region Login(...)
    /// <summary>
    /// Handles user login for remote clients.
    /// </summary>
    /// <param name="credential">The login credentials.</param>
    public SessionBundle Login(ILoginCredential credential) {
      var isLocal = FensaFenApplication.IsExecutingOnServer;
      var ti = Thread.CurrentThread.ManagedThreadId;
      return this.SessionManager.Login(credential);
    }

    /// <summary>
    /// Returns a logged-in <see cref="SessionBundle"/> for an existing sessionKey without requiring a new login credential.
    /// </summary>
    public SessionBundle LoginSession(Guid sessionKey) {
      return this.SessionManager.Login(sessionKey);
    }

    /// <summary>
    /// Logs out the session identified by the <see cref="SessionBundle"/>.
    /// </summary>
    public Boolean Logout(SessionBundle bundle) {
      return this.SessionManager.Logout(bundle.SessionKey);
    }
    #endregion

    #region GetRealIdMap(...)
    /// <summary>
    /// Returns an IdFixupWorkState where the TempIdMap property is populated with mappings of TempId's to 
    /// real Id's, based on the TempIds contained in the incoming workState.
    /// </summary>
    public IdFixupWorkState GetRealIdMap(IdFixupWorkState workState) {
      this.SessionManager.Validate(workState.SessionBundle, true);
      using (new SessionScope(PersistentConnectionSessionType.Server)) {
        workState.TempIdMap = IdFixupHelper.BuildRealIdMap(workState.TempIds, this.DataSourceResolver);
        workState.TempIds = null; // clear out TempIds from WorkState as they no longer needed from this point.
        return workState;
      }
    }
    #endregion

    #region Fetch(...)
    /// <summary>
    /// Performs a query and returns the result.
    /// </summary>
    /// <returns>The results of the query.</returns>
    /// <param name="surrogate">The query to be executed. </param>
    public DataQueryResultCollection Fetch(SessionBundle sessionBundle, IEntityQuerySurrogate surrogate) {
      this.SessionManager.Validate(sessionBundle, true);
      var q = surrogate.ToIEntityQuery();
      if (q is ServerEntityQuery) {
        var orgQuery = ((ServerEntityQuery)q).UnderlyingEntityQuery;
        q = orgQuery.With(q.QueryStrategy);
      }
      if (q is EntityQuery) {
        q = UdtTransformVisitor.Transform((EntityQuery)q); 
      }

      var queryInterceptor = CompositionHost.Instance.GetNewExportedInstance<EntityServerQueryInterceptor>(true, this.CompositionContext);
      using (new SessionScope(PersistentConnectionSessionType.Shared)) {
        return queryInterceptor.Execute(q, sessionBundle, this);
      }
    }
    #endregion

    #region SaveChanges(...)
    /// <summary>
    /// Handles remote save request from a <see cref="EntityServerProxy"/> instance.
    /// </summary>
    /// <returns>A <see cref="SaveWorkState"/> that encapsulates the saved entities and any 
    /// temp-to-real Ids mappings that were generated by the server.</returns>
    public SaveWorkState SaveChanges(SaveWorkState workState) {
      // Re-instatiate any EntityState instances in the workState.
      if (workState.EntityManager != null) {
        workState = workState.DeepClone();
      }
      workState.PreSaveServerProcessing();
      this.SessionManager.Validate(workState.SessionBundle, true);

      var saveInterceptor = CompositionHost.Instance.GetNewExportedInstance<EntityServerSaveInterceptor>(true, this.CompositionContext);
      if (_tl_saveInProgress) throw new EntityManagerSaveException(
        "Sorry, recursive saves are not supported.", 
        PersistenceOperation.Save, 
        PersistenceFailure.Other);

      try {
        _tl_saveInProgress = true;
        using (new SessionScope(PersistentConnectionSessionType.Server)) {
          saveInterceptor.Execute(workState, this);
          workState.PostSaveServerProcessing();
        }
      } finally {
        _tl_saveInProgress = false;
      }
      return workState;
    }
    #endregion

    #region Subscribe/Unsubscribe (push notifications)
    /// <summary>
    /// Subscribes a client to a server-side notification service (a <see cref="ServerNotifyDelegate"/> method).
    /// </summary>
    public void Subscribe(SessionBundle sessionBundle, SubscribeWorkState workstate) {
      this.NotificationServiceManager.Subscribe(sessionBundle, workstate);
    }

    /// <summary>
    /// Ends a client's subscription.
    /// </summary>
    public void Unsubscribe(UnsubscribeWorkState workstate) {
      this.NotificationServiceManager.Unsubscribe(workstate);
    }
    #endregion

    #region InvokeServerMethod(...)
    /// <summary>
    /// enables users to invoke a custom server method known to the client.
    /// </summary>
    public InvokeServerMethodResult InvokeServerMethod(SessionBundle sessionBundle, ITypeWrapper entityManagerType, string typeName, string methodName, params object[] args) {
      IPrincipal principal = null;
      var tn = typeName;
      if (!tn.StartsWith(typeof(EntityServerFakeBackingStore).FullName)) {
        principal = this.SessionManager.Validate(sessionBundle, true);
      }

      var methodInfo = UdtMethodMap.GetRsmMethod(typeName, methodName);
      var result = methodInfo.Execute(principal, ConstructEntityManager(entityManagerType == null ? null : entityManagerType.Type), args);
      return new InvokeServerMethodResult(result);
    }

    private EntityManager ConstructEntityManager(Type emType) {
      var em = CreateServerEntityManager(); // generic empty manager of base type EntityManager
      // Now re-create a sub-typed EntityManager from the base one.
      if (emType != null && !emType.Equals(em.GetType())) {
        try {
          return (EntityManager)Activator.CreateInstance(emType, new Object[] { em, null });
        } catch (MissingMethodException x) {
          var msg = string.Format("A sub-typed server EntityManager can't be constructed. Please ensure that you have the following {0}(EntityManager, EntityManagerContext) constructor", emType.Name);
          throw new FensaFenException(msg, x);
        }
      }
      return em;
    }

    #endregion

  }
}
