/*
 * Holds a client-side cache of entities and carries every query, save, login, connect,
 * id-replacement and server-method call between that cache and an entity server proxy. Each public
 * async method wraps its work in an operation object and an AsyncProcessor, whose PreAction,
 * AsyncAction and PostAction lambdas run in that order. Most of them go through DoAsyncRequest,
 * which may first log in implicitly and, while a connect is Pending, parks the work in a queue
 * that is drained when the connect completes. Clear rebuilds the cache, query cache, maps and
 * temp-id set, and the constructors call it before raising EntityManagerCreated. Temp ids issued
 * for new entities are tracked in _tempIds and replaced by real ids after a save or ForceIdFixup,
 * and server errors are wrapped, may disconnect the manager, and are offered to EntityServerError
 * handlers before being thrown.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Security.Principal;
using System.Threading;
using FensaFen.Core;
using FensaFen.Core.BaseModel;
using FensaFen.EntityModel.Extensions;
using FensaFen.EntityModel.Linq;
using System.ComponentModel.Composition;
using FensaFen.Core.Composition;
using FensaFen.Validation;

namespace FensaFen.EntityModel {
  /// <summary>
  /// The DebuggerNonUserCode attribute makes the debugger step over this class's members, so
  /// stepping and exception breaks land in the calling code instead.
  /// </summary>
  [DebuggerNonUserCode]
  public class EntityManager : IEntityManagerAsync {

    /// <summary>
    /// Process-wide default manager: the first manager built through the context constructor claims
    /// it, GetDefaultEntityManager creates one on demand when it is empty, and the DefaultManager
    /// setter replaces it; these writes take __lockObject.
    /// </summary>
    internal static EntityManager __defaultManager;
    /// <summary>
    /// Shared lock object for every write to __defaultManager.
    /// </summary>
    private static object __lockObject = new object();

    /// <summary>
    /// Lets the AuthenticationManager getter query the composition host only once per instance;
    /// after the first read it stays false even when no provider was found.
    /// </summary>
    private bool _probeAM = true;
    /// <summary>
    /// Records fetched queries and enum types so IsEntityLoaded can tell what is already local;
    /// Clear replaces it, and the RemoveEntity family may clear it.
    /// </summary>
    private QueryCache _queryCache = new QueryCache();
    /// <summary>
    /// Moves to Pending when a connect starts, then to Connected on success, Disconnected on
    /// failure, or ConnectionError when a server error is classified as a connection failure.
    /// </summary>
    ConnectionState _connectionState = ConnectionState.Disconnected;
    /// <summary>
    /// One null-entity wrapper per concrete type, built on the first GetNullEntity call for that
    /// type; Clear replaces the whole map.
    /// </summary>
    Dictionary<Type, EntityWrapper> _nullEntityMap = new Dictionary<Type, EntityWrapper>(50);
    /// <summary>
    /// Actions submitted while the connection is Pending wait here and are run in arrival order by
    /// AsyncConnection_Completed.
    /// </summary>
    Queue<Action> _requestQueue = new Queue<Action>();
    /// <summary>
    /// Serializes queueing in AddToRequestQueue with draining in AsyncConnection_Completed.
    /// </summary>
    object _requestLock = new object();

    private CacheStateManager _cacheStateManager;
    private AsyncOpManager _asyncOpManager;
    private EntityServiceOption _entityServiceOption;
    private DataSourceResolver _dataSourceResolver;
    private string _dataSourceExtension;
    private SaveOptions _defaultSaveOptions;
    private QueryStrategy _defaultQueryStrategy;
    private EntityManagerOptions _entityManagerOptions;
    private SessionBundle _sessionBundle;
    private IEntityServerContract _entityServerProxy;
    private Dictionary<Type, EntityGroup> _entityMap;
    private bool _isClient;
    /// <summary>
    /// Every UniqueId (key property plus temporary value) issued by GenerateId or registered by
    /// MarkTempIdAsMapped that has not yet been mapped to a real id; saves and ForceIdFixup read it
    /// to decide which ids to send to the server.
    /// </summary>
    private HashSet<UniqueId> _tempIds;
    /// <summary>
    /// Created lazily by the VerifierEngine getter; the copy constructor assigns the source
    /// manager's engine here instead of creating one.
    /// </summary>
    private VerifierEngine _verifierEngine;

    /// <summary>
    /// Packs its arguments into an EntityManagerContext and delegates, so both public constructors
    /// go through the same initialization.
    /// </summary>
    public EntityManager(bool shouldConnect = true, string dataSourceExtension = null,
      EntityServiceOption entityServiceOption = EntityServiceOption.UseDefaultService,
      string compositionContextName = null)
      : this(new EntityManagerContext(shouldConnect, dataSourceExtension, entityServiceOption, compositionContextName)) { }

    /// <summary>
    /// Construct a new EntityManager, configured via an <see cref="EntityManagerContext"/>.
    /// </summary>
    /// <param name="context">Context to configure the new EntityManager.</param>
    /// <exception cref="System.ArgumentNullException">Context cannot be null.</exception>
    /// <exception cref="System.InvalidOperationException">DevForce licensing or configuration error such as a missing static type reference.</exception>
    /// <exception cref="System.IO.FileNotFoundException">One or more type reference assemblies are missing.</exception>
    public EntityManager(EntityManagerContext context) {
      // Configuration is checked first: an exception captured when FensaFenConfig initialized is
      // rethrown here, before any instance state is built.
      FensaFenConfig.AssertNonDefaultVersion(false);
      if (FensaFenConfig.Instance.InitializationException != null)
        throw FensaFenConfig.Instance.InitializationException;
      // The constructing thread becomes the authorized thread, so SafeThreadingCheck rejects
      // synchronous queries, saves and imports from any other thread until AuthorizedThreadId is
      // changed or set to null.
      _authorizedThreadId = Thread.CurrentThread.ManagedThreadId;
      // Under Silverlight, CheckServiceOption rejects the local service option, and also the
      // default option when the configured client settings are not distributed.
      if (FensaFenConfig.IsSilverlight) CheckServiceOption(context.EntityServiceOption);
      // Any failure in initialization, Clear or the created handlers is rethrown as a
      // FensaFenException whose message adds the inner message and whose InnerException is the
      // caught exception.
      try {
        InitializeFromContext(context);
        // Null values make the DefaultQueryStrategy getter return QueryStrategy.Normal and the
        // DefaultSaveOptions getter create a SaveOptions on first read.
        _defaultQueryStrategy = null;
        _defaultSaveOptions = null;
        // Clear runs before the created event, so it builds the cache, maps and id state that the
        // handlers and every later operation expect, and raises Cleared.
        Clear();
        // EntityManagerCreated is static and raised with a null sender, so handlers must take the
        // new manager from the event args.
        OnEntityManagerCreated(new EntityManagerCreatedEventArgs(this));
      } catch (Exception e) {
        throw new FensaFenException("Unable to initialize EntityManager\n" + e.Message, e);
      }
      // ConnectImplicit starts an async connect that first sets the state to Pending; requests
      // issued before it completes are queued rather than sent.
      _connectionState = ConnectionState.Disconnected;
      if (context.ShouldConnect) ConnectImplicit();
      // Only the first manager built through this constructor becomes the process default; later
      // ones leave __defaultManager as it is, and the copy constructor never claims it.
      lock (__lockObject) {
        if (__defaultManager != null) return;
        __defaultManager = this;
      }
    }

    /// <summary>
    /// Builds a context from its arguments and delegates to the copy constructor.
    /// </summary>
    public EntityManager(EntityManager entityManager, bool shouldConnect, string dataSourceExtension = null,
      EntityServiceOption entityServiceOption = EntityServiceOption.UseDefaultService, string compositionContextName = null)
      : this(entityManager, new EntityManagerContext(shouldConnect, dataSourceExtension, entityServiceOption, compositionContextName)) { }

    /// <summary>
    /// Construct a new EntityManager that condenses data from another EntityManager, configured via an <see cref="EntityManagerContext"/>.  If 
    /// the entityManager passed in is a local EntityManager, than the entityManagerContext can override the "Local BOS" context specified
    /// in the passed in EntityManager.   Likewise if the passed in EntityManager is a LocalDisconnected EntityManager, the context will be able 
    /// to specify the "Local BOS" context.  Configuration details of the entityManager or the entityManagerContext not cross-over is primarily 
    /// due to ObjectServer is allowed one instance only.
    /// </summary>
    /// <param name="entityManager">EntityManager to import configurations from.</param>
    /// <param name="entityManagerContext">Context to configure the new EntityManager.</param>
    /// <exception cref="System.ArgumentNullException">Context cannot be null.</exception>
    /// <exception cref="System.InvalidOperationException">DevForce licensing or configuration error such as a missing static type reference.</exception>
    /// <exception cref="System.ArgumentNullException">entityManager cannot be null.</exception>
    public EntityManager(EntityManager entityManager, EntityManagerContext entityManagerContext = null)
    {
      if (entityManager == null) throw new ArgumentNullException("entityManager ");
      // Without a context, the new manager mirrors the source's connection state, data source
      // extension, service option and composition context name, so it asks to connect only when
      // the source is connected.
      if (entityManagerContext == null) entityManagerContext = new EntityManagerContext(entityManager.IsConnected, entityManager.DataSourceExtension, entityManager.EntityServiceOption, entityManager.CompositionContext.Name);
      // The Silverlight service-option check applies only when copying a client manager; a
      // server-side source skips it.
      if (entityManager.IsClient && FensaFenConfig.IsSilverlight) CheckServiceOption(entityManagerContext.EntityServiceOption);
      try {
        // A client source gives the copy its own proxy, resolver and composition context from the
        // context and shares only session, defaults, options and verifier; a server-side source is
        // reused whole, its resolver, proxy and composition context taken directly and the copy
        // marked Connected.
        if (entityManager.IsClient) {
          InitializeFromContext(entityManagerContext);
          // The copy starts Connected only when the context asks to connect, the source is
          // connected, and both use the same data source extension and distribution setting.
          // Example: a connected source on extension "A" and a context asking for "B" give
          // Disconnected, and the ConnectImplicit call below starts a new connect.
          bool contextsMatches = _dataSourceExtension == entityManager.DataSourceExtension &&
            UsesDistributedEntityService == entityManager.UsesDistributedEntityService;
          _connectionState = entityManagerContext.ShouldConnect && entityManager.IsConnected && contextsMatches ?
            ConnectionState.Connected : ConnectionState.Disconnected;
          // Taking the source's SessionBundle makes the copy logged in as that session without its
          // own Login call.
          _sessionBundle = entityManager.SessionBundle;
          _defaultQueryStrategy = entityManager._defaultQueryStrategy;
          _defaultSaveOptions = entityManager._defaultSaveOptions;
          // The Options getter creates this manager's own options object, which UpdateWith then
          // updates from the source's options.
          this.Options.UpdateWith(entityManager.Options);
          _verifierEngine = entityManager._verifierEngine;
        } else {
          _isClient = false;
          _connectionState = ConnectionState.Connected;
          _dataSourceExtension = entityManagerContext.DataSourceExtension;
          _entityServiceOption = entityManagerContext.EntityServiceOption;
          _dataSourceResolver = entityManager.DataSourceResolver;
          _sessionBundle = entityManager.SessionBundle;
          _defaultQueryStrategy = entityManager._defaultQueryStrategy;
          _defaultSaveOptions = entityManager._defaultSaveOptions;
          Options.UpdateWith(entityManager.Options);
          _verifierEngine = entityManager._verifierEngine;
          _entityServerProxy = entityManager.EntityServer;
          CompositionContext = entityManager.CompositionContext;
        }
        // Clear runs after the fields are set so its ResetIdGenerators call sees the resolver; the
        // copy starts with an empty cache, since no entities are moved across from the source.
        Clear();
        OnEntityManagerCreated(new EntityManagerCreatedEventArgs(this));
      } catch (Exception e) {
        throw new FensaFenException("Unable to initialize EntityManager\n" + e.Message, e);
      }
      // Connects only when asked and not already Connected from the copy; a server-side copy is
      // always Connected, so this never runs for it.
      if (entityManagerContext.ShouldConnect && !IsConnected) ConnectImplicit();
    }

    // used internally when cloning a disconnected em.
    internal EntityManager(IEntityServerContract server, SessionBundle sessionBundle, DataSourceResolver dataSourceResolver)
      : this(server, sessionBundle) {
      // The chained private constructor has already cleared the cache; the resolver supplies the
      // extension and composition context so the clone resolves data sources like the source
      // manager.
      _dataSourceResolver = dataSourceResolver;
      _dataSourceExtension = _dataSourceResolver.DataSourceExtension;
      CompositionContext = _dataSourceResolver.CompositionContext;
    }

    // used when unpacking workstate
    internal EntityManager(IEntityServerContract server, SessionBundle sessionBundle, SaveWorkState workState)
      : this(server, sessionBundle) {
      // Restores a manager from a SaveWorkState: resolver settings first, then each type group of
      // wrappers is loaded, then the temp ids are copied, and only then is the created event
      // raised.
      _dataSourceResolver = workState.DataSourceResolver;
      CompositionContext = _dataSourceResolver.CompositionContext;
      _dataSourceExtension = _dataSourceResolver.DataSourceExtension;
      // Wrappers are cloned when the work state references a manager, so the restored cache holds
      // its own wrapper objects rather than those held by the work state.
      workState.EntityWrappersGroupedByType.ForEach(g => {
        LoadGroup(g, workState.EntityManager != null);
      });
      // A new HashSet is built, so later changes to this manager's temp ids do not alter
      // workState.TempIds.
      _tempIds = new HashSet<UniqueId>(workState.TempIds);
      OnEntityManagerCreated(new EntityManagerCreatedEventArgs(this));
    }

    /// <summary>
    /// Creates a fresh group for the type (AddEntityGroup replaces any existing one), adds each
    /// wrapper directly with AddEntityCore, records an AddOnImport change, and marks the navigation
    /// references named in LoadedNavigationPropertyNames as already loaded.
    /// </summary>
    private void LoadGroup(IGrouping<Type, EntityWrapper> g, bool shouldClone) {
      var eg = CreateEntityGroupAndInitialize(g.Key);
      var navProps = eg.EntityMetadata.NavigationProperties;
      g.ForEach(ew => {
        if (shouldClone) ew = ew.CloneCore();
        eg.AddEntityCore(ew);
        ew.TrackChanged(new EntityChangedEventArgs(ew, EntityAction.AddOnImport));
        if (ew.LoadedNavigationPropertyNames != null) {
          // Only navigation properties whose names appear in the wrapper's loaded list are taken;
          // each maps to the entity reference for its relation link.
          var irefs = navProps.Where(np => ew.LoadedNavigationPropertyNames.Contains(np.Name)).
                                               Select(p => ew.GetEntityReference(p.RelationLink));
          irefs.ForEach(eref => {
            eref.IsLoaded = true;
          });
        }
      });
    }

    /// <summary>
    /// Server-side base constructor: not a client, Connected from the start, and no connect call.
    /// Clear runs while DataSourceResolver is still null, so ResetIdGenerators skips the generator
    /// reset here.
    /// </summary>
    private EntityManager(IEntityServerContract server, SessionBundle sessionBundle) {
      _isClient = false;
      Clear();
      _entityServerProxy = server;
      _sessionBundle = sessionBundle;
      _connectionState = ConnectionState.Connected;
      _entityCache.EntityManager = this;
    }

    #region Public properties

    /// <summary>maintained only for backward compatibility - this is an alias for the static 'DefaultManager'</summary>
    public static EntityManager DefaultManager {
      // Reading goes through GetDefaultEntityManager, so a plain EntityManager with a default
      // context is created when no default exists yet.
      get {
        return GetDefaultEntityManager<EntityManager>();
      }
      set {
        // Unlike the constructor, which only fills an empty slot, the setter replaces any existing
        // default.
        if (value == null) throw new ArgumentNullException("value");
        lock (__lockObject) {
          __defaultManager = value;
        }
      }
    }

    /// <summary>
    /// Retrieve a previously created 'default' EntityManager of type T, a subtype of EntityManager. Or, if a default EntityManager wasn't previously
    /// created, it will create a default EntityManager of type T via the default constructor for type T.  If a default EntityManager has been
    /// previously created but is not of type T, an exception will be thrown.
    /// </summary>
    /// <typeparam name="T">EntityManagerType</typeparam>
    /// <returns>Default EntityManager of type T</returns>
    protected internal static T GetDefaultEntityManager<T>() where T : EntityManager {
      // The unlocked first check serves the common case; the lock and the second check make only
      // one thread create the default. Example: with a default of type EntityManager and T a
      // subclass of it, IsAssignableFrom fails and the exception names the current type.
      if (__defaultManager != null) {
        if (!typeof(T).IsAssignableFrom(__defaultManager.GetType())) {
          throw new FensaFenException("Type conflict:  the DefaultManager is currently of type " +
                                        __defaultManager.GetType().Name);
        }
        return (T)__defaultManager;
      } else {
        lock (__lockObject) {
          if (__defaultManager != null) {
            return (T)__defaultManager;
          } else {
            // Activator looks up a public constructor of T taking one EntityManagerContext
            // argument and throws if T has none.
            __defaultManager = (EntityManager)(T)Activator.CreateInstance(typeof(T), new EntityManagerContext());
            return (T)__defaultManager;
          }
        }
      }
    }

    internal static bool IsDefaultManagerSet {
      get {
        return __defaultManager != null;
      }
    }


    /// <summary>
    /// Miscellaneous options associated with this EntityManager.
    /// </summary>
    public EntityManagerOptions Options {
      // Created on first read, which also gives the copy constructor's UpdateWith call a target.
      get {
        if (_entityManagerOptions == null) {
          _entityManagerOptions = new EntityManagerOptions();
        }
        return _entityManagerOptions;
      }
    }

    public QueryStrategy DefaultQueryStrategy {
      get {
        // While a cache query runs, the stored value is ignored and CacheOnly is returned, so
        // queries taking the default strategy stay local during that time.
        if (this.IsExecutingCacheQuery) return QueryStrategy.CacheOnly;
        if (_defaultQueryStrategy == null)
          return QueryStrategy.Normal;
        return _defaultQueryStrategy;
      }
      set { _defaultQueryStrategy = value; }
    }

    #endregion

    #region Licensing Alt-product Key Test

    /// <summary>
    /// Initializes the shared AuthHelper from the given key and reports whether the resulting
    /// product key info is valid.
    /// </summary>
    internal static bool SetAltProductKey(string altProductKey) {
      AuthHelper.Instance.InitializeFromKey(altProductKey);
      return AuthHelper.Instance.ProductKeyInfo.IsValid;
    }

    #endregion

    public CompositionContext CompositionContext { get; private set; }

    /// <summary>
    /// Marks the manager as a client and builds its per-instance collaborators from the context:
    /// the composition context is looked up by name, a new server proxy is created for this
    /// manager, and a DataSourceResolver is made for the extension within that composition context.
    /// Both client constructor paths call this before Clear.
    /// </summary>
    void InitializeFromContext(EntityManagerContext entityManagerContext) {
      _isClient = true;
      _dataSourceExtension = entityManagerContext.DataSourceExtension;
      _entityServiceOption = entityManagerContext.EntityServiceOption;
      CompositionContext = CompositionContext.GetByName(entityManagerContext.CompositionContextName);
      _entityServerProxy = EntityServerProxy.CreateInstance(this);
      _dataSourceResolver = new DataSourceResolver(entityManagerContext.DataSourceExtension
        , false, CompositionContext);
    }

    /// <summary>
    /// Each EntityManager instance has its own unique VerifierEngine.
    /// An EntityManager provides automatic entity and property verification
    /// for all entities and properties controlled by the current
    /// configuration of its VerifierEngine. 
    /// </summary>
    public VerifierEngine VerifierEngine {
      // The first read creates an engine; the setter rejects null, so once assigned the lazy path
      // is not taken again.
      get { return _verifierEngine ?? (_verifierEngine = new VerifierEngine()); }
      set {
        if (value == null) throw new ArgumentNullException("value");
        _verifierEngine = value;
      }
    }

    /// <summary>
    /// Get the string that identifies the datasource to be used with this EntityManager.
    /// </summary>
    public string DataSourceExtension {
      get {
        return _dataSourceExtension;
      }
    }

    /// <summary>
    /// Identifies which <see cref="EntityServer"/> is being used by this EntityManager. EntityServer provides the proxy server-side
    /// interface for persistence.
    /// </summary>
    /// <remarks>
    /// The value of this property is automatically set during EntityManager construction.  
    /// It cannot be changed once the EntityManager is instantiated.
    /// </remarks>
    /// <see cref="EntityServiceOption"/>
    public EntityServiceOption EntityServiceOption {
      get {
        return _entityServiceOption;
      }
    }

    /// <summary>
    /// Indicates whether this EntityManager uses a distributed or local EntityService. Always returns true.
    /// </summary>
    /// <remarks>
    /// The value of this property is automatically set during EntityManager construction.
    /// It cannot be changed once the EntityManager is instantiated.
    /// </remarks>
    public bool UsesDistributedEntityService {
      get {
        return true;
      }
    }

    #region Public methods & helpers

    #region LinkForAuthentication

    /// <summary>
    /// Link another EntityManager to this EntityManager for authentication purposes.
    /// </summary>
    /// <param name="sourceManager">An EntityManager that has been logged-in.</param>
    /// <remarks>
    /// Linking two EntityManagers links their <see cref="SessionBundle"/> objects.
    /// </remarks>
    public void LinkForAuthentication(EntityManager sourceManager) {
      // Checks run in this order, so calling on a logged-in manager with a null source throws
      // InvalidOperationException, not ArgumentNullException.
      if (IsLoggedIn) throw new InvalidOperationException("This EntityManager is already logged in.  Call Logout first.");
      if (sourceManager == null) throw new ArgumentNullException("sourceManager ");
      if (!sourceManager.IsLoggedIn) throw new InvalidOperationException("The sourceManager is not currently logged in - cannot link.");
      // Both managers then hold the source's SessionBundle, which IsLoggedIn and this manager's
      // server calls use from now on.
      _sessionBundle = sourceManager._sessionBundle;
    }

    /// <summary>
    /// Indicates whether an EntityManager has logged in.
    /// </summary>
    public bool IsLoggedIn {
      get {
        // Login state is exactly whether a SessionBundle is held: a successful login or
        // LinkForAuthentication sets it, and Logout clears it.
        return SessionBundle != null;
      }
    }

    /// <summary>
    /// Asynchronously login to the remote instance of DevForce BOS.
    /// </summary>
    /// <param name="credential">Credential object describing login credentials.</param>
    public LoginOperation LoginAsync(ILoginCredential credential) {
      return LoginAsync(credential, null, null);
    }

    /// <summary>
    /// Asynchronously login to the remote instance of DevForce BOS.
    /// </summary>
    /// <param name="credential">Credential object describing login credentials.</param>
    /// <param name="userCallback">Callback invoked when the operation completes.</param>
    /// <param name="userState">State information needed by the callback.</param>
    public LoginOperation LoginAsync(ILoginCredential credential, Action<LoginOperation> userCallback, object userState = null) {
      // Builds the operation and a processor bound to AsyncOpManager; LoginCoreAsync wires and
      // starts the stages, and the operation is returned at once for the caller to observe.
      var op = new LoginOperation(credential, userState, userCallback);
      var processor = new AsyncProcessor<LoginOperation>(op, AsyncOpManager);
      LoginCoreAsync(processor);
      return op;
    }

    /// <summary>
    /// The Begin/End form reports completion through the processor's AsyncResult instead of a user
    /// callback; EndLogin then reads the SessionBundle from the LoginEventArgs.
    /// </summary>
    IAsyncResult IEntityManagerAsync.BeginLogin(ILoginCredential credential, AsyncCallback asyncCallback, object userState) {
      var op = new LoginOperation(credential, userState);
      var processor = new AsyncProcessor<LoginOperation>(op, asyncCallback, op.UserState, AsyncOpManager);
      LoginCoreAsync(processor);
      return processor.AsyncResult;
    }

    SessionBundle IEntityManagerAsync.EndLogin(IAsyncResult result) {
      var async = result as AsyncResult;
      var args = async.End().AsyncArgs as LoginEventArgs;
      return args.SessionBundle;
    }

    #endregion

    #region Logout

    /// <summary>
    /// Asynchronously logout an earlier login ssession.
    /// </summary>
    public BaseOperation LogoutAsync() {
      return LogoutAsync(null, null);
    }

    /// <summary>
    /// Asynchronously logout an earlier login session.
    /// </summary>
    /// <param name="userCallback">Callback invoked when the operation completes.</param>
    /// <param name="userState">State information needed by the callback.</param>
    public BaseOperation LogoutAsync(Action<BaseOperation> userCallback, object userState = null) {
      var op = new BaseOperation(userState, userCallback);
      var processor = new AsyncProcessor<BaseOperation>(op, AsyncOpManager);
      LogoutCoreAsync(processor);
      return op;
    }

    IAsyncResult IEntityManagerAsync.BeginLogout(AsyncCallback asyncCallback, object userState) {
      var op = new BaseOperation(userState);
      var processor = new AsyncProcessor<BaseOperation>(op, asyncCallback, op.UserState, AsyncOpManager);
      LogoutCoreAsync(processor);
      return processor.AsyncResult;
    }

    void IEntityManagerAsync.EndLogout(IAsyncResult result) {
      var async = result as AsyncResult;
      async.End();
    }

    #endregion

    #region Save

    /// <summary>
    /// Null is rejected on set; on get, a null field (as after construction) is replaced by a new
    /// SaveOptions, which is then kept.
    /// </summary>
    public SaveOptions DefaultSaveOptions {
      set {
        if (value == null) throw new ArgumentNullException("value");
        _defaultSaveOptions = value;
      }

      get {
        if (_defaultSaveOptions == null) {
          _defaultSaveOptions = new SaveOptions();
        }
        return _defaultSaveOptions;
      }
    }

    /// <summary>
    /// Async version of <see cref="IEntityManager.SaveChanges()">IEntityManager.SaveChanges()</see>
    /// </summary>
    public EntitySaveOperation SaveChangesAsync() {
      // The cast picks the SaveOptions overload; a null entity list and null options are handed on
      // to SaveWorkState.
      return SaveChangesAsync(null, (SaveOptions)null, null, null);
    }

    /// <summary>
    /// Async version of <see cref="IEntityManager.SaveChanges()">IEntityManager.SaveChanges()</see>
    /// </summary>
    public EntitySaveOperation SaveChangesAsync(Action<EntitySaveOperation> userCallback, object userState = null) {
      return SaveChangesAsync(null, (SaveOptions)null, userCallback, userState);
    }

    /// <summary>
    /// Async version of <see cref="IEntityManager.SaveChanges()">IEntityManager.SaveChanges()</see>
    /// </summary>
    public EntitySaveOperation SaveChangesAsync(SaveOptions saveOptions, Action<EntitySaveOperation> userCallback = null, object userState = null) {
      return SaveChangesAsync(null, saveOptions, userCallback, userState);
    }

    /// <summary>
    /// Async version of <see cref="IEntityManager.SaveChanges()">IEntityManager.SaveChanges()</see>
    /// </summary>
    public EntitySaveOperation SaveChangesAsync(System.Collections.IEnumerable entities,
      SaveOptions saveOptions = null, Action<EntitySaveOperation> userCallback = null, object userState = null) {
      // The work state captures the manager, entity list and options before any stage runs;
      // SaveChangesAsyncCore then carries it through pre-processing, the server save and
      // post-processing.
      var workState = new SaveWorkState(this, entities, saveOptions);
      var op = new EntitySaveOperation(workState, userState, userCallback);
      var processor = new AsyncProcessor<EntitySaveOperation>(op, AsyncOpManager);
      SaveChangesAsyncCore(processor);
      return op;
    }

    IAsyncResult IEntityManagerAsync.BeginSaveChanges(System.Collections.IEnumerable entities, SaveOptions saveOptions,
      AsyncCallback asyncCallback, object userState) {
      var workState = new SaveWorkState(this, entities, saveOptions);
      var op = new EntitySaveOperation(workState, userState);
      var processor = new AsyncProcessor<EntitySaveOperation>(op, asyncCallback, op.UserState, AsyncOpManager);
      SaveChangesAsyncCore(processor);
      return processor.AsyncResult;
    }

    /// <summary>
    /// Valid only once the PostAction has produced EntitySavedEventArgs; the SaveResult is read
    /// after End completes.
    /// </summary>
    SaveResult IEntityManagerAsync.EndSaveChanges(IAsyncResult result) {
      var async = result as AsyncResult;
      var eventArgs = async.End().AsyncArgs as EntitySavedEventArgs;
      return eventArgs.SaveResult;
    }

    #endregion

    #region AcceptChanges, RejectChanges, HasChanges methods

    ///<inheritdoc cref="IEntityManager.AcceptChanges(EntityKey)"/>
    public void AcceptChanges() {
      _entityCache.AcceptChanges();
    }

    ///<inheritdoc cref="IEntityManager.RejectChanges"/>
    public void RejectChanges() {
      _entityCache.RejectChanges();
    }

    ///<inheritdoc cref="IEntityManager.HasChanges()"/>
    public bool HasChanges() {
      return _entityCache.HasChanges();
    }

    #endregion

    /// <inheritdoc cref="IEntityManager.Clear"/>
    public void Clear() {
      // Runs under a lock on this instance. The existing EntityCache instance is emptied rather
      // than replaced, while the other maps and the temp-id set are replaced with new ones and the
      // id generators reset, so temp ids issued before Clear are no longer tracked.
      lock (this) {
        _unresolvedParentMap = new UnresolvedParentMap();
        if (_entityCache != null) {
          _entityCache.Clear();
        } else {
          _entityCache = new EntityCache();
          _entityCache.EntityManager = this;
        }
        _tempIds = new HashSet<UniqueId>();
        // Resetting the generators together with the new temp-id set keeps the two in step;
        // ResetIdGenerators does nothing when no resolver is set yet.
        ResetIdGenerators();

        _queryCache = new QueryCache();
        _entityMap = new Dictionary<Type, EntityGroup>();
        // Dropped here and recreated empty by the PendingEntityMap getter on next use.
        _pendingEntityMap = null;
        _nullEntityMap = new Dictionary<Type, EntityWrapper>(50);

        // Cleared is raised while the lock is still held, so handlers run under it on the calling
        // thread.
        OnCleared(new EntityManagerClearedEventArgs(this));
      }
    }

    #region ExecuteQuery methods
    /// <inheritdoc cref="IEntityManager.ExecuteQueryForObject(IEntityQuery)"/>
    public object ExecuteQueryForObject(IEntityQuery query) {
      var finder = ExecuteQueryCore(query, false);
      // can be null
      return finder.Result;
    }


    /// <inheritdoc cref="IEntityManager.ExecuteQueryForObjectAsync{T}(IEntityScalarQuery{T})"/>
    public EntityScalarQueryOperation<T> ExecuteQueryForObjectAsync<T>(IEntityScalarQuery<T> query, Action<EntityScalarQueryOperation<T>> userCallback = null, object userState = null) {
      // Scalar queries share the fetch worker and the completion steps with list queries; only the
      // event args type differs.
      var op = new EntityScalarQueryOperation<T>(query, userState, userCallback);
      var processor = new AsyncProcessor<EntityScalarQueryOperation<T>>(op, AsyncOpManager);
      ExecuteQueryAsyncCore<T>(processor);
      return op;
    }

    /// <summary>
    /// Execute an IEntityQuery&lt;T&gt; against the EntityManager, either locally based on the QueryStrategy set or server-side.
    /// </summary>
    /// <typeparam name="T">The item type of the query's resulting enumerable collection.</typeparam>
    /// <param name="query">An IEntityQuery&lt;T&gt;.</param>
    /// <returns>An enumerable collection of type T.</returns>
    /// <remarks>
    /// Remember that query Includes are not applied when a query is evaluated locally (only when evaluated server-side).
    /// When you call ExecuteQuery and the query will be executed locally you will have to Include explicitly to load
    /// the desired entities into the EntityManager's local cache.
    /// </remarks>
    public IEnumerable<T> ExecuteQuery<T>(IEntityQuery<T> query) {
      // CastResults tries the raw result as IEnumerable<T>, then the converted enumerable, then
      // casts element by element.
      var finder = ExecuteQueryCore(query, false);
      return CastResults<T>(finder);
    }

    /// <summary>
    /// Execute an IEntityQuery against the EntityManager, either locally based on the QueryStrategy set or server-side.
    /// </summary>
    /// <param name="query">An IEntityQuery.</param>
    /// <returns>An IEnumerable from the IEntityQuery.</returns>
    /// <remarks>
    /// The IEnumerable returned from the query will always have the type given when the IEntityQuery was defined.  Even when a query locally based
    /// on the QueryStrategy set, the query will be converted to the type of the IEntityQuery.
    /// </remarks>
    public IEnumerable ExecuteQuery(IEntityQuery query) {
      // GetEnumerableResults returns an empty sequence for a non-enumerable result and converts
      // elements when their type differs from the query's element type.
      var finder = ExecuteQueryCore(query, false);
      return GetEnumerableResults(finder);
    }

    /// <inheritdoc cref="IEntityManager.ExecuteQueryAsync{T}(IEntityQuery{T})"/>
    public EntityQueryOperation<T> ExecuteQueryAsync<T>(IEntityQuery<T> query, Action<EntityQueryOperation<T>> userCallback = null, object userState = null) {
      var op = new EntityQueryOperation<T>(query, userState, userCallback);
      var processor = new AsyncProcessor<EntityQueryOperation<T>>(op, AsyncOpManager);
      ExecuteQueryAsyncCore<T>(processor);
      return op;
    }

    /// <inheritdoc cref="IEntityManager.ExecuteQueryAsync(IEntityQuery)"/>
    public EntityQueryOperation ExecuteQueryAsync(IEntityQuery query, Action<EntityQueryOperation> userCallback = null, object userState = null) {
      var op = new EntityQueryOperation(query, userState, userCallback);
      var processor = new AsyncProcessor<EntityQueryOperation>(op, AsyncOpManager);
      ExecuteQueryAsyncCore(processor);
      return op;
    }

    IAsyncResult IEntityManagerAsync.BeginExecuteQuery<T>(IEntityQuery<T> query, AsyncCallback callback, object userState) {
      var op = new EntityQueryOperation<T>(query, userState);
      var processor = new AsyncProcessor<EntityQueryOperation<T>>(op, callback, op.UserState, AsyncOpManager);
      ExecuteQueryAsyncCore(processor);
      return processor.AsyncResult;
    }

    /// <summary>
    /// Expects the PostAction to have produced EntityQueriedEventArgs&lt;T&gt;; Results is read
    /// after End returns.
    /// </summary>
    IEnumerable<T> IEntityManagerAsync.EndExecuteQuery<T>(IAsyncResult asyncResult) {
      var ar = (AsyncResult)asyncResult;
      var eventArgs = ar.End().AsyncArgs as EntityQueriedEventArgs<T>;
      return eventArgs.Results;
    }

    IAsyncResult IEntityManagerAsync.BeginExecuteQuery(IEntityQuery query, AsyncCallback callback, object userState) {
      var op = new EntityQueryOperation(query, userState);
      var processor = new AsyncProcessor<EntityQueryOperation>(op, callback, op.UserState, AsyncOpManager);
      ExecuteQueryAsyncCore(processor);
      return processor.AsyncResult;
    }

    IEnumerable IEntityManagerAsync.EndExecuteQuery(IAsyncResult asyncResult) {
      var ar = (AsyncResult)asyncResult;
      var asyncEventArgs = ar.End().AsyncArgs;
      // Either args form is accepted: untyped args are returned directly, while typed args are
      // rewrapped in a new EntityQueriedEventArgs that carries the same finder, so Results come
      // from the same query.
      if (asyncEventArgs is EntityQueriedEventArgs) {
        return ((EntityQueriedEventArgs)asyncEventArgs).Results;
      } else {
        var eventArgs = new EntityQueriedEventArgs(asyncEventArgs.WorkState, asyncEventArgs.UserState) { IThis = { Finder = ((IEntityQueriedEventArgs)asyncEventArgs).Finder } };
        return eventArgs.Results;
      }
    }

    #endregion

    /// <summary>
    /// Cancel the current async operations with the specified UserState.
    /// </summary>
    /// <param name="userState">UserState.</param>
    /// <remarks>
    /// If multiple operations share the same userState, they will be cancelled.
    /// </remarks>
    public void CancelAsync(object userState) {
      AsyncOpManager.CancelAsync(userState);
    }

    /// <inheritdoc cref="IEntityManager.FindEntityGraph(IEnumerable, IEnumerable{EntitySpan}, EntityState)"/>
    public IList<object> FindEntityGraph(IEnumerable roots, IEnumerable<EntitySpan> spans, EntityState entityState) {
      // Roots are wrapped, the graph processor walks the spans from them filtered by entityState,
      // and the result is turned into a list of plain entities rather than wrappers.
      if (roots == null) throw new ArgumentNullException("roots");
      if (spans == null) throw new ArgumentNullException("spans");
      var rootws = EntityWrapper.WrapAll(roots);
      return EntityGraphProcessor.FindEntityGraph(this, rootws, spans, entityState).Select(w => w.Entity).ToList();
    }

    #region GetNullEntity methods

    /// <inheritdoc cref="IEntityManager.GetNullEntity(System.Type)"/>
    public object GetNullEntity(Type entityType) {
      // Returns the stored null entity for the type if there is one. Otherwise an abstract type is
      // swapped for a concrete self-or-subtype, a new wrapper is made in that type's group with
      // verification switched off while its fields are filled, and the wrapper is marked as the
      // null entity and stored.
      EntityWrapper wrapper;

      // A hit returns the stored entity; after an abstract type is swapped below, the new wrapper
      // is stored under the concrete type.
      if (_nullEntityMap.TryGetValue(entityType, out wrapper))
        return wrapper.Entity;

      if (entityType.IsAbstract) {
        // The first non-abstract type in GetSelfAndSubtypes order is used; if every type in that
        // list is abstract, the method throws.
        var type = MetadataStore.GetSelfAndSubtypes(entityType).FirstOrDefault(t => !t.IsAbstract);
        if (type == null) {
          throw new Exception("Unable to create a null entity of type " + entityType);
        } else {
          entityType = type;
        }
      }

      var entityGroup = GetEntityGroup(entityType);
      wrapper = entityGroup.NewEntityWrapper();

      // UpdateNullEntity runs with the group's VerificationEnabled set to false, and oldValue is
      // handed to the block so the setter can put it back when the block ends.
      bool oldValue = entityGroup.VerificationEnabled;
      using (UsingBlock.Create(oldValue, false,
           v => entityGroup.VerificationEnabled = v)) {
        wrapper.UpdateNullEntity();
      }

      // The wrapper is marked and stored only after its fields are filled, so later calls return
      // this same entity.
      wrapper.SetNullEntity();
      _nullEntityMap[entityType] = wrapper;
      return wrapper.Entity;
    }
    /// <inheritdoc cref="IEntityManager.GetNullEntity{T}"/>
    public T GetNullEntity<T>() where T : class {
      return (T)GetNullEntity(typeof(T));
    }

    /// <summary>
    /// Runs the query synchronously and returns its first item, or the type's null entity when
    /// there is none or the first item is detached. Example: a query whose first match was since
    /// removed, and so is Detached, yields the null entity.
    /// </summary>
    internal object FirstOrNullEntity(IEntityQuery query) {
      var results = ExecuteQuery(query).Cast<object>();
      var result = results.FirstOrDefault();
      if (result == null || EntityStateFns.IsDetached(Wrap(result).EntityState)) {
        return GetNullEntity(query.ElementType);
      }
      return result;
    }

    #endregion


    #region Refetch methods

    /// <inheritdoc cref="IEntityManager.RefetchEntityAsync(System.Object,MergeStrategy,System.Action{EntityQueryOperation},System.Object)"/>
    public EntityQueryOperation RefetchEntityAsync(object entity, MergeStrategy mergeStrategy = MergeStrategy.OverwriteChanges,
      Action<EntityQueryOperation> userCallback = null, object userState = null) {
      // Only attached entities can be refetched; the entity's key becomes a one-item EntityKeyList
      // sent through the batched refetch.
      var wrapper = Wrap(entity);
      if (wrapper.EntityState == EntityState.Detached)
        throw new InvalidOperationException("Detached objects cannot be Refetched");
      var entityKeys = EntityKeyList.FromEntity(entity);
      return RefetchEntitiesAsync(entityKeys, mergeStrategy, userCallback, userState);
    }

    /// <inheritdoc cref="IEntityManager.RefetchEntitiesAsync(EntityKeyList,MergeStrategy,System.Action{EntityQueryOperation},System.Object)"/>
    public EntityQueryOperation RefetchEntitiesAsync(EntityKeyList entityKeys, MergeStrategy mergeStrategy = MergeStrategy.OverwriteChanges,
      Action<EntityQueryOperation> userCallback = null, Object userState = null) {
      // Keys are partitioned by Options.RefetchEntitiesBatchSize, and each partition becomes its
      // own key query in the coroutine below.
      var entityKeyGroups = entityKeys.Partition(Options.RefetchEntitiesBatchSize);
      return RefetchEntityGroupsAsync(entityKeyGroups, mergeStrategy, userCallback, userState);

    }

    /// <inheritdoc cref="IEntityManager.RefetchEntitiesAsync(System.Collections.IEnumerable,MergeStrategy,System.Action{EntityQueryOperation},System.Object)"/>
    public EntityQueryOperation RefetchEntitiesAsync(IEnumerable entities, MergeStrategy mergeStrategy = MergeStrategy.OverwriteChanges,
      Action<EntityQueryOperation> userCallback = null, object userState = null) {
      // Entities are grouped by runtime type first, so each key query covers one type; each type's
      // keys are then partitioned by the batch size.
      var wrapperGroups = EntityWrapper.WrapAll(entities).GroupBy(w => w.Entity.GetType());
      var entityKeyGroups = wrapperGroups.Select(g => g.Select(w => w.EntityKey).ToList()).
          SelectMany(g => g.Partition(Options.RefetchEntitiesBatchSize));
      return RefetchEntityGroupsAsync(entityKeyGroups, mergeStrategy, userCallback, userState);
    }

    /// <inheritdoc cref="IEntityManager.RefetchEntitiesAsync(EntityState,MergeStrategy,System.Action{EntityQueryOperation},System.Object)"/>
    /// <remarks>
    /// This differs from the <see cref="IEntityManager.RefetchEntities(System.Collections.IEnumerable,MergeStrategy)"/> method by allowing one
    /// to retrieve the results and handle them directly.
    /// </remarks>
    public EntityQueryOperation RefetchEntitiesAsync(
        EntityState entityState, MergeStrategy mergeStrategy = MergeStrategy.OverwriteChanges,
        Action<EntityQueryOperation> userCallback = null, object userState = null) {

      // Collects, per group, the keys of local wrappers whose state shares a flag with
      // entityState; the bitwise test lets a combined mask such as Added|Modified match either
      // state.
      var entityKeyGroups = _entityCache.EntityGroups.Select(
        g => g.LocalWrappers.Where(w => (w.EntityState & entityState) > 0).
        Select(ew => ew.EntityKey)).
        SelectMany(g => g.Partition(Options.RefetchEntitiesBatchSize));
      return RefetchEntityGroupsAsync(entityKeyGroups, mergeStrategy, userCallback, userState);
    }

    private EntityQueryOperation RefetchEntityGroupsAsync(
        IEnumerable<IEnumerable<EntityKey>> entityKeyGroups, MergeStrategy mergeStrategy,
        Action<EntityQueryOperation> userCallback, object userState) {
      // The returned operation has no query of its own; its results are forced in when the
      // coroutine finishes, as the concatenation of the results of every child query operation it
      // ran.
      var queryOp = new EntityQueryOperation(null, userState, userCallback);
      // StartParallel runs the query operations the coroutine yields, and its completion callback
      // gathers their results into queryOp.
      var coOp = Coroutine.StartParallel(
         () => RefetchEntityGroupsCoroutine(entityKeyGroups, mergeStrategy, userState),
         (op2) => {
           var results = op2.Notifications.OfType<EntityQueryOperation>().
             SelectMany(op => op.Results.Cast<Object>());
           queryOp.ForceResults(results);
         });
      return queryOp;
    }

    private IEnumerable<INotifyCompleted> RefetchEntityGroupsCoroutine(
        IEnumerable<IEnumerable<EntityKey>> entityKeyGroups, MergeStrategy mergeStrategy, Object userState) {
      // i counts only batches that are actually sent, so children get user states such as
      // "load_0", "load_1" for a userState of "load"; with no userState they get none.
      var i = 0;
      foreach (var entityKeys in entityKeyGroups) {
        // Need this local ref so it goes with the async op
        if (entityKeys.Any()) {
          // The first key's type chooses the entity type for the whole batch, which the per-type
          // grouping above provides.
          var query = PrepareEntityKeyQuery(entityKeys.First().EntityType, entityKeys, mergeStrategy);
          String uState = (userState != null) ? userState.ToString() + "_" + ((i++).ToString()) : null;
          yield return ExecuteQueryAsync(query,
              op => {
                // After each batch returns, keys missing from its results are removed from the
                // cache when the merge strategy is OverwriteChanges.
                RemoveMissingEntities(mergeStrategy, entityKeys, op.Results);
              }, uState);
        }
      }
    }

    /// <summary>
    /// Types whose metadata cannot be queried by key throw NotImplementedException. The query goes
    /// to the data source first and merges into the cache with the given merge strategy.
    /// </summary>
    private IEntityQuery PrepareEntityKeyQuery(
        Type entityType, IEnumerable<EntityKey> entityKeys, MergeStrategy mergeStrategy) {
      var metadata = MetadataStore.GetEntityMetadata(entityType);
      if (!metadata.CanQueryByEntityKey) {
        throw new NotImplementedException("Refetch does not currently support this type:" + entityType.FullName);
      }
      return new EntityKeyQuery(entityType, entityKeys) { QueryStrategy = new QueryStrategy(FetchStrategy.DataSourceThenCache, mergeStrategy) };
    }

    /// <summary>
    /// Runs only for OverwriteChanges. Requested keys absent from the fetched results are looked
    /// up, including deleted entities, and removed from the cache. Example: refetching keys 1, 2
    /// and 3 and getting back only 1 and 3 removes entity 2.
    /// </summary>
    private void RemoveMissingEntities(MergeStrategy mergeStrategy, IEnumerable<EntityKey> entityKeys, IEnumerable fetchedEntities) {
      if (mergeStrategy != MergeStrategy.OverwriteChanges) return;
      // Remove items that are no longer on the server
      var entityKeysFetched = EntityWrapper.WrapAll(fetchedEntities).Select(ew => ew.GetEntityKey());
      var entityKeysToRemove = entityKeys.Distinct().ToHashSet().Except(entityKeysFetched);
      var entitiesToRemove = entityKeysToRemove.Select(k => this.FindEntity(k, true)).Where(e => e != null);
      foreach (var e in entitiesToRemove) this.RemoveEntity(e);
    }

    /// <summary>
    /// Sends the whole EntityKeyList as one query with no batching, and completes through
    /// EndExecuteQuery.
    /// </summary>
    IAsyncResult IEntityManagerAsync.BeginRefetchEntities(EntityKeyList entityKeys, MergeStrategy mergeStrategy,
        AsyncCallback asyncCallback, object userState) {
      var query = PrepareEntityKeyQuery(entityKeys.EntityType, entityKeys, mergeStrategy);
      return ((IEntityManagerAsync)this).BeginExecuteQuery(query, asyncCallback, userState);
    }

    void IEntityManagerAsync.EndRefetchEntities(IAsyncResult result) {
      ((IEntityManagerAsync)this).EndExecuteQuery(result);
    }
    #endregion

    #region CreateEntity methods

    /// <inheritdoc cref="IEntityManager.CreateEntity{T}()"/>
    public T CreateEntity<T>() where T : class {
      return (T)CreateEntity(typeof(T), null);
    }

    /// <inheritdoc cref="IEntityManager.CreateEntity{T}(string)"/>
    public T CreateEntity<T>(string entitySetName) where T : class {
      return (T)CreateEntity(typeof(T), entitySetName);
    }

    /// <inheritdoc cref="IEntityManager.CreateEntity(System.Type)"/>
    public object CreateEntity(Type entityType) {
      return CreateEntity(entityType, null);
    }

    /// <inheritdoc cref="IEntityManager.CreateEntity(System.Type,string)"/>
    public object CreateEntity(Type entityType, string entitySetName) {
      // Only the entity set name is assigned here: a null or empty name falls back to the group's
      // default set name. No AddEntity call happens in this method.
      var eg = GetEntityGroup(entityType);
      var entity = eg.NewEntityWrapper();
      if (String.IsNullOrEmpty(entitySetName)) {
        entity.EntitySetName = eg.DefaultEntitySetName;
      } else {
        entity.EntitySetName = entitySetName;
      }
      return entity.Entity;
    }
    #endregion

    #region AddEntity/AddEntities methods

    /// <inheritdoc cref="IEntityManager.AddEntity(System.Object)"/>
    public void AddEntity(object entity) {
      // Wraps the object and runs the add path: ownership checks, primary key generation, adding
      // as new, cascading to referenced entities, and reference hookup.
      AddEntityWrapper(EntityWrapper.Wrap(entity));
    }

    /// <inheritdoc cref="IEntityManager.AddEntities(System.Collections.IEnumerable)"/>
    public void AddEntities(IEnumerable entities) {
      // ToList materializes the sequence before any entity is added.
      entities.Cast<object>().ToList().ForEach(e => AddEntity(e));
    }

    /// <summary>
    /// Internal use only.
    /// </summary>
    /// <param name="wrapper">The EntityWrapper being added.</param>
    internal void AddEntityWrapper(EntityWrapper wrapper) {
      // PrepareEntityForAttach returns true when the entity already belongs to this manager and is
      // not detached; the add is then skipped, so a repeated add does nothing.
      if (PrepareEntityForAttach(wrapper))
        return;
      // Keys are generated before AddNewEntity, so the entity enters its group already holding a
      // temp key when its generator issues one.
      UpdatePkIfNeeded(wrapper);

      wrapper.EntityGroup.AddNewEntity(wrapper);
      // Referenced entities are added as new too when this one is Added, or attached otherwise;
      // the recursion stops at entities already in this manager because PrepareEntityForAttach
      // returns true for them.
      AddOrAttachRelatedEntities(wrapper);
      wrapper.FixupReferences();
    }
    #endregion

    #region RemoveEntity/RemoveEntities methods

    /// <inheritdoc cref="IEntityManager.RemoveEntity(System.Object)"/>
    public void RemoveEntity(object entity, bool? clearQueryCache = null) {
      // When clearQueryCache is null, the query cache is cleared unless EntityStateFns.IsAdded
      // holds for the wrapper's state as read after the removal.
      var entityWrapper = Wrap(entity);
      RemoveEntityWrapper(entityWrapper);

      var clear = clearQueryCache ?? !EntityStateFns.IsAdded(entityWrapper.EntityState);
      if (clear) this.QueryCache.Clear();
    }

    /// <inheritdoc cref="IEntityManager.RemoveEntities(System.Collections.IEnumerable)"/>
    public void RemoveEntities(IEnumerable entities, bool? clearQueryCache = null) {
      // All entities are wrapped and listed before any of them is removed.
      RemoveEntityWrappers(EntityWrapper.WrapAll(entities).ToList(), clearQueryCache);
    }

    /// <inheritdoc cref="IEntityManager.RemoveEntities(System.Type,EntityState)"/>
    public void RemoveEntities(Type entityType, EntityState entityState, bool? clearQueryCache = null) {
      var eg = GetEntityGroup(entityType);
      // ToList takes the snapshot before any wrapper is removed from the group.
      var entityWrappers = eg.LocalWrappers.Where(ew => (ew.EntityState & entityState) > 0).ToList();
      // Defer query cache clearing until list has been enumerated
      bool clear = clearQueryCache ?? (entityState != EntityState.Added);
      // Here the default follows the requested mask rather than each entity: only a mask of
      // exactly Added leaves the query cache untouched, so Added|Modified clears it.
      RemoveEntityWrappers(entityWrappers, clear);
    }

    /// <inheritdoc cref="IEntityManager.RemoveEntities(EntityState)"/>
    public void RemoveEntities(EntityState entityState, bool? clearQueryCache = null) {
      // Matching wrappers from every group are gathered into one list before removal.
      var entityWrappers =
          _entityCache.EntityGroups.SelectMany(t => t.LocalWrappers).Where(r => (r.EntityState & entityState) > 0).ToList();
      RemoveEntityWrappers(entityWrappers, clearQueryCache);
    }

    private void RemoveEntityWrappers(List<EntityWrapper> wrappers, bool? clearQueryCache = null) {
      // By default the query cache is kept only when every wrapper carries the Added flag; an
      // empty list also keeps it, since All is true when there are no elements.
      var clear = clearQueryCache ?? !wrappers.All(e => (e.EntityState & EntityState.Added) > 0);
      wrappers.ForEach(ew => RemoveEntityWrapper(ew));
      if (clear) this.QueryCache.Clear();
    }

    /// <summary>
    /// Steps run in this order: unresolved-parent bookkeeping is updated, the wrapper leaves its
    /// group, its related entities are detached, and its reference manager is cleared last.
    /// </summary>
    private static void RemoveEntityWrapper(EntityWrapper wrapper) {
      wrapper.UpdateUnresolvedParentMapAfterDeleteOrRemove();
      wrapper.EntityGroup.RemoveEntity(wrapper);
      wrapper.DetachRelatedEntities();
      wrapper.ClearReferenceManager();
    }
    #endregion

    #region AttachEntity/AttachEntities methods

    /// <inheritdoc cref="IEntityManager.AttachEntity(System.Object)"/>
    public void AttachEntity(object entity) {
      AttachEntityWrapper(EntityWrapper.Wrap(entity));
    }

    /// <inheritdoc cref="IEntityManager.AttachEntities(System.Collections.IEnumerable)"/>
    public void AttachEntities(IEnumerable entities) {
      entities.Cast<object>().ToList().ForEach(o => AttachEntity(o));
    }

    /// <summary>
    /// Internal use only.
    /// </summary>
    /// <param name="wrapper">EntityWrapper to attach.</param>
    internal void AttachEntityWrapper(EntityWrapper wrapper) {
      // Same path as AddEntityWrapper but without key generation; the entity enters its group as
      // attached through AddAttachedEntity.
      if (PrepareEntityForAttach(wrapper))
        return;
      wrapper.EntityGroup.AddAttachedEntity(wrapper);
      AddOrAttachRelatedEntities(wrapper);
      wrapper.FixupReferences();
    }

    /// <summary>
    /// Returns true (skip) only for an entity already attached to this manager. An entity with no
    /// manager, or a detached one, gets this manager's group for its type; an attached entity from
    /// another manager throws ArgumentException. When continuing, an empty set name is filled with
    /// the group default.
    /// </summary>
    private bool PrepareEntityForAttach(EntityWrapper wrapper) {
      var eg = GetEntityGroup(wrapper.Entity.GetType());
      if (wrapper.EntityManager == null) {
        wrapper.EntityGroup = eg;
      } else if (EntityStateFns.IsDetached(wrapper.EntityState)) {
        if (!Object.ReferenceEquals(wrapper.EntityGroup, eg)) {
          // A temp key is tracked in the issuing manager's _tempIds, not here, so an entity
          // carrying one is refused when it is moved to this group.
          if (wrapper.HasTemporaryEntityKey) throw new Exception("This entity already belongs to or was previously associated with another EntityManager and has a temporary key defined by that EntityManager");
          wrapper.EntityGroup = eg;
        }
      } else if (!Object.ReferenceEquals(wrapper.EntityManager, this)) {
        // Do not allow moves between entity managers
        throw new ArgumentException("This entity already belongs to another EntityManager");
      } else
        return true;
      if (String.IsNullOrEmpty(wrapper.EntitySetName))
        wrapper.EntitySetName = wrapper.EntityGroup.DefaultEntitySetName;
      return false;
    }

    /// <summary>
    /// Gathers the entities held in every non-empty reference of the wrapper and adds them when
    /// this entity is Added, or attaches them otherwise, so a graph enters the manager in a
    /// matching state.
    /// </summary>
    private void AddOrAttachRelatedEntities(EntityWrapper wrapper) {
      var wrappersOfRefs = wrapper.ReferenceManager.InternalReferences.
           Where(r => !r.IsEmpty).
           SelectMany(r => EntityWrapper.WrapAll(r.Values));

      if (EntityStateFns.IsAdded(wrapper.EntityState)) {
        wrappersOfRefs.ForEach(w => this.AddEntityWrapper(w));
      } else {
        wrappersOfRefs.ForEach(w => this.AttachEntityWrapper(w));
      }
    }
    #endregion

    #region ConnectAsync methods

    /// <inheritdoc cref="IEntityManager.IsConnected"/>
    public bool IsConnected {
      get {
        return _connectionState == ConnectionState.Connected;
      }
    }

    /// <summary>
    /// Skipped during design-time execution; otherwise a connect with no callback and no user state
    /// is started.
    /// </summary>
    private void ConnectImplicit() {
      if (FensaFenConfig.DesignTimeExecution) return;
      ConnectAsync(null, null);
    }

    /// <inheritdoc cref="IEntityManager.ConnectAsync()"/>
    public BaseOperation ConnectAsync() {
      return ConnectAsync(null, null);
    }

    /// <inheritdoc cref="IEntityManager.ConnectAsync(Action{BaseOperation}, object)"/>
    public BaseOperation ConnectAsync(Action<BaseOperation> userCallback, object userState = null) {
      var op = new BaseOperation(userState, userCallback);
      var processor = new AsyncProcessor<BaseOperation>(op, AsyncOpManager);
      ConnectCoreAsync(processor);
      return op;
    }

    IAsyncResult IEntityManagerAsync.BeginConnect(AsyncCallback callback, object userState) {
      var op = new BaseOperation(userState);
      var processor = new AsyncProcessor<BaseOperation>(op, callback, op.UserState, AsyncOpManager);
      ConnectCoreAsync(processor);
      return processor.AsyncResult;
    }

    void IEntityManagerAsync.EndConnect(IAsyncResult asyncResult) {
      var ar = ((AsyncResult)asyncResult);
      ar.End();
    }

    /// <summary>
    /// Pending is set before any stage runs, so DoAsyncAction queues requests until
    /// AsyncConnection_Completed drains them. The proxy's Connect is called once per stage, with
    /// the matching ConnectAction each time.
    /// </summary>
    private void ConnectCoreAsync(AsyncProcessor<BaseOperation> processor) {
      _connectionState = ConnectionState.Pending;
      processor.Args.Completed += AsyncConnection_Completed;
      processor.PreAction = (op) => {
        try {
          ((EntityServerProxy)EntityServer).Connect(ConnectAction.PreAction);
          // If the pre-step already left the manager Connected, the operation is flagged as
          // completed synchronously.
          op.AsyncArgs.CompletedSynchronously = IsConnected;
        } catch (Exception ex) {
          // A pre-step failure resets the state to Disconnected and is stored on the work state,
          // which makes the async stage skip its Connect call.
          _connectionState = ConnectionState.Disconnected;
          op.AsyncArgs.WorkState.Error = ex;
        }
        return op;
      };
      processor.AsyncAction = (op) => {
        if (op.AsyncArgs.WorkState.Error == null)
          ((EntityServerProxy)EntityServer).Connect(ConnectAction.AsyncAction);
        return op;
      };
      processor.PostAction = (op) => {
        if ((op.Error == null) && (op.AsyncArgs.WorkState.Error == null)) {
          try {
            ((EntityServerProxy)EntityServer).Connect(ConnectAction.PostAction);
            // Only a fully successful post-connect step moves the state to Connected. A failure
            // moves it to Disconnected, or to ConnectionError if the error handler reclassifies it
            // as a connection failure.
            _connectionState = ConnectionState.Connected;
          } catch (Exception ex) {
            op.AsyncArgs.WorkState.Error = ex;
          }
        }
        // An operation error disconnects the manager and goes to HandleEntityServerException,
        // which marks it handled when an EntityServerError handler takes it; that call does not
        // throw.
        if (op.Error != null) {
          _connectionState = ConnectionState.Disconnected;
          HandleEntityServerException(op, true, PersistenceOperation.Connect);
        }
        return op;
      };
      processor.Execute();
    }

    /// <summary>
    /// Runs when a connect attempt finishes. Requests queued while the connection was Pending run
    /// here, in order, on the completing thread and under _requestLock. A connect error that no
    /// EntityServerError handler took is rethrown after the queue is drained.
    /// </summary>
    void AsyncConnection_Completed(Object sender, AsyncEventArgs e) {
      Action request;
      lock (_requestLock) {
        // Dequeued actions run one at a time, in arrival order, while the lock is held.
        while (_requestQueue.Count > 0) {
          request = _requestQueue.Dequeue();
          request();
        }
      }
      if (e.HasError && !e.IsErrorHandled) throw e.Error;
    }

    /// <summary>
    /// Returns true when the action was queued; the Pending check is repeated under the lock so
    /// queueing and draining cannot interleave.
    /// </summary>
    private bool AddToRequestQueue(Action action) {
      lock (_requestLock) {
        if (_connectionState == ConnectionState.Pending) {
          _requestQueue.Enqueue(action);
          return true;
        }
      }
      return false;
    }

    /// <summary>
    /// The Pending check here is unlocked. If the connection completes between this check and the
    /// locked recheck, AddToRequestQueue returns false and the action runs here instead.
    /// </summary>
    private void DoAsyncAction(Action action) {
      if (_connectionState == ConnectionState.Pending) {
        if (!AddToRequestQueue(action)) action();
      } else
        action();
    }
    #endregion

    /// <inheritdoc cref="IEntityManager.Disconnect"/>
    public void Disconnect() {
      // The state becomes Disconnected before the proxy call, and only an EntityServerProxy is
      // told to disconnect; a server contract of another type sees only the state change.
      _connectionState = ConnectionState.Disconnected;
      var proxy = _entityServerProxy as EntityServerProxy;
      if (proxy != null) proxy.Disconnect();
    }

    #region InvokeServerMethodAsync methods

    /// <inheritdoc cref="IEntityManager.InvokeServerMethodAsync(ServerMethodDelegate,Object[])"/>
    public InvokeServerMethodOperation InvokeServerMethodAsync(ServerMethodDelegate serverMethod, params object[] args) {
      // Instance delegates are refused because only the declaring type's assembly-qualified name
      // and the method name are sent; the delegate's target object is not.
      if (serverMethod.Target != null)
        throw new InvalidOperationException(
            "The ServerMethodDelegate may only refer to static (C#) or shared (VB) methods.  It cannot refer to instance methods.");
      var type = serverMethod.Method.DeclaringType;
      var name = serverMethod.Method.Name;
      // With no callback and no state, completion is observed only through the returned operation.
      var op = new InvokeServerMethodOperation(type.AssemblyQualifiedName, name, null, null, args);
      var processor = new AsyncProcessor<InvokeServerMethodOperation>(op, AsyncOpManager);
      InvokeServerMethodAsyncCore(processor);
      return op;
    }

    /// <inheritdoc cref="IEntityManager.InvokeServerMethodAsync(ServerMethodDelegate,System.Action{InvokeServerMethodOperation},object,Object[])"/>
    public InvokeServerMethodOperation InvokeServerMethodAsync(ServerMethodDelegate serverMethod,
          Action<InvokeServerMethodOperation> userCallback, object userState, params object[] args) {
      if (serverMethod.Target != null)
        throw new InvalidOperationException(
            "The ServerMethodDelegate may only refer to static (C#) or shared (VB) methods.  It cannot refer to instance methods.");
      var type = serverMethod.Method.DeclaringType;
      var name = serverMethod.Method.Name;
      var op = new InvokeServerMethodOperation(type.AssemblyQualifiedName, name, userState, userCallback, args);
      var processor = new AsyncProcessor<InvokeServerMethodOperation>(op, AsyncOpManager);
      InvokeServerMethodAsyncCore(processor);
      return op;
    }

    /// <inheritdoc cref="IEntityManager.InvokeServerMethodAsync(String,String,System.Action{InvokeServerMethodOperation},object,Object[])"/>
    public InvokeServerMethodOperation InvokeServerMethodAsync(string fullTypeName, string methodName,
          Action<InvokeServerMethodOperation> userCallback, object userState, params object[] userArguments) {
      // In this overload the type name is checked only in the PreAction, which records an error on
      // the work state rather than throwing.
      var op = new InvokeServerMethodOperation(fullTypeName, methodName, userState, userCallback, userArguments);
      var processor = new AsyncProcessor<InvokeServerMethodOperation>(op, AsyncOpManager);
      InvokeServerMethodAsyncCore(processor);
      return op;
    }

    IAsyncResult IEntityManagerAsync.BeginInvokeServerMethod(string fullTypeName, string methodName, AsyncCallback callback,
          object userState, params object[] userArguments) {
      var op = new InvokeServerMethodOperation(fullTypeName, methodName, userState, userCallback: null, userArguments: userArguments);
      var processor = new AsyncProcessor<InvokeServerMethodOperation>(op, callback, op.UserState, AsyncOpManager);
      InvokeServerMethodAsyncCore(processor);
      return processor.AsyncResult;
    }

    object IEntityManagerAsync.EndInvokeServerMethod(IAsyncResult asyncResult) {
      var ar = (AsyncResult)asyncResult;
      var eventArgs = ar.End().AsyncArgs as InvokeServerMethodEventArgs;
      return eventArgs.Result;
    }

    #endregion

    #region RegisterCallback & CancelCallBack methods

    /// <inheritdoc cref="IEntityManager.RegisterCallback(String,String,System.Action{SubscriptionOperation},object,Object[])"/>
    public void RegisterCallback(string serviceTypeName, string serviceMethodName, Action<SubscriptionOperation> callback,
         object userToken, params object[] clientArgs) {
      // A null callback, a type name without an assembly part, or a server that is not an
      // EntityServerProxy each throw before any work starts; a null userToken is replaced with a
      // new Guid.
      if (callback == null) throw new ArgumentNullException("callback", "A callback operation is required.");
      if (!IsAssemblyQualifiedTypeName(serviceTypeName)) {
        throw new ArgumentException("Type name must be an assembly qualified type name.  e.g. 'Demo.Entities.Employee, Demo.Entities'");
      }
      var proxy = EntityServer as EntityServerProxy;
      if (proxy == null) {
        throw new NotSupportedException("RegisterCallback cannot be called from server code");
      }
      if (userToken == null) userToken = System.Guid.NewGuid();
      var workState = new SubscribeWorkState(this, serviceTypeName, serviceMethodName, callback, userToken, clientArgs);
      if (!UsesDistributedEntityService) {
        CheckLogin(true);
        proxy.RegisterCallback(_sessionBundle, workState);
      } else {
        // Registration runs as an async operation through DoAsyncRequest, so it can wait for a
        // pending connect and an implicit login first.
        var op = new RegisterCallbackOperation(workState);
        var processor = new AsyncProcessor<RegisterCallbackOperation>(op, AsyncOpManager);
        RegisterCallbackAsyncCore(processor);
      }
    }

    /// <summary>
    /// PreAction starts the proxy's callback manager and, if that fails, records a wrapped error
    /// and cancels the operation; AsyncAction registers the subscription under the current session;
    /// PostAction reports any error to the subscriber's own callback as a SubscriptionOperation,
    /// since RegisterCallback returns no operation to the caller.
    /// </summary>
    private void RegisterCallbackAsyncCore(AsyncProcessor<RegisterCallbackOperation> processor) {
      processor.PreAction = (RegisterCallbackOperation op) => {
        var proxy = EntityServer as EntityServerProxy;
        try {
          proxy.InitializeCallbackManager();
        } catch (Exception ex) {
          op.AsyncArgs.Error = PrepareEntityServerException(ex, PersistenceOperation.Other);
          op.AsyncArgs.Cancelled = true;
        }
        return op;
      };
      processor.AsyncAction = (op) => {
        try {
          var proxy = EntityServer as EntityServerProxy;
          proxy.RegisterCallback(_sessionBundle, op.Workstate);
        } catch (Exception ex) {
          op.AsyncArgs.WorkState.Error = PrepareEntityServerException(ex, PersistenceOperation.Other);
        }
        return op;
      };
      processor.PostAction = (op) => {
        if (op.Error != null) {
          op.Workstate.ClientAction(new SubscriptionOperation(op.UserState, op.Error));
        }
        return op;
      };
      DoAsyncRequest(processor);
    }

    /// <inheritdoc cref="IEntityManager.CancelCallback"/>
    public void CancelCallback(object userToken) {
      // Cancellation is keyed by the token given at registration; null is rejected since there is
      // nothing to match.
      if (userToken == null) throw new ArgumentNullException("userToken", "A userToken is required");
      var proxy = EntityServer as EntityServerProxy;
      if (proxy == null) {
        throw new NotSupportedException("CancelCallback cannot be called from server code");
      }
      var workState = new UnsubscribeWorkState(userToken);
      if (!UsesDistributedEntityService) {
        proxy.CancelCallback(workState);
      } else {
        // Cancellation calls Execute directly rather than DoAsyncRequest, so it neither waits for
        // a pending connect nor tries an implicit login.
        var op = new CancelCallbackOperation(workState);
        var processor = new AsyncProcessor<CancelCallbackOperation>(op, AsyncOpManager);
        CancelCallbackAsyncCore(processor);
      }
    }

    private void CancelCallbackAsyncCore(AsyncProcessor<CancelCallbackOperation> processor) {
      // Only an AsyncAction is set; server errors are wrapped as EntityServerException and stored
      // on the work state, and there is no PostAction to report them.
      processor.AsyncAction = (op) => {
        try {
          var proxy = EntityServer as EntityServerProxy;
          proxy.CancelCallback(op.Workstate);
        } catch (Exception ex) {
          op.AsyncArgs.WorkState.Error = PrepareEntityServerException(ex, PersistenceOperation.Other);
        }
        return op;
      };
      processor.Execute();
    }

    #endregion

    #endregion

    #region Public properties

    public object Tag { get; set; }

    /// <summary>
    /// Set to the constructing thread's id; a null value turns SafeThreadingCheck off entirely.
    /// </summary>
    private int? _authorizedThreadId;
    public int? AuthorizedThreadId { get { return _authorizedThreadId; } set { _authorizedThreadId = value; } }

    public DataSourceResolver DataSourceResolver {
      get {
        return _dataSourceResolver;
      }
    }

    /// <summary>
    /// Every manager returns the same process-wide metadata store instance.
    /// </summary>
    public EntityMetadataStore MetadataStore {
      get {
        return EntityMetadataStore.Instance;
      }
    }

    /// <summary>
    /// While true, DefaultQueryStrategy returns CacheOnly.
    /// </summary>
    internal bool IsExecutingCacheQuery { get; set; }

    /// <summary>
    /// While true, OnEntityChanging and OnEntityChanged swallow handler exceptions;
    /// SaveEntitiesPostProcessing sets it for the duration of its merge.
    /// </summary>
    internal bool IsLoadingEntity { get; set; }

    public bool IsClient {
      get {
        return _isClient;
      }
    }

    public IPrincipal Principal {
      get {
        if (_sessionBundle != null)
          return _sessionBundle.Principal;
        else
          return null;
      }
    }

    /// <summary>
    /// Guid.Empty when no session is held.
    /// </summary>
    public Guid SessionKey {
      get {
        if (_sessionBundle != null)
          return _sessionBundle.SessionKey;
        else
          return Guid.Empty;
      }
    }

    public bool UseAsyncNavigation { get { return true; } }

    public QueryCache QueryCache { get { return _queryCache; } }

    public CacheStateManager CacheStateManager {
      get {
        if (_cacheStateManager == null) {
          _cacheStateManager = new CacheStateManager(this);
        }
        return _cacheStateManager;
      }
    }

    /// <summary>
    /// Created on first use and shared by every async operation of this manager, which is how
    /// CancelAsync finds operations by userState.
    /// </summary>
    internal AsyncOpManager AsyncOpManager {
      get {
        if (_asyncOpManager == null) {
          _asyncOpManager = new AsyncOpManager(this);
        }
        return _asyncOpManager;
      }
    }

    internal SessionBundle SessionBundle {
      get {
        return _sessionBundle;
      }
    }

    internal HashSet<UniqueId> TempIds {
      get {
        return _tempIds;
      }
    }

    #endregion

    #region Public methods

    /// <summary>
    /// The query is bound to this manager with a null entity set name.
    /// </summary>
    public EntityQuery<T> GetQuery<T>() where T : class {
      return new EntityQuery<T>(null, this);
    }

    public EntityQuery<T> GetQuery<T>(String entitySetName) where T : class {
      return new EntityQuery<T>(entitySetName, this);
    }

    #region GenerateId

    /// <summary>
    /// Checks that the property belongs to the entity's type or a base type, gives a manager-less
    /// wrapper this manager's group, asks the type's id generator for the next temp id, writes it
    /// with change notification, and records it in _tempIds. A NullIdGenerator means no generator
    /// is configured and raises a FensaFenException naming the data source key.
    /// </summary>
    public void GenerateId(object entity, DataEntityProperty entityProperty) {
      var wrapper = EntityWrapper.Wrap(entity);
      if (!entityProperty.EntityType.IsAssignableFrom(entity.GetType())) {
        var msg = String.Format("The EntityType '{0}' for Property '{1}' must be of EntityType '{2}' or one of its subtypes",
            entityProperty.EntityType, entityProperty.Name, entity.GetType());
        throw new ArgumentException("pEntityProperty", msg);
      }
      // A wrapper whose group has no manager is given this manager's group, so the write and the
      // temp-id tracking belong to this manager.
      if (wrapper.EntityGroup.EntityManager == null)
        wrapper.EntityGroup = GetEntityGroup(entity.GetType());

      var idGenerator = DataSourceResolver.GetIdGenerator(entity.GetType());
      if (idGenerator is NullIdGenerator) {
        var dsKey = MetadataStore.GetEntityMetadata(entity.GetType()).DataSourceKeyName;
        throw new FensaFenException("Unable to locate a valid IdGenerator for: " + dsKey);
      }
      var tempId = idGenerator.GetNextTempId(entityProperty);
      wrapper.SetValueWithChangeNotification(entityProperty, tempId);
      AddToTempIds(new UniqueId(entityProperty, tempId));
    }

    #endregion

    ///<inheritdoc cref="EntityManager.ForceIdFixup()"/>
    ///<inheritdoc cref="EntityManager.ForceIdFixupAsync(Action{BaseOperation}, Object)"/>
    public BaseOperation ForceIdFixupAsync() {
      return ForceIdFixupAsync(null, null);
    }

    ///<inheritdoc cref="EntityManager.ForceIdFixup()"/>
    public BaseOperation ForceIdFixupAsync(Action<BaseOperation> callback, object userState) {
      var op = new BaseOperation(userState, callback);
      var processor = new AsyncProcessor<BaseOperation>(op, AsyncOpManager);
      ForceIdFixupAsyncCore(processor);
      return op;
    }

    IAsyncResult IEntityManagerAsync.BeginForceIdFixup(AsyncCallback asyncCallback, object userState) {
      var op = new BaseOperation(userState);
      var processor = new AsyncProcessor<BaseOperation>(op, asyncCallback, op.UserState, AsyncOpManager);
      ForceIdFixupAsyncCore(processor);
      return processor.AsyncResult;
    }

    void IEntityManagerAsync.EndForceIdFixup(IAsyncResult result) {
      var async = result as AsyncResult;
      async.End();
    }

    /// <summary>
    /// Imports and caches entities into this EntityManager from another EntityManager.
    /// </summary>
    /// <param name="entities">The entities to be imported.</param>
    /// <param name="mergeStrategy">The merge strategy to use when merging the entities into this EntityManager.</param>
    /// <remarks>It is not necessary to wait for the completion of async operations on an EntityManager before
    /// importing entities from that EntityManager.</remarks>
    public void ImportEntities(IEnumerable entities, MergeStrategy mergeStrategy) {
      // Entities are grouped by their current manager, skipping null or pending entities and those
      // already in this manager; each group is captured as an EntityCacheState of its source and
      // merged here with the given merge strategy. An entity with no manager throws during
      // grouping, before anything is merged.
      SafeThreadingCheck();
      var importMap = new Dictionary<EntityManager, List<EntityWrapper>>();
      List<EntityWrapper> importList;
      EntityCacheState importState;
      foreach (var entityWrapper in EntityWrapper.WrapAll(entities)) {
        if (!entityWrapper.IsNullOrPendingEntity) {
          if (!Object.ReferenceEquals(entityWrapper.EntityManager, this)) {
            importList = null;
            if (entityWrapper.EntityManager == null) {
              throw new Exception("Only entities that are associated with an existing entityManager can be imported.");
            }
            if (importMap.TryGetValue(entityWrapper.EntityManager, out importList)) {
              importList.Add(entityWrapper);
            } else {
              importList = new List<EntityWrapper>();
              importList.Add(entityWrapper);
              importMap.Add(entityWrapper.EntityManager, importList);
            }
          }
        }
      }
      foreach (var entry in importMap) {
        importState = new EntityCacheState(entry.Key, entry.Value);
        importState.Merge(this, new RestoreStrategy(false, false, mergeStrategy));
      }
    }

    /// <inheritdoc cref="IEntityManager.GetEntityGroups()"/>
    public EntityGroup[] GetEntityGroups() {
      // ToArray returns a snapshot, so groups created afterwards are not included.
      return this.EntityCache.EntityGroups.ToArray();
    }

    /// <inheritdoc cref="IEntityManager.IsEntityType"/>
    public bool IsEntityType(Type type) {
      // This is a short circuit for common case
      if (typeof(Entity).IsAssignableFrom(type)) return true;
      // A type that already has a group counts as an entity type without asking metadata;
      // otherwise EntityMetadata decides.
      if (this.EntityCache.EntityGroups[type] != null) return true;
      return EntityMetadata.IsEntityType(type);
    }
    #endregion

    #region EntityGroup methods

    /// <inheritdoc cref="IEntityManager.GetEntityGroup"/>
    public EntityGroup GetEntityGroup(Type entityType) {
      // Returns the existing group or creates, registers and initializes one, so calling it makes
      // a type known to this manager; FindEntityWrapper and CreateEntity rely on that.
      var eg = this.EntityCache.EntityGroups[entityType];
      if (eg != null) return eg;
      var newEg = CreateEntityGroupAndInitialize(entityType);
      return newEg;
    }
    /// <inheritdoc cref="IEntityManager.GetEntityGroup{T}"/>
    public EntityGroup<T> GetEntityGroup<T>() where T : class {
      return (EntityGroup<T>)GetEntityGroup(typeof(T));
    }

    /// <summary>
    /// Any group already registered for the same type is removed first, then the new group is added
    /// with change notification enabled.
    /// </summary>
    private void AddEntityGroup(EntityGroup entityGroup) {
      var egc = this.EntityCache.EntityGroups;
      var entityGroupPrevious = egc[entityGroup.EntityType];
      if (entityGroupPrevious != null) {
        egc.Remove(entityGroupPrevious);
      }
      egc.Add(entityGroup);
      entityGroup.ChangeNotificationEnabled = true;
    }

    /// <summary>
    /// GetEntityMetadata and GetDataSourceKey are called only for their lookups; their results are
    /// not used here. The new group's initial state is accepted and the relations of the type's
    /// assembly are initialized.
    /// </summary>
    private EntityGroup CreateEntityGroupAndInitialize(Type entityType) {
      MetadataStore.GetEntityMetadata(entityType);
      var entityGroup = EntityGroup.Create(entityType);
      AddEntityGroup(entityGroup);
      entityGroup.AcceptChanges();
      DataSourceResolver.GetDataSourceKey(entityType);
      EntityRelation.InitializeEntityRelations(entityType.Assembly);
      return entityGroup;
    }
    #endregion

    #region Private members

    /// <summary>
    /// Ensures that service option matches, ok on server.
    /// </summary>
    private static void CheckServiceOption(EntityServiceOption option) {
      if (FensaFenConfig.DesignTimeExecution) return;
      if ((option == EntityServiceOption.UseLocalService) ||
          ((option == EntityServiceOption.UseDefaultService) && !FensaFenConfig.Instance.ObjectServer.ClientSettings.IsDistributed)) {
        throw new ArgumentException("A Silverlight application must use a distributed BOS.");
      }
    }

    PendingEntityMap _pendingEntityMap;
    /// <summary>
    /// Created on demand; Clear sets the field to null, so the next access starts with an empty
    /// map.
    /// </summary>
    internal PendingEntityMap PendingEntityMap {
      get {
        if (_pendingEntityMap == null) {
          _pendingEntityMap = new PendingEntityMap();
        }
        return _pendingEntityMap;
      }
    }

    UnresolvedParentMap _unresolvedParentMap;
    /// <summary>
    /// Assigned only by Clear, which every constructor path runs.
    /// </summary>
    internal UnresolvedParentMap UnresolvedParentMap { get { return _unresolvedParentMap; } }

    EntityCache _entityCache;
    internal EntityCache EntityCache { get { return _entityCache; } }

    /// <summary>
    /// An entity counts as loaded when a wrapper that is neither the null nor a pending entity
    /// exists for the key, deleted ones excluded, or when the query cache reports the key as
    /// covered.
    /// </summary>
    public bool IsEntityLoaded(EntityKey key) {
      var w = FindEntityWrapper(key, false);
      if (w != null && !w.IsNullOrPendingEntity)
        return true;
      // Check to see if it is in a query
      return QueryCache.Contains(key);
    }

    // Set the primary key explicitly if needed.
    private void UpdatePkIfNeeded(EntityWrapper wrapper) {
      // For each key property: an auto-incrementing key gets a new temp id unless its value is
      // already a temp id of the type's generator. A non-incrementing key still at the property's
      // DefaultValue gets one as well, unless the generator is store-generated or null, in which
      // case the method returns and later key properties are not examined. Other values are left
      // alone.
      var keyProps = wrapper.EntityGroup.KeyProperties;
      foreach (var p in keyProps) {
        var curVal = wrapper.GetValueRaw(p);
        // if there is an id value set check if a temp value 
        if (p.IsAutoIncrementing) {
          var uid = new UniqueId(p, curVal);
          var idGenerator = DataSourceResolver.GetIdGenerator(wrapper.Entity.GetType());
          if (!idGenerator.IsTempId(uid)) {
            GenerateId(wrapper, p);
          }
        } else if (p.DefaultValue == curVal) {
          // Not auto-incrementing
          var idGenerator = DataSourceResolver.GetIdGenerator(wrapper.Entity.GetType());
          if (idGenerator is StoreGeneratedIdGenerator || idGenerator is NullIdGenerator) {
            return;
          } else {
            var uid = new UniqueId(p, curVal);
            if (!idGenerator.IsTempId(uid)) {
              GenerateId(wrapper, p);
            }
          }
        }
      }
    }


    // track added key temp ids individually to support composite keys and fk references.
    // This allows related temp key and fk temp key to be processed in a single server method
    // and still resolve to the same real key.
    internal void MarkTempIdAsMapped(EntityWrapper wrapper, bool isMapped) {
      var keyProps = wrapper.EntityGroup.KeyProperties;
      foreach (var p in keyProps) {
        var uid = new UniqueId(p, wrapper.GetValueRaw(p));
        // When mapped, every key value is dropped from _tempIds; otherwise only values the
        // generator recognizes as temp ids are added. Example: a composite key with one temp part
        // and one real part registers only the temp part.
        if (isMapped) {
          _tempIds.Remove(uid);
        } else {
          var gen = DataSourceResolver.GetIdGenerator(wrapper.Entity.GetType());
          if (gen.IsTempId(uid))
            _tempIds.Add(uid);
        }
      }
    }
    #endregion

    #region Public Events & Protected methods to raise events

    /// <summary>
    /// Static event: handlers stay registered across managers and hear about every manager built
    /// through the public constructors and the save-work-state constructor.
    /// </summary>
    public static event EventHandler<EntityManagerCreatedEventArgs> EntityManagerCreated;
    protected static void OnEntityManagerCreated(EntityManagerCreatedEventArgs args) {
      var h = EntityManagerCreated;
      if (h != null) h(null, args);
    }

    /// <inheritdoc cref="IEntityManager.Querying"/>
    public event EventHandler<EntityQueryingEventArgs> Querying;

    /// <summary>
    /// Called during query execution before query is executed
    /// </summary>
    /// <param name="query">IEntityQuery that is assoicated with the event.</param>
    /// <returns>EntityQueryingEventArgs</returns>
    protected virtual EntityQueryingEventArgs OnQuerying(IEntityQuery query) {
      // Returns null when nobody subscribed, which ExecuteQueryCore reads as proceeding with the
      // query as given; otherwise handlers may cancel or replace the query through the returned
      // args.
      var h = Querying;
      if (h != null) {
        var args = new EntityQueryingEventArgs(query);
        h(this, args);
        return args;
      }
      return null;
    }

    /// <inheritdoc cref="IEntityManager.Fetching"/>
    public event EventHandler<EntityFetchingEventArgs> Fetching;

    /// <summary>
    /// Gives developer a chance to cancel the execute before it is executed.  In Silverlight only.
    /// </summary>
    /// <param name="args"></param>
    /// <returns></returns>
    protected virtual bool OnFetching(EntityFetchingEventArgs args) {
      // Returns false when a handler set Cancel, which makes ExecuteFetch mark the finder
      // cancelled and skip the server.
      var h = Fetching;
      if (h != null) h(this, args);
      return !args.Cancel;
    }

    /// <inheritdoc cref="IEntityManager.Queried"/>
    public event EventHandler<EntityQueriedEventArgs> Queried;

    /// <summary>
    /// Called during query execution, providing the query results to client code.
    /// </summary>
    /// <param name="args"><see cref="EntityQueriedEventArgs"/></param>
    protected virtual void OnQueried(EntityQueriedEventArgs args) {
      var h = Queried;
      if (h != null) h(this, args);
    }

    /// <inheritdoc cref="IEntityManager.Saving"/>
    public event EventHandler<EntitySavingEventArgs> Saving;

    /// <summary>
    /// Called during execution before <see cref="IEntityManager.SaveChanges()">SaveChanges</see> is committed, providing client code the opportunity to cancel the save.
    /// </summary>
    /// <param name="args"><see cref="EntitySavingEventArgs"/></param>
    /// <returns></returns>
    protected virtual bool OnSaving(EntitySavingEventArgs args) {
      // A false return makes SaveEntitiesPreProcessing mark the save Cancelled.
      var h = Saving;
      if (h != null) h(this, args);
      return !args.Cancel;
    }

    /// <inheritdoc cref="IEntityManager.Saved"/>
    public event EventHandler<EntitySavedEventArgs> Saved;

    /// <summary>
    /// Called after <see cref="IEntityManager.SaveChanges()"/> is committed.
    /// </summary>
    /// <param name="args"><see cref="EntitySavedEventArgs"/></param>
    protected virtual void OnSaved(EntitySavedEventArgs args) {
      var h = Saved;
      if (h != null) h(this, args);
    }

    /// <inheritdoc cref="IEntityManager.EntityChanging"/>
    public event EventHandler<EntityChangingEventArgs> EntityChanging;

    /// <summary>
    /// Called before an Entity's property is modified, providing client code the opportunity to cancel the change.
    /// </summary>
    /// <param name="args"><see cref="EntityChangingEventArgs"/></param>
    internal virtual void OnEntityChanging(EntityChangingEventArgs args) {
      // Handler exceptions propagate normally but are swallowed while IsLoadingEntity is true, so
      // a throwing handler cannot abort a merge of fetched or saved data.
      var h = EntityChanging;
      if (h != null) {
        try {
          h(this, args);
        } catch {
          if (!IsLoadingEntity) throw;
        }
      }
    }

    /// <inheritdoc cref="IEntityManager.EntityChanged"/>
    public event EventHandler<EntityChangedEventArgs> EntityChanged;

    /// <summary>
    /// Called after an Entity's property has changed.
    /// </summary>
    /// <param name="args"><see cref="EntityChangedEventArgs"/></param>
    internal virtual void OnEntityChanged(EntityChangedEventArgs args) {
      // Follows the same exception rule as OnEntityChanging.
      var h = EntityChanged;
      if (h != null)  {
        try {
          h(this, args);
        } catch {
          if (!IsLoadingEntity) throw;
        }
      }
    }

    /// <inheritdoc cref="IEntityManager.Cleared"/>
    public event EventHandler<EntityManagerClearedEventArgs> Cleared;

    /// <summary>
    /// Called after an EntityManager has been cleared through the <see cref="IEntityManager.Clear"/> method.
    /// </summary>
    /// <param name="args"><see cref="EntityManagerClearedEventArgs"/></param>
    protected virtual void OnCleared(EntityManagerClearedEventArgs args) {
      var h = Cleared;
      if (h != null) h(this, args);
    }

    #endregion

    #region IEntityManager.FindEntity methods

    /// <inheritdoc cref="IEntityManager.FindEntity(EntityKey)"/>
    public Object FindEntity(EntityKey entityKey) {
      // Deleted entities are excluded; the two-argument overload can include them.
      var wrapper = FindEntityWrapper(entityKey, false);
      return wrapper != null ? wrapper.Entity : null;
    }

    /// <inheritdoc cref="IEntityManager.FindEntity(EntityKey, bool)"/>
    public Object FindEntity(EntityKey entityKey, bool includeDeleted) {
      var wrapper = FindEntityWrapper(entityKey, includeDeleted);
      return wrapper != null ? wrapper.Entity : null;
    }

    /// <summary>
    /// Searches the group for the key's type and then its subtype groups, returning the first
    /// match, so a key typed as a base type finds an entity stored under a subclass; the base group
    /// is created if it did not exist.
    /// </summary>
    internal EntityWrapper FindEntityWrapper(EntityKey entityKey, bool includeDeleted) {
      var group = GetEntityGroup(entityKey.EntityType);
      foreach (var eg in group.SelfAndSubtypeGroups) {
        var ew = eg.FindEntityWrapper(entityKey, includeDeleted);
        if (ew != null) return ew;
      }
      return null;
    }
    #endregion

    #region IEntityManager.FindEntities methods

    /// <inheritdoc cref="IEntityManager.FindEntities(EntityState)"/>
    public IEnumerable FindEntities(EntityState entityState) {
      // typeof(Object) makes the search cover every group in the cache.
      return FindEntities(typeof(System.Object), entityState);
    }

    /// <inheritdoc cref="IEntityManager.FindEntities{T}(EntityState)"/>
    public IEnumerable<T> FindEntities<T>(EntityState entityState) where T : class {
      return FindEntities(typeof(T), entityState).Cast<T>();
    }

    /// <inheritdoc cref="IEntityManager.FindEntities(Type,EntityState)"/>
    public IEnumerable FindEntities(Type type, EntityState entityState) {
      // Abstract types and Object are matched against all existing groups whose type is assignable
      // to the requested one, using LocalWrappers; a concrete type uses only its own group's
      // Wrappers, creating the group if needed. Results are lazy and reflect the cache when
      // enumerated.
      if (type.IsAbstract || (type == typeof(System.Object))) {
        var selfAndAllSubtypeGroups = this.EntityCache.EntityGroups.Where(f => type.IsAssignableFrom(f.EntityType));
        return selfAndAllSubtypeGroups.SelectMany(f => f.LocalWrappers).
              Where(e => (e.EntityState & entityState) > 0).
              Select(e => e.Entity);
      } else {
        var entityGroup = GetEntityGroup(type);
        return entityGroup.Wrappers.
            Where(e => (e.EntityState & entityState) > 0).
            Select(e => e.Entity);
      }
    }

    #endregion

    #region ExecuteFetch methods

    /// <summary>
    /// Refuses synchronous fetches under Silverlight, requires a login (linking authentication if
    /// possible), lets Fetching handlers cancel, and copies the finder's strategy onto its server
    /// query. Only a synchronous finder fetches here; an async finder's fetch happens later in
    /// AsyncFetchWorker.
    /// </summary>
    internal void ExecuteFetch(IEntityFinder finder) {
      if (FensaFenConfig.IsSilverlight && !finder.IsAsync) throw new NotSupportedException("Queries in Silverlight must be executed asynchronously.");
      CheckLogin(true);
      var eventArgs = new EntityFetchingEventArgs(finder.Query);
      if (!OnFetching(eventArgs)) {
        finder.Cancelled = true;
        return;
      }
      finder.ServerQuery.QueryStrategy = finder.QueryStrategy;
      if (!finder.IsAsync) {
        var dqResults = ExecuteServerQuery(finder.ServerQuerySurrogate);
        ProcessFetchedData(dqResults, finder);
      }
    }


    /// <summary>
    /// Server errors go to HandleEntityServerException, which throws unless an EntityServerError
    /// handler takes the error; a handled error yields null, which ProcessFetchedData treats as no
    /// results.
    /// </summary>
    private DataQueryResultCollection ExecuteServerQuery(IEntityQuerySurrogate entityQuery) {
      DataQueryResultCollection dqResults;
      try {
        dqResults = EntityServer.Fetch(_sessionBundle, entityQuery);
      } catch (Exception ex) {
        HandleEntityServerException(ex, true, PersistenceOperation.Query, true);
        return null;
      }
      return dqResults;
    }

    /// <summary>
    /// PreAction runs the query locally, which finishes at once when no server data is needed;
    /// AsyncAction fetches from the server; PostAction merges the fetched data, raises Queried, and
    /// hands any error to the EntityServerError path without throwing.
    /// </summary>
    private void ExecuteQueryAsyncCore(AsyncProcessor<EntityQueryOperation> processor) {
      processor.PreAction = (op) => {
        var args = op.TypedEventArgs;
        var baseArgs = args as IEntityQueriedEventArgs;

        baseArgs.Finder = ExecuteQueryCore(args.Query, true);
        // A finder that finished without the server is flagged as completed synchronously, which
        // makes AsyncFetchCompleted skip merging.
        args.CompletedSynchronously = baseArgs.Finder.CompletedSynchronously;
        args.Cancelled = baseArgs.Finder.Cancelled;
        return op;
      };
      processor.AsyncAction = (op) => {
        AsyncFetchWorker(op.AsyncArgs);
        return op;
      };
      processor.PostAction = (op) => {
        AsyncFetchCompleted(op.AsyncArgs);
        OnQueried(op.TypedEventArgs);
        if (op.Error != null) {
          HandleEntityServerException(op, true, PersistenceOperation.Query);
        }
        return op;
      };
      DoAsyncRequest(processor);
    }

    private void ExecuteQueryAsyncCore<T>(AsyncProcessor<EntityQueryOperation<T>> processor) {
      processor.PreAction = (op) => {
        var args = op.TypedEventArgs;
        var baseArgs = args as IEntityQueriedEventArgs;
        // An exception from local execution becomes the operation's error, so the async worker
        // skips the fetch and the caller receives the error through the operation.
        try {
          baseArgs.Finder = ExecuteQueryCore(args.Query, true);
        } catch (Exception ex) {
          args.CompletedSynchronously = false;
          args.Error = ex;
          return op;
        }
        args.CompletedSynchronously = baseArgs.Finder.CompletedSynchronously;
        args.Cancelled = baseArgs.Finder.Cancelled;
        return op;
      };
      processor.AsyncAction = (op) => {
        AsyncFetchWorker(op.AsyncArgs);
        return op;
      };
      processor.PostAction = (op) => {
        AsyncFetchCompleted(op.AsyncArgs);
        // Queried handlers receive untyped args converted from the typed ones.
        OnQueried(op.TypedEventArgs.ToUntypedEventArgs());
        if (op.Error != null) {
          HandleEntityServerException(op, true, PersistenceOperation.Query);
        }
        return op;
      };
      DoAsyncRequest(processor);
    }

    private void ExecuteQueryAsyncCore<T>(AsyncProcessor<EntityScalarQueryOperation<T>> processor) {
      processor.PreAction = (op) => {
        var args = op.TypedEventArgs;
        var baseArgs = args as IEntityQueriedEventArgs;
        try {
          baseArgs.Finder = ExecuteQueryCore(args.Query, true);
        } catch (Exception ex) {
          args.CompletedSynchronously = false;
          args.Cancelled = false;
          args.Error = ex;
          return op;
        }
        args.CompletedSynchronously = baseArgs.Finder.CompletedSynchronously;
        args.Cancelled = baseArgs.Finder.Cancelled;
        return op;
      };
      processor.AsyncAction = (op) => {
        AsyncFetchWorker(op.AsyncArgs);
        return op;
      };
      processor.PostAction = (op) => {
        AsyncFetchCompleted(op.AsyncArgs);
        OnQueried(op.TypedEventArgs.ToUntypedEventArgs());
        if (op.Error != null) {
          HandleEntityServerException(op, true, PersistenceOperation.Query);
        }
        return op;
      };
      DoAsyncRequest(processor);
    }

    /// <summary>
    /// Skips when an error is already set; otherwise fetches the finder's server query with the
    /// current session and keeps the raw data as InterimResults. A server exception is wrapped,
    /// stored as the error, and also cancels the operation when the wrapped exception reports
    /// cancellation.
    /// </summary>
    private void AsyncFetchWorker(AsyncEventArgs state) {
      if (state.HasError)
        return;
      var asyncArgs = state as IEntityQueriedEventArgs;
      var finder = asyncArgs.Finder;
      var entityQuery = finder.ServerQuerySurrogate;
      try {
        asyncArgs.InterimResults = EntityServer.Fetch(_sessionBundle, entityQuery);
      } catch (Exception e) {
        var ex2 = PrepareEntityServerException(e, PersistenceOperation.Query);
        state.Error = ex2;
        if (ex2.Cancelled) state.Cancelled = true;
      }
    }

    /// <summary>
    /// Merges interim results only for operations that went to the server and succeeded;
    /// synchronous, failed or cancelled ones are left as they are.
    /// </summary>
    private void AsyncFetchCompleted(AsyncEventArgs args) {
      if (args.CompletedSynchronously || args.HasError || args.Cancelled) return;
      var asyncArgs = args as IEntityQueriedEventArgs;
      ProcessFetchedData(asyncArgs.InterimResults, asyncArgs.Finder);
      args.IsCompleted = true;
    }

    /// <summary>
    /// Marks the finder as fetched, resolves an Optimized strategy, records the query when the
    /// server says it is cacheable, and routes to one of the merge paths; a scalar result in the
    /// first data block skips merging.
    /// </summary>
    private void ProcessFetchedData(DataQueryResultCollection dqResults, IEntityFinder finder) {
      finder.WasFetched = true;
      // Check for not found results
      if (dqResults == null) return;

      var isQueryCacheable = dqResults.QueryInfo.IsQueryCacheable;
      var fetchStrategy = finder.QueryStrategy.FetchStrategy;
      // Optimized becomes DataSourceThenCache when the query is cacheable or inversion is Manual,
      // and DataSourceOnly otherwise. Example: a non-cacheable query with any other inversion mode
      // resolves to DataSourceOnly and returns shaped server results without a cache pass.
      if (fetchStrategy == FetchStrategy.Optimized) {
        if (isQueryCacheable || finder.QueryStrategy.InversionMode == QueryInversionMode.Manual) {
          fetchStrategy = FetchStrategy.DataSourceThenCache;
        }
        else {
          fetchStrategy = FetchStrategy.DataSourceOnly;
        }
      }
      finder.ResolvedFetchStrategy = fetchStrategy;
      if (isQueryCacheable) {
        UpdateQueryCache(finder);
      }
      // Check for aggregation
      if (finder.IsExecuteQuery && dqResults.Results.Count > 0 && dqResults.Results[0].DataBlock is PrimitiveDataBlock) {
        // Aggregate results arrive as a PrimitiveDataBlock in the first result, and its value
        // becomes the finder's result directly.
        var pdb = (PrimitiveDataBlock)dqResults.Results[0].DataBlock;
        finder.Result = pdb.Value;
      } else if (fetchStrategy == FetchStrategy.DataSourceOnly) {
        MergeAndReturnDataSourceOnly(finder, dqResults);
      } else if (fetchStrategy == FetchStrategy.DataSourceAndCache) {
        MergeAndReturnUsingBoth(finder, dqResults);
      } else {
        // DataSourceThenCache, and any strategy not matched above, merges the server data and then
        // runs the query against the cache.
        MergeAndReturnUsingCache(finder, dqResults);
      }
    }

    /// <summary>
    /// Enum entity types are recorded by type, so the whole type counts as loaded; other queries
    /// are recorded by their server query.
    /// </summary>
    private void UpdateQueryCache(IEntityFinder finder) {
      if (typeof(IEntityEnum).IsAssignableFrom(finder.Query.QueryableType)) {
        this.QueryCache.Add(finder.Query.QueryableType);
      } else {
        this.QueryCache.Add(finder.ServerQuery);
      }
    }

    /// <summary>
    /// Builds the result collection from the server data with the finder's merge strategy and
    /// returns the first result shaped to the query's element type; the cache is not queried.
    /// </summary>
    private void MergeAndReturnDataSourceOnly(IEntityFinder finder, DataQueryResultCollection dqResults) {
      var result = new EntityQueryResultCollection(dqResults, this, finder.QueryStrategy.MergeStrategy);
      var o = result[0].ShapeResult(finder.Query.ElementType);
      finder.Result = o;
      finder.ChangedObjects = result.ChangedObjects;
      // Async finders get Queried from the PostAction instead, so only synchronous ones raise it
      // here.
      if (!finder.IsAsync) {
        // No derived events return changed objects
        OnQueried(EntityQueriedEventArgs.ToSyncEventArgs(finder));
      }
    }

    /// <summary>
    /// After the server data is merged, the query runs against the local cache, receiving the
    /// result's query id when the server supports ghost entities or the finder is an
    /// EntityRelationFinder, and Guid.Empty otherwise. A cache failure is rethrown with a message
    /// stating the server part succeeded.
    /// </summary>
    private void MergeAndReturnUsingCache(IEntityFinder finder, DataQueryResultCollection dqResults) {
      var result = new EntityQueryResultCollection(dqResults, this, finder.QueryStrategy.MergeStrategy);
      try {
        // Only cache ghost entities if the server supports it.
        if (dqResults.QueryInfo.IsQueryGhostable || finder is EntityRelationFinder) {
          finder.ExecuteFind(result.QueryId);
        } else {
          finder.ExecuteFind(Guid.Empty);
        }
      } catch (Exception ex) {
        throw new Exception("Execution of query against the server was successful but execution of query against the local cache failed", ex);
      }
      finder.ChangedObjects = result.ChangedObjects;
      if (!finder.IsAsync) {
        // No derived events return changed objects
        OnQueried(EntityQueriedEventArgs.ToSyncEventArgs(finder));
      }
    }

    /// <summary>
    /// Runs the cache query first, then merges its results into the server result and shapes that,
    /// so the answer contains both sources.
    /// </summary>
    private void MergeAndReturnUsingBoth(IEntityFinder finder, DataQueryResultCollection dqResults) {
      var result = new EntityQueryResultCollection(dqResults, this, finder.QueryStrategy.MergeStrategy);
      try {
        finder.ExecuteFind(Guid.Empty);
      } catch (Exception ex) {
        throw new Exception("Execution of query against the server was successful but execution of query against the local cache failed", ex);
      }
      result[0].MergeResults(finder.Result);
      var sr = result[0].ShapeResult(finder.Query.ElementType);
      finder.Result = sr;
      finder.ChangedObjects = result.ChangedObjects;
      if (!finder.IsAsync) {
        // No derived events return changed objects
        OnQueried(EntityQueriedEventArgs.ToSyncEventArgs(finder));
      }
    }

    #endregion

    #region SaveChanges & related methods

    /// <summary>
    /// Synchronous save: thread check, login check, then pre-processing, the server call and
    /// post-processing. Any exception is stored on the work state instead of escaping;
    /// HandleSaveResultException then decides whether to throw, and Saved is raised only if it does
    /// not.
    /// </summary>
    private SaveResult SaveChangesCore(System.Collections.IEnumerable entities, SaveOptions saveOptions) {
      SafeThreadingCheck();
      CheckLogin(false);
      var workState = new SaveWorkState(this, entities, saveOptions);
      SaveWorkState resultState;
      try {
        SaveEntitiesPreProcessing(workState);
        resultState = SaveEntitiesCore(workState);
        SaveEntitiesPostProcessing(resultState);
      } catch (EntityManagerSaveException sx) {
        workState.CoerceAndSetException(sx);
        resultState = workState;
      } catch (Exception  aex) {
        workState.CoerceAndSetException(aex);
        resultState = workState;
      }
      HandleSaveResultException(resultState, false);
      OnSaved(EntitySavedEventArgs.ToSyncEventArgs(resultState));
      return resultState.SaveResult;
    }

    /// <summary>
    /// The thread check runs at call time, not inside a stage. PreAction raises Saving and gathers
    /// temp ids, AsyncAction sends the work state to the server with the current session, and
    /// PostAction merges results, handles errors and raises Saved.
    /// </summary>
    private void SaveChangesAsyncCore(AsyncProcessor<EntitySaveOperation> processor) {
      SafeThreadingCheck();
      processor.PreAction = (op) => {
        var args = op.TypedEventArgs;
        try {
          args.SaveWorkState = SaveEntitiesPreProcessing(args.SaveWorkState);
        } catch (Exception ex) {
          args.Error = ex;
        }
        // A Saving handler that cancels makes the operation report Cancelled.
        if (args.SaveWorkState.SaveStatus.WasCancelled()) {
          args.Cancelled = true;
        }
        return op;
      };
      processor.AsyncAction = (op) => {
        var args = op.TypedEventArgs;
        // The session is read at the async stage, so a session set by DoAsyncRequest's implicit
        // login is the one sent.
        args.SaveWorkState.SessionBundle = SessionBundle;
        args.SaveWorkState = SaveEntitiesCore(args.SaveWorkState);
        if (args.SaveWorkState.Exception != null) {
          args.WorkState.Error = args.SaveWorkState.Exception;
        }
        return op;
      };
      processor.PostAction = (op) => {
        var args = op.TypedEventArgs;
        args.SaveWorkState = SaveEntitiesPostProcessing(args.SaveWorkState);
        HandleSaveResultException(args.SaveWorkState, true);
        // A save error taken by an EntityServerError handler marks the operation's error as
        // handled, while the error itself is still copied onto the work state below.
        if (args.SaveWorkState.SaveStatus == SaveStatus.ExceptionHandled) {
          op.MarkErrorAsHandled();
        }
        args.WorkState.Error = args.SaveWorkState.Exception;
        if (args.SaveWorkState.SaveStatus.WasCancelled()) {
          args.Cancelled = true;
        }
        if (args.SaveWorkState.CompletedNormally) {
          args.IsCompleted = true;
        }
        OnSaved(args);
        return op;
      };
      DoAsyncRequest(processor);
    }

    /// <summary>
    /// Gives the save error to EntityServerError handlers; a handled error sets ExceptionHandled,
    /// and an unhandled one is thrown by HandleEntityServerException and caught here. Async
    /// operations return at that point, while synchronous saves rethrow the stored exception unless
    /// it was handled.
    /// </summary>
    private void HandleSaveResultException(SaveWorkState saveWorkState, bool isAsyncOp) {
      var smex = saveWorkState.Exception;
      if (smex == null) return;
      // This will throw an exception even when isAsyncOp=true
      try {
        saveWorkState.UpdateException(this);
        HandleEntityServerException(saveWorkState.Exception, true, PersistenceOperation.Save, true);
        saveWorkState.SaveStatus = SaveStatus.ExceptionHandled;
      } catch { // ignored exceptions are assumed handled
      }
      // EntitySaveOperation does not implement an App level WorkState.HasError - no need to throw.
      if (isAsyncOp) return;
      if (saveWorkState.Exception != null && saveWorkState.SaveStatus != SaveStatus.ExceptionHandled) {
        throw saveWorkState.Exception;
      }
    }

    /// <summary>
    /// Saving handlers may cancel or change the list, and the list they leave decides the save; an
    /// empty list ends as NoOperation without contacting the server. Otherwise the connection is
    /// checked and temp ids are gathered.
    /// </summary>
    private SaveWorkState SaveEntitiesPreProcessing(SaveWorkState workState) {
      var eventArgs = new EntitySavingEventArgs(workState);
      if (!OnSaving(eventArgs)) {
        workState.SaveStatus = SaveStatus.Cancelled;
        return workState;
      }

      workState.EntityWrappers = eventArgs.EntityWrappers;
      if (workState.EntityWrappers.Count == 0) {
        workState.SaveStatus = SaveStatus.NoOperation;
        return workState;
      }

      SaveEntitiesPreProcessingPrepareIdMap(workState);
      return workState;
    }

    /// <summary>
    /// A disconnected manager fails with a connection-type EntityManagerSaveException before
    /// relations are initialized; ForceIdFixup uses the same check.
    /// </summary>
    private void SaveEntitiesPreProcessingPrepareIdMap(SaveWorkState workState) {
      if (!IsConnected) throw new EntityManagerSaveException(
            "This EntityManager is not currently connected - Reconnect before attempting to save") { FailureType = PersistenceFailure.Connection };
      InitializeEntityRelations(this.EntityCache);
      InitializeWorkStateTempIds(workState);
    }

    /// <summary>
    /// Cancelled and no-op saves return unchanged; server exceptions are stored on the work state,
    /// so server failures do not escape this method.
    /// </summary>
    private SaveWorkState SaveEntitiesCore(SaveWorkState workState) {
      if (workState.SaveStatus.WasCancelled() || workState.SaveStatus.WasNoOperation())
        return workState;
      try {
        var result = EntityServer.SaveChanges(workState);
        return result;
      } catch (Exception ex) {
        workState.CoerceAndSetException(ex);
        return workState;
      }
    }

    /// <summary>
    /// On error, only verifier results are copied onto cached entities. On success, entities
    /// excluded from refetch accept their changes, temp ids are replaced by real ids, and saved
    /// data is merged with OverwriteChanges; a merge failure becomes an EntityManagerSaveException
    /// on the work state. Many-to-many change maps are cleared next, and temp-id cleanup runs last.
    /// </summary>
    private SaveWorkState SaveEntitiesPostProcessing(SaveWorkState workState) {
      if (workState.SaveStatus.WasCancelled() || workState.SaveStatus.WasNoOperation())
        return workState;
      if (workState.Exception != null) {
        ProcessVerifierResults(workState);
        return workState;
      }
      AcceptChangesOnEntityKeysExcludedFromRefetch(workState);
      FixupRealIds(workState.TempIdMap, workState.SaveOptions.FixupTempIds);

      EntityMerger workResult;
      try {
        // IsLoadingEntity is set to true for the merge and the previous value is handed to the
        // block to put back afterwards, so change-event handler exceptions are swallowed during
        // the merge.
        using (var usingBlock = new BooleanUsingBlock((b) => this.IsLoadingEntity = b, true, IsLoadingEntity)) {
          workResult = EntityMerger.Merge(this, workState.EntityWrappersGroupedByType, MergeStrategy.OverwriteChanges, MergeType.MergeFromQuery);
          workState.EntityWrappersSaved.AddRange(workResult.ChangedWrappers);
        }
      } catch (Exception mex) {
        TraceFns.WriteLine("EntityManager merge failure: " + mex.Message);
        var smex = new EntityManagerSaveException("EntityManager merge failure: " + mex.Message, mex);
        workState.CoerceAndSetException(smex);
        return workState;
      }
      PostSaveClearNavigationPropertyChangeMaps(workState);
      // This must be last as other cleanup functions require it
      PostSaveCleanupTempIds(workState);
      workState.SaveStatus = SaveStatus.Normal;
      return workState;
    }

    /// <summary>
    /// Copies each server-side validation error onto the matching cached entity's ValidationErrors,
    /// skipping null wrappers and keys no longer in the cache.
    /// </summary>
    private void ProcessVerifierResults(SaveWorkState workState) {
      if (workState.EntityWrappersWithErrors == null) return;
      workState.EntityWrappersWithErrors.ForEach(ew => {
        if (ew == null) return;
        var entity = FindEntity(ew.EntityKey);
        if (entity == null) return;
        var errorCollection = EntityWrapper.Wrap(entity).EntityAspect.ValidationErrors;
        ew.ValidationErrors.ForEach(vr => errorCollection.Add(vr));
      });

    }

    /// <summary>
    /// Generators and the temp-id set are reset when FixupTempIds is None or no temp ids remain;
    /// otherwise unmapped temp ids stay tracked for later saves.
    /// </summary>
    private void PostSaveCleanupTempIds(SaveWorkState workState) {
      if (workState.SaveOptions.FixupTempIds == FixupTempIds.None || !AnyTempIds) {
        ResetIdGenerators();
        _tempIds.Clear();
      }
    }

    /// <summary>
    /// Clears the many-to-many change map of each listed entity still in the cache, deleted ones
    /// included.
    /// </summary>
    private void PostSaveClearNavigationPropertyChangeMaps(SaveWorkState workState) {
      if (workState.EntityKeysForManyToManyRelations != null) {
        EntityWrapper wrapper;
        foreach (var entityKey in workState.EntityKeysForManyToManyRelations) {
          wrapper = FindEntityWrapper(entityKey, true);
          if (wrapper != null) wrapper.ManyToManyChangeMap = null;
        }
      }
    }

    private void AcceptChangesOnEntityKeysExcludedFromRefetch(SaveWorkState workState) {
      if (workState.EntityKeysExcludedFromRefetch != null) {
        EntityWrapper wrapper;
        foreach (var entityKey in workState.EntityKeysExcludedFromRefetch) {
          wrapper = FindEntityWrapper(entityKey, true);
          if (wrapper != null) wrapper.AcceptChanges();
          workState.EntityWrappersSaved.Add(wrapper);
        }
      }
    }

    private static void InitializeEntityRelations(EntityCache entityCache) {
      // quick exit
      if (entityCache.EntityGroups.Count == 0) return;

      // 'initialize' any new EntityRelations.
      Assembly assembly, lastAssembly = null;
      foreach (var eg in entityCache.EntityGroups) {

        var type = eg.EntityType;
        if (type != null) {
          assembly = type.Assembly;
          if (!Object.ReferenceEquals(assembly, lastAssembly)) {
            lastAssembly = assembly; // each group will contain entities from the same assembly.  just want to call initialized once per assembly..
            EntityRelation.InitializeEntityRelations(assembly);
          }
        }
      }
    }

    /// <summary>
    /// With InSaveListOnly, temp ids in the save list are validated first and validation failures
    /// go to the error path. Then, per generator, None selects the generator's temp ids that are
    /// also in _tempIds, while other settings select only temp ids held by entities in the save
    /// list.
    /// </summary>
    private void InitializeWorkStateTempIds(SaveWorkState saveWorkState) {
      // ValidateTempIds is not really needed if FixupTempIds is none 
      if (saveWorkState.SaveOptions.FixupTempIds == FixupTempIds.InSaveListOnly) {
        try {
          IdFixupHelper.ValidateTempIds(this, saveWorkState.EntityWrappers);
        } catch (Exception ex) {
          HandleEntityServerException(ex, false, PersistenceOperation.IdFixup, true);
        }
      }
      var tempIds = new UniqueIdCollection();
      foreach (var idg in DataSourceResolver.IdGenerators) {
        if (idg != null) {
          if (saveWorkState.SaveOptions.FixupTempIds == FixupTempIds.None) {
            tempIds.AddRange(_tempIds.Intersect(idg.TempIds));
          } else {
            tempIds.AddRange(GetTempIdsInSaveList(idg.TempIds, saveWorkState.EntityWrappersGroupedByType));
          }
        }
      }
      saveWorkState.TempIds = tempIds;
    }

    #endregion

    #region ForceIdFixup, FixupRealIds methods


    /// <inheritdoc cref="IEntityManager.ForceIdFixup()"/>
    ///<inheritdoc cref="EntityManager.ForceIdFixupAsync()"/>
    ///<inheritdoc cref="EntityManager.ForceIdFixupAsync(Action{BaseOperation},Object)"/>
    public void ForceIdFixup() {
      // Gets real ids for every tracked temp id without saving: a work state with default
      // SaveOptions and no entities gathers the ids, the method returns when there are none, the
      // server supplies the map, which is checked for completeness and null values, and it is
      // applied with the default FixupTempIds setting.
      CheckLogin(true);
      UniqueIdMap idMap = null;
      var so = new SaveOptions();
      var workState = new SaveWorkState(this, null, so);
      SaveEntitiesPreProcessingPrepareIdMap(workState);
      if (!workState.TempIds.Any()) return;
      try {
        var fw = new IdFixupWorkState() { TempIds = workState.TempIds, SessionBundle = this.SessionBundle };
        fw = EntityServer.GetRealIdMap(fw);
        idMap = fw.TempIdMap;
      } catch (Exception ex) {
        HandleEntityServerException(ex, false, PersistenceOperation.IdFixup, true);
      }
      // This is a fix for when the IdGenerator is implemented wrong
      if (idMap.Count != workState.TempIds.Count) {
        // Example: sending three temp ids and receiving a map of two raises this error instead of
        // applying a partial map.
        string msg = "IdGenerator problem - unable to convert all temp ids to permanent ids";
        msg += "\nThis may be caused by the server not being able to locate an IIdGenerator instance via probing";
        msg += "\nor it can be caused by not providing a corresponding real id for each temp id in the GetRealIdMap";
        msg += "\nmethod of your IIdGenerator implementation.";
        throw new FensaFenException(msg);
      }
      // This is a fix for auto-increment when the IdGenerator is implemented wrong
      if (idMap.Any(p => p.Value == null)) {
        string msg = "IdGenerator problem - not all temp ids converted to permanent ids.";
        msg += "ForceIdFixup cannot be performed on store generated ids, since the id values are only ";
        msg += "generated by the data store when items are saved.";
        throw new FensaFenException(msg);
      }
      FixupRealIds(idMap, workState.SaveOptions.FixupTempIds);
    }

    /// <summary>
    /// Null or empty maps do nothing, and any null real id throws before the cache changes. With
    /// InSaveListOnly the mapped ids leave _tempIds first; DoIdMapping then rewrites keys in the
    /// cache, and generators are reset when FixupTempIds is None or no temp ids remain.
    /// </summary>
    private void FixupRealIds(UniqueIdMap idMap, FixupTempIds fixupFlag) {
      if (idMap == null || !idMap.Any()) return;
      if (idMap.Any(p => p.Value == null)) {
        string msg = "IdGenerator problem - not all temp ids converted to permanent ids.";
        msg += "\nIf you are using auto-incrementing ids check that the FixupTempIds SaveOption is set to InSaveListOnly.";
        msg += "\nThis may also occur if your custom IIdGenerator was not found or its GetRealIdMap method did not";
        msg += "\nprovide a corresponding real id for each temp id.";
        throw new FensaFenException(msg);
      }
      if (fixupFlag == FixupTempIds.InSaveListOnly)
        RemoveMappedTempIds(idMap);
      IdFixupHelper.DoIdMapping(idMap, this.EntityCache);
      // same as in PostSaveCleanupTempIds, but this is a separate call.
      if (fixupFlag == FixupTempIds.None || !AnyTempIds) {
        ResetIdGenerators();
        _tempIds.Clear();
      }
    }

    /// <summary>
    /// tempIds and idMap are locals captured by all three stages. With no temp ids the PreAction
    /// cancels the operation; the count check and the mapping run in PostAction, with failures
    /// stored on the work state rather than thrown, and the map is always applied with
    /// FixupTempIds.All.
    /// </summary>
    private void ForceIdFixupAsyncCore(AsyncProcessor<BaseOperation> processor) {
      UniqueIdCollection tempIds = null;
      UniqueIdMap idMap = null;
      processor.PreAction = (BaseOperation op) => {
        var workState = new SaveWorkState(this, null, new SaveOptions());
        SaveEntitiesPreProcessingPrepareIdMap(workState);
        if (workState.TempIds.Count == 0) {
          op.AsyncArgs.Cancelled = true;
          return op;
        }
        tempIds = workState.TempIds;
        return op;
      };
      processor.AsyncAction = (op) => {
        try {
          var fw = new IdFixupWorkState() { TempIds = tempIds, SessionBundle = this.SessionBundle };
          fw = EntityServer.GetRealIdMap(fw);
          idMap = fw.TempIdMap;
        } catch (Exception ex) {
          op.AsyncArgs.WorkState.Error = PrepareEntityServerException(ex, PersistenceOperation.IdFixup);
        }
        return op;
      };
      processor.PostAction = (op) => {
        if (op.Error != null) return op;
        if (idMap.Count != tempIds.Count) {
          string msg = "IdGenerator problem - not all temp ids converted to permanent ids.";
          msg += "\nIf you are using auto-incrementing ids check that the FixupTempIds SaveOption is set to InSaveListOnly.";
          msg += "\nThis may also occur if your custom IIdGenerator was not found or its GetRealIdMap method did not";
          msg += "\nprovide a corresponding real id for each temp id.";
          op.AsyncArgs.WorkState.Error = new FensaFenException(msg);
          return op;
        }
        try {
          FixupRealIds(idMap, FixupTempIds.All);
        } catch (Exception ex) {
          op.AsyncArgs.WorkState.Error = ex;
        }
        return op;
      };
      DoAsyncRequest(processor);
    }
    #endregion

    #region Id fixup-related helper methods

    /// <summary>
    /// Null ids are ignored, and the set discards duplicates.
    /// </summary>
    internal void AddToTempIds(UniqueId uniqueId) {
      if (uniqueId != null)
        _tempIds.Add(uniqueId);
    }

    private void RemoveMappedTempIds(IDictionary idMap) {
      foreach (UniqueId uid in idMap.Keys) {
        _tempIds.Remove(uid);
      }
    }

    /// <summary>
    /// True when a tracked temp id belongs to an auto-incrementing property, whose real value comes
    /// from the store only when it saves.
    /// </summary>
    internal bool AnyStoreGeneratedTempIds {
      get {
        if (_tempIds != null) {
          return _tempIds.Any(id => id.Property.IsAutoIncrementing);
        }
        return false;
      }
    }
    private bool AnyTempIds {
      get {
        return (_tempIds != null && _tempIds.Any());
      }
    }

    /// <summary>
    /// Retrieves a list of <see cref="UniqueId"/>s containing the temp ids present in a list being sent to the server for processing.
    /// </summary>
    /// <param name="tempIds">The temp ids to look for.</param>
    /// <param name="entityWrappersGroupedByType">The entities being sent, grouped by type.</param>
    /// <returns>A list of UniqueIds that are going to be sent to the server.</returns>
    private UniqueIdCollection GetTempIdsInSaveList(UniqueIdCollection tempIds, IEnumerable<IGrouping<Type, EntityWrapper>> entityWrappersGroupedByType) {
      // For each distinct property among the temp ids, takes the save group whose key equals that
      // property's entity type and keeps the temp ids whose values appear on those entities.
      // Example: tracked Order.Id temp values -1 and -2 with only the -1 order in the save list
      // return just -1.
      if (!tempIds.Any()) return tempIds;
      var guidListResult = new UniqueIdCollection();
      // Get a distinct list of all TempIds from the EntityManager which need replacing

      var idProperties = tempIds.Select(uid => uid.Property).Distinct();
      foreach (var idProperty in idProperties) {
        // Get all of the EntityWrappers of the current EntityType
        var group = entityWrappersGroupedByType.FirstOrDefault(g => g.Key == idProperty.EntityType);
        if (group != null) {
          // Work through all entities of the correct type.
          foreach (var entityWrapper in group) {
            // Determine if the current property of the current entity has a matching TempId
            var idValue = entityWrapper.GetValueRaw(idProperty);
            if (idValue != null) {
              var uniqueId = new UniqueId(idProperty, idValue);
              // Add the match to the list for later processing
              if (tempIds.Contains(uniqueId)) {
                guidListResult.Add(uniqueId);
              }
            }
          }
        }
      }
      return guidListResult;
    }

    #endregion

    #region Async worker methods

    /// <summary>
    /// PreAction requires a connected manager and, when already logged in, reuses the current
    /// session and completes synchronously; AsyncAction sends the credential; PostAction offers
    /// errors to EntityServerError and stores the new session only on success. It runs through
    /// DoAsyncAction rather than DoAsyncRequest, so a login never triggers another implicit login.
    /// </summary>
    private void LoginCoreAsync(AsyncProcessor<LoginOperation> processor) {
      processor.PreAction = (op) => {
        if (!IsConnected) throw new InvalidOperationException("Call Connect() before doing a Login.");
        if (IsLoggedIn) {
          op.TypedEventArgs.SessionBundle = _sessionBundle;
          op.TypedEventArgs.CompletedSynchronously = true;
        }
        return op;
      };
      processor.AsyncAction = (op) => {
        op.TypedEventArgs.SessionBundle = EntityServer.Login(op.TypedEventArgs.LoginCredential);
        return op;
      };
      processor.PostAction = (op) => {
        if (op.Error != null) {
          HandleEntityServerException(op, true, PersistenceOperation.Login);
        }
        if (op.Error != null || op.Cancelled) return op;
        _sessionBundle = op.TypedEventArgs.SessionBundle;
        return op;
      };
      DoAsyncAction(() => processor.Execute());
    }

    /// <summary>
    /// PreAction marks the operation completed synchronously when no session is held, and
    /// PostAction clears the session. It calls Execute directly, so it does not wait for a pending
    /// connect.
    /// </summary>
    private void LogoutCoreAsync(AsyncProcessor<BaseOperation> processor) {
      processor.PreAction = (op) => {
        op.AsyncArgs.CompletedSynchronously = !IsLoggedIn;
        return op;
      };
      processor.AsyncAction = (op) => {
        EntityServer.Logout(_sessionBundle);
        return op;
      };
      processor.PostAction = (op) => {
        lock (__lockObject) {
          _sessionBundle = null;
        }
        return op;
      };
      processor.Execute();
    }
    #endregion

    #region Server Methods

    /// <summary>
    /// Synchronous form: requires a login, checks the type name, and returns the server result's
    /// ReturnObject; server exceptions propagate to the caller.
    /// </summary>
    private object InvokeServerMethodCore(string fullTypeName, string methodName, params object[] args) {
      CheckLogin(true);
      if (!IsAssemblyQualifiedTypeName(fullTypeName)) {
        string msg = "A valid Assembly-qualified type name has two parts separated by a comma: (a) the namespace.type and (b) the assembly name.  For example: 'MyNamespace.Service, MyAssembly'";
        throw new ArgumentException(msg, "fullTypeName");
      }
      return EntityServer.InvokeServerMethod(_sessionBundle, GetType().CreateTypeWrapper(), fullTypeName, methodName, args).ReturnObject;
    }

    /// <summary>
    /// A bad type name is recorded on the work state rather than thrown, and server errors are
    /// wrapped; no PostAction is set, so errors are not offered to EntityServerError here.
    /// </summary>
    private void InvokeServerMethodAsyncCore(AsyncProcessor<InvokeServerMethodOperation> processor) {
      processor.PreAction = (op) => {
        if (!IsAssemblyQualifiedTypeName(processor.Args.TypedEventArgs.TypeName)) {
          string msg = "A valid Assembly-qualified type name has two parts separated by a comma: (a) the namespace.type and (b) the assembly name.  For example: 'MyNamespace.Service, MyAssembly'";
          op.TypedEventArgs.WorkState.Error = new ArgumentException(msg, "fullTypeName");
        }
        return op;
      };
      processor.AsyncAction = (op) => {
        var args = op.TypedEventArgs;
        try {
          var result = EntityServer.InvokeServerMethod(_sessionBundle, GetType().CreateTypeWrapper(),
            args.TypeName, args.MethodName, args.UserArguments);
          args.Result = result.ReturnObject;
        } catch (Exception ex) {
          args.WorkState.Error = PrepareEntityServerException(ex, PersistenceOperation.Other);
        }
        return op;
      };
      DoAsyncRequest(processor);
    }
    #endregion

    #region Private/Protected Helper methods

    /// <summary>
    /// True only when connected or connecting, not logged in, and linking to an existing
    /// authentication fails; reading it may therefore link authentication as a side effect.
    /// </summary>
    private bool ShouldTryImplicitLogin {
      get {
        var ok = (_connectionState == ConnectionState.Connected || (_connectionState == ConnectionState.Pending))
          && !IsLoggedIn;
        if (!ok) return false;
        return !TryLinkForAuthentication();
      }
    }

    private EntityWrapper Wrap(object entity) {
      return EntityWrapper.Wrap(entity);
    }

    /// <summary>
    /// A query without a strategy takes the default. Querying handlers may cancel or substitute the
    /// query, and a cancelled or nulled query still yields a finder, marked cancelled. The fetch
    /// strategy is checked against the connection before the finder executes; synchronous finders
    /// that did not go to the server raise Queried here, while fetched ones raise it in the merge
    /// methods.
    /// </summary>
    private IEntityFinder ExecuteQueryCore(IEntityQuery query, bool isAsync) {
      SafeThreadingCheck();
      if (query.QueryStrategy == null) {
        // Dont want to muck with original query object
        query = (IEntityQuery) query.Clone();
        query.QueryStrategy = this.DefaultQueryStrategy;
      }
      IEntityFinder finder;
      var queryingArgs = OnQuerying(query);
      if (queryingArgs != null)  {
        if (queryingArgs.Cancel || queryingArgs.Query == null) {
          finder = query.CreateFinder(this);
          finder.Cancelled = true;
          return finder;
        }
        finder = queryingArgs.Query.CreateFinder(this);
      } else {
        finder = query.CreateFinder(this);
      }
      CheckParamFetchStrategy(finder.QueryStrategy);
      finder.IsAsync = isAsync;
      finder.Execute();
      if (!finder.IsAsync) {
        if (!finder.WasFetched) {
          // isAsync true if called from async op
          // isAsync false if impacted by Cache? Strategy or EnumerableQueryProvider
          OnQueried(EntityQueriedEventArgs.ToSyncEventArgs(finder));
        }
      }
      return finder;
    }

    internal IEntityServerContract EntityServer {
      get { return _entityServerProxy; }
    }


    /// <summary>
    /// Compares the current managed thread id with the authorized one and formats both into the
    /// message; a null authorized id skips the check.
    /// </summary>
    private void SafeThreadingCheck() {
      if (_authorizedThreadId != null) {
        if (Thread.CurrentThread.ManagedThreadId != _authorizedThreadId) {
          string msg = "An EntityManager can only execute on a single thread. This EntityManager is authorized to execute on the thread with id=’{0}’; ";
          msg += "the requested operation came from the thread with Id=‘{1}’.\n\n";
          msg += "Consider calling the EntityManager’s asynchronous methods; they work safely on background threads managed by DevForce. \n\n";
          msg += "You may have to disable this cross-thread checking for specific reasons such as automated testing. ";
          msg += "Please review our documentation on multi-threading issues and the EntityManager.AuthorizedThreadId property.";
          msg = String.Format(msg, _authorizedThreadId.Value, Thread.CurrentThread.ManagedThreadId);
          throw new InvalidOperationException(msg);
        }
      }
    }

    #region Query results enumeration/conversion methods

    /// <summary>
    /// Tries three forms in order: the raw result as IEnumerable&lt;T&gt;, the converted enumerable
    /// as IEnumerable&lt;T&gt;, and an element-by-element cast; the last path computes
    /// GetEnumerableResults a second time.
    /// </summary>
    internal static IEnumerable<T> CastResults<T>(IEntityFinder finder) {
      var result = finder.Result as IEnumerable<T> ??
          GetEnumerableResults(finder) as IEnumerable<T> ??
          GetEnumerableResults(finder).Cast<T>();
      return result;
    }

    /// <summary>
    /// A null or non-enumerable result gives an empty sequence. When the element type already
    /// matches the query's, the result is returned as is; grouping element types get each group
    /// rebuilt as a DataSourceResultGroup; anything else is converted item by item with
    /// AnonymousFns.CustomConvert, lazily.
    /// </summary>
    internal static IEnumerable GetEnumerableResults(IEntityFinder finder) {
      var result = finder.Result as IEnumerable;
      if (result == null) return Enumerable.Empty<object>();
      Type returnType = finder.Query.ElementType;
      if (TypeFns.GetElementType(result.GetType()) == returnType) return result;
      if (returnType.IsGroupingType()) {
        var genArgs = returnType.GetGroupingInterface().GetGenericArguments();
        return result.Cast<IEnumerable>().Select(itemGroup => CreateGroup(itemGroup, genArgs));
      } else {
        return result.Cast<object>().Select(item => AnonymousFns.CustomConvert(item, returnType));
      }

    }

    /// <summary>
    /// Builds a DataSourceResultGroup closed over the grouping's key and element types, reading the
    /// source group's Key by reflection and using the group itself as the items.
    /// </summary>
    private static IDataSourceResultGroup CreateGroup(IEnumerable itemGroup, Type[] genArgs) {
      var groupResult = (IDataSourceResultGroup)TypeFns.ConstructGenericInstance(typeof(DataSourceResultGroup<,>), genArgs);
      var pInfo = itemGroup.GetType().GetProperty("Key");
      var key = MemberInfoFns.FastPropertyGet(itemGroup, pInfo);
      groupResult.Initialize(key, itemGroup);
      return groupResult;
    }

    #endregion

    #region Entity server exception helper methods

    /// <summary>
    /// Marks the operation's error handled when a handler took it; never throws, since it passes
    /// throwOnError as false.
    /// </summary>
    private void HandleEntityServerException(BaseOperation op, bool tryToHandle, PersistenceOperation persistenceOp) {
      if (HandleEntityServerException(op.Error, tryToHandle, persistenceOp, false)) {
        op.MarkErrorAsHandled();
      }
    }
    // Throws when not handled
    // Returns true if ownership of handling the error is transferred (but not necessarily handled).
    // Returns false if ownership of handling the error remains elsewhere.
    private bool HandleEntityServerException(System.Exception ex, bool tryToHandle, PersistenceOperation operation, bool throwOnError = true) {
      // The error is wrapped with the operation type first. A connection failure disconnects the
      // proxy and then sets ConnectionError, replacing the Disconnected state that Disconnect set.
      // Handlers run only when tryToHandle is set and someone subscribed, and a handler setting
      // Handled stops the throw.
      var esx = PrepareEntityServerException(ex, operation);
      if (esx.FailureType == PersistenceFailure.Connection) {
        Disconnect();
        _connectionState = ConnectionState.ConnectionError;
      }
      if (tryToHandle && EntityServerError != null) {
        var args = new EntityServerErrorEventArgs(esx);
        EntityServerError.Fire(this, args);
        if (args.Handled) return true;
      }
      if (throwOnError)
        throw esx;
      return false;
    }

    private EntityServerException PrepareEntityServerException(System.Exception pException, PersistenceOperation pOperation) {
      var esx = EntityServerException.Wrap(pException);
      esx.OperationType = pOperation;
      return esx;
    }

    /// <summary>
    /// Raised when an error is returned by the EntityServer.
    /// </summary>
    public event EventHandler<EntityServerErrorEventArgs> EntityServerError;

    /// <summary>
    /// When an implicit login is due, the request becomes a login whose callback runs the processor
    /// on success. On failure, a processor with a user callback receives the login error through it
    /// and the login error is marked handled. Either way the work is deferred while a connect is
    /// Pending.
    /// </summary>
    private void DoAsyncRequest<TArgs>(AsyncProcessor<TArgs> processor) where TArgs : IHasAsyncEventArgs {
      if (ShouldTryImplicitLogin) {
        Action preAction = () => LoginAsync(null, (cb) => {
          if (cb.HasError) {
            // These are the cases when the error fires from the EntityManager
            // The processor is for the client operation
            if (processor.UserCallback != null) {
              // Client wants it and can handle it, don't give them both
              cb.MarkErrorAsHandled();
              // Give this method's outcome to the client
              processor.AsyncArgs.Error = cb.Error;
              processor.UserCallback(processor.Args);
            }
          } else {
            processor.Execute();
          }
        });
        DoAsyncAction(preAction);
      } else {
        DoAsyncAction(() => processor.Execute());
      }
    }

    private void CheckLogin(bool shouldHandle) {
      if (IsLoggedIn) return;
      if (!TryLinkForAuthentication())
        throw new InvalidOperationException("Login before performing this operation.");
    }

    /// <summary>
    /// Returns false when no authentication manager is available or linking throws, so callers
    /// raise their own error.
    /// </summary>
    private bool TryLinkForAuthentication() {                               // Should only probe once per EntityManager instance.
      if (AuthenticationManager == null) return false;
      try {
        return AuthenticationManager.LinkAuthentication(this);
      } catch { // if timeout to server occurs, a non-intuitive exception gets thrown - ignore so call can
        // throw the correct exception
        return false;
      }
    }

    private IAuthenticationManager _authenticationManager;
    /// <summary>
    /// The composition host is asked once for an IAuthenticationProvider; a missing provider leaves
    /// this null for the lifetime of the manager.
    /// </summary>
    private IAuthenticationManager AuthenticationManager {
      get {
        if (_probeAM) {
          _probeAM = false;
          var provider = CompositionHost.Instance.GetExportedInstance<IAuthenticationProvider>();
          if (provider != null) _authenticationManager = provider.GetAuthenticationManager();
        }
        return _authenticationManager;
      }
    }

    /// <summary>
    /// A disconnected manager rejects strategies that must reach the data source; the rest,
    /// including DataSourceAndCache and Optimized, pass.
    /// </summary>
    private void CheckParamFetchStrategy(QueryStrategy strategy) {
      if (!this.IsConnected) {
        if (strategy.FetchStrategy == FetchStrategy.DataSourceOnly ||
             strategy.FetchStrategy == FetchStrategy.DataSourceThenCache) {
          throw new InvalidOperationException("DataSource fetch strategies are not allowed when disconnected.");
        }
      }
    }

    /// <summary>
    /// Checks only for at least one comma. Example: "Ns.Type, Asm" splits into two parts and
    /// passes, while "Ns.Type" gives one part and fails.
    /// </summary>
    private static bool IsAssemblyQualifiedTypeName(string pTypeName) {
      var result = pTypeName.Split(new[] { ',' });
      if (result.Length < 2) return false;
      return true;
    }

    /// <summary>
    /// Resets every generator the resolver knows; skipped while no resolver is set, as during the
    /// server-side base constructor's Clear.
    /// </summary>
    private void ResetIdGenerators() {
      if (DataSourceResolver != null) {
        foreach (var such in DataSourceResolver.IdGenerators) {
          such.Reset();
        }
      }
    }
    #endregion
    #endregion

    #region Timing methods

    // tied to ManualTestSuite - do not delete
    internal static void XXX_ClearStaticsForTesting() {
      // Resets the static created event and the default manager, so tests start without either.
      EntityManagerCreated = null;
      __defaultManager = null;
    }
    #endregion

    #region Inner classes and enums

    /// <summary>
    /// Only Connected makes IsConnected true; Pending also allows implicit login and makes requests
    /// queue, and ConnectionError is set when a server error is classified as a connection failure.
    /// </summary>
    private enum ConnectionState {
      Pending,
      ConnectionError,
      Connected,
      Disconnected
    }

    #endregion
  }
}
