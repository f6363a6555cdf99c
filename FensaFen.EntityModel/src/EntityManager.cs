using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.ComponentModel.Composition.Primitives;

using System.Security.Principal;
using FensaFen.Validation;
using FensaFen.Core;
using System.Threading;
using System.ComponentModel.Composition;
using FensaFen.Linq;
using FensaFen.Core.Composition;
using System.Diagnostics;
using System.Transactions;

namespace FensaFen.EntityModel {
  /// <summary>
  /// The manager used for querying and saving.
  /// </summary>
  [DebuggerNonUserCode]
  public class EntityManager : IEntityManagerAsync {

    #region ctor and Initialization

    /// <summary>
    /// The constructor for the <see cref="EntityManager"/> class.
    /// </summary>
    /// <param name="shouldConnect">If true, the <see cref="EntityManager"/> will automaticaly connect to the
    /// server.  Defaults to true.</param>
    /// <param name="dataSourceExtension">If specified, overrides the data source extension defined at application configuration.</param>
    /// <param name="entityServiceOption">Whether a local or distributed service will be used. If the EntityServiceOption method was not explicitly
    /// called then one of the following default values will be used. For the WinForms client the default will be a local service, if configured;
    /// otherwise, the default will be a distributed service.  For the Silverlight client the default will be a distributed service because Silverlight
    /// doesn’t support local connections.</param>
    /// <param name="compositionContextName">Name of the <see cref="CompositionContext" /> catalog that should be bundled with this instance.
    /// If an empty string or null is passed, the <see cref="CompositionHost.Default" /> catalog is used.</param>
    public EntityManager (bool shouldConnect = true, string dataSourceExtension = null, EntityServiceOption entityServiceOption = EntityServiceOption.UseDefaultService, string compositionContextName = null)
      : this(new EntityManagerContext (shouldConnect, dataSourceExtension, entityServiceOption, compositionContextName,null,null)) {

    }

    /// <summary>
    /// Replaced rather than cleared by FireQueuedEvents and Clear, so code holding the old list
    /// does not see later events.
    /// </summary>
    List<Action> _queuedEvents = new List<Action>();
    readonly AutoResetEvent _saveHandle = new AutoResetEvent(true);
    bool _probeAM = true;
    private QueryCache _queryCache = new QueryCache();
    private ConnectionState _connectionState = ConnectionState.Disconnected;
    /// <summary>
    /// Null-entity placeholders, one per concrete type, rebuilt on Clear.
    /// </summary>
    private Dictionary<Type, EntityAspect> _nullEntityMap = new Dictionary<Type, EntityAspect>(50);
    private Queue<Action>  _requestQueue = new Queue<Action>();
    private object _requestLock = new object();
    #region static event

    /// <summary>
    /// Event raised anywhere an EntityManager is created.
    /// </summary>
    static public event EventHandler<EntityManagerCreatedEventArgs> EntityManagerCreated;

    #endregion

    #region event OnXXX methods

    static protected void OnEntityManagerCreated (EntityManagerCreatedEventArgs args) {
      var evt = EntityManagerCreated;
      if (evt != null) {
        evt(null, args);
      }
    }

    /// <summary>
    /// Method to raise the <see cref="Querying"/> event.
    /// </summary>
    /// <param name="query">The query.</param>
    /// <returns>
    /// The event args.
    /// </returns>
    protected virtual EntityQueryingEventArgs OnQuerying (IEntityQuery query) {
      var evt = Querying;
      if (evt != null) {
        var args = new EntityQueryingEventArgs(query);
        evt(this, args);
        return args;
      }
      return null;
    }

    /// <summary>
    /// Method to raise the <see cref="Fetching"/> event.
    /// </summary>
    /// <param name="args">The event args to be passed to the event.  The <see cref="EntityFetchingEventArgs.Query"/>
    /// property on the event args sets the "query to be fetched".</param>
    /// <returns>True to continue executing the fetch, with the args.Query as the "query to be fetched"; false to cancel.</returns>
    protected virtual bool OnFetching (EntityFetchingEventArgs args) {
      var evt = Fetching;
      if (evt != null) {
        evt(this, args);
      }
      return !args.Cancel;
    }
    /// <summary>
    /// Method to raise the <see cref="Queried"/> event.
    /// </summary>
    /// <param name="args">The event args.</param>
    protected virtual void OnQueried (EntityQueriedEventArgs args) {
      var evt = Queried;
      if (evt != null) {
        evt(this, args);
      }
    }

    /// <summary>
    /// Method to raise the <see cref="Saving"/> event.
    /// </summary>
    /// <param name="args">The event args to be passed to the event.</param>
    /// <returns>True to continue executing, false to cancel.</returns>
    protected virtual bool OnSaving (EntitySavingEventArgs args) {
      var evt = Saving;
      if (evt != null) {
        evt(this, args);
      }
      return !args.Cancel;
    }

    /// <summary>
    /// Method to raise the <see cref="Saved"/> event.
    /// </summary>
    /// <param name="args">The event args.</param>
    protected virtual void OnSaved (EntitySavedEventArgs args) {
      var evt = Saved;
      if (evt != null) {
        evt(this, args);
      }
    }

    /// <summary>
    /// Method to raise the <see cref="Cleared"/> event.
    /// </summary>
    /// <param name="args">The event args.</param>
    protected virtual void OnCleared (EntityManagerClearedEventArgs args) {
      var evt = Cleared;
      if (evt != null) {
        evt(this, args);
      }
    }

    /// <summary>
    /// Method to raise the <see cref="EntityChanging"/> event.
    /// </summary>
    /// <param name="args">The event args.</param>
    internal virtual void OnEntityChanging (EntityChangingEventArgs args) {
      // While entities are loading, exceptions from handlers are swallowed so that one bad
      // subscriber cannot abort a merge or import. Outside loading they propagate.
      var evt = EntityChanging;
      if (evt != null) {
        try {
          evt(this, args);
        } catch {
          if (!IsLoadingEntity) {
            throw;
          }
        }
      }
    }

    /// <summary>
    /// Method to raise the <see cref="EntityChanged"/> event.
    /// </summary>
    /// <param name="args">The event args.</param>
    internal virtual void OnEntityChanged (EntityChangedEventArgs args) {
      var evt = EntityChanged;
      if (evt != null) {
        try {
          evt(this, args);
        } catch {
          if (!IsLoadingEntity) {
            throw;
          }
        }
      }
    }
    /// <summary>
    /// The list is swapped for a new one before the handlers run. Events queued by a running
    /// handler go into the new list and wait for the next call instead of changing the list being
    /// enumerated.
    /// </summary>
    internal void FireQueuedEvents () {
      if (!QueuedEvents.Any()) return;
      var events = QueuedEvents;
      _queuedEvents = new List<Action>();
      events.ForEach(a => a());
    }
    internal List<Action> QueuedEvents {
      get { return _queuedEvents; }
    }

    #region public instance events

    /// <summary>
    /// A callback to be called before a query is sent to the server..
    /// <para>
    /// <b>WARNING</b>: Do not perform queries or saves within the callback methods.  Doing so will result in a <see cref="StackOverflowException"/>.
    /// </para>  
    /// </summary>
    public event EventHandler<EntityQueryingEventArgs> Querying;

    /// <summary>
    /// A callback to be called before entity query results from the server are loaded into the EntityManager.
    /// <para>
    /// <b>WARNING</b>: Do not perform queries or saves within the callback methods.  Doing so will result in a <see cref="StackOverflowException"/>.
    /// </para>
    /// </summary>
    /// <value></value>
    public event EventHandler<EntityFetchingEventArgs> Fetching;

    /// <summary>
    /// A callback to be called after a query has been executed.
    /// <para>
    /// <b>WARNING</b>: Do not perform queries, saves, <see cref="CreateEntity"/>, <see cref="AddEntity"/> or <see cref="AttachEntity"/> within the callback methods.
    /// Doing so will result in a <see cref="StackOverflowException"/>.
    /// </para>
    /// </summary>
    public event EventHandler<EntityQueriedEventArgs> Queried;

    /// <summary>
    /// A callback to be called before a save operation.
    /// <para>
    /// <b>WARNING</b>: Do not perform queries or saves within the callback methods.  Doing so will result in a <see cref="StackOverflowException"/>.
    /// </para>
    /// </summary>
    public event EventHandler<EntitySavingEventArgs> Saving;

    /// <summary>
    /// A callback to be called when a save operation has completed.
    /// <para>
    /// <b>WARNING</b>: Do not perform queries, saves, <see cref="CreateEntity"/>, <see cref="AddEntity"/> or <see cref="AttachEntity"/> within the callback methods.
    /// Doing so will result in a <see cref="StackOverflowException"/>.
    /// </para>
    /// </summary>
    public event EventHandler<EntitySavedEventArgs> Saved;

    /// <summary>
    /// A callback to be called after a <see cref="IDataEntity"/> property value is set and before any related ChangedEvent.
    /// <para>
    /// It is called once for any changed related to the <see cref="EntityAttached"/> event being raised.
    /// </para>
    /// <para>
    /// <b>WARNING</b>: Do not perform queries or saves within the callback methods.  Doing so will result in a <see cref="StackOverflowException"/>.
    /// </para>
    /// </summary>
    public event EventHandler<EntityChangingEventArgs> EntityChanging;

    /// <summary>
    /// A callback to be called after a <see cref="IDataEntity"/> property value changes.
    /// <para>
    /// It is called once for each "sub-event" related to the <see cref="EntityAttached"/> event.
    /// </para>
    /// <para>
    /// <b>WARNING</b>: Do not perform queries, saves, <see cref="CreateEntity"/>, <see cref="AddEntity"/> or <see cref="AttachEntity"/> within the callback methods.
    /// Doing so will result in a <see cref="StackOverflowException"/>.
    /// </para>
    /// </summary>
    public event EventHandler<EntityChangedEventArgs> EntityChanged;

    /// <summary>
    /// A callback to be called after an  <see cref="EntityManager"/> is cleared.
    /// <para>
    /// <b>WARNING</b>: Do not perform queries, saves, <see cref="CreateEntity"/>, <see cref="AddEntity"/> or <see cref="AttachEntity"/> within the callback methods.
    /// Doing so will result in a <see cref="StackOverflowException"/>.
    /// </para>
    /// </summary>
    public event EventHandler<EntityManagerClearedEventArgs> Cleared;

    /// <summary>
    /// A callback to be called when a server error occurs, before the exception is raised.
    /// <para>
    /// <b>WARNING</b>: Do not perform queries or saves within the callback methods.  Doing so will result in a <see cref="StackOverflowException"/>.
    /// </para>
    /// </summary>
    public event EventHandler<EntityServerErrorEventArgs> EntityServerError;
    #endregion

    /// <summary>
    /// One value per thread; each thread sees its own.
    /// </summary>
    [ThreadStatic]
    internal static IEntityServerHelper ThreadLocalEntityServer;

    #region data source related fields
    private CompositionContext _compositionContext;
    private IAuthenticationManager _authenticationManager;
    #endregion

    /// <summary>
    /// This field is an optional override for accessing the DefaultManager.  It's normally not used (null) unless explicitly set.
    /// </summary>
    internal static EntityManager __defaultManager;

    EntityCache _entityCache;
    UnresolvedParentMap _unresolvedParentMap;
    PendingEntityMap _pendingEntityMap;
    CacheStateManager _cacheStateManager;
    AsyncOpManager _asyncOpManager;
    EntityServiceOption _entityServiceOption;
    DataSourceResolver _dataSourceResolver;
    string _dataSourceExtension;
    string _serviceKey;
    SaveOptions _defaultSaveOptions;
    QueryStrategy _defaultQueryStrategy;
    EntityManagerOptions _entityManagerOptions;
    SessionBundle _sessionBundle;
    IEntityServerContract _entityServerProxy;
    Dictionary<Type, EntityGroup> _entityMap;
    bool _isClient;
    /// <summary>
    /// Temp ids issued by or registered with this manager. They are removed once mapped to real
    /// ids, and the whole set is cleared when the generators reset.
    /// </summary>
    HashSet<UniqueId> _tempIds; // tracking any previously assigned temps
    VerifierEngine _verifierEngine;
    #region Constructors, EntityManager_Created(), Inititialize()

    /// <summary>
    /// Creates an <see cref="EntityManager"/> from the specified context.
    /// </summary>
    /// <param name="context"></param>
    public EntityManager(EntityManagerContext context) {
      // validate config has been loaded 
      FensaFen.Core.FensaFenConfig.AssertNonDefaultVersion(false);
      // The licence is loaded when the composition host starts; it is started here so that the
      // check below sees the outcome.
      var compositionHost = CompositionHost.Instance;

      if (FensaFen.Core.FensaFenConfig.Instance.InitializationException != null) {
        throw FensaFen.Core.FensaFenConfig.Instance.InitializationException;
      }

      // Binds the manager to the creating thread. SafeThreadingCheck rejects later calls from
      // other threads unless this is reset to null.
      this.AuthorizedThreadId = Thread.CurrentThread.ManagedThreadId;

      //if Silverlight
      if (FensaFen.Core.FensaFenConfig.IsSilverlight) {
        CheckServiceOption(context.EntityServiceOption);
      }

      try {
        this.InitializeFromContext(context);
        _defaultQueryStrategy = null;
        _defaultSaveOptions = null;
        // Clear runs with the event suppressed. It creates the entity cache and the id sets that
        // the later steps depend on.
        this.Clear(false);
        InitializeEntityQueries();
        OnEntityManagerCreated(new EntityManagerCreatedEventArgs(this));
      } catch (Exception ex) {
        throw new FensaFenException("Unable to initialize EntityManager\n" + ex.Message, ex);
      }
      _connectionState = ConnectionState.Disconnected;
      if (context.ShouldConnect) ConnectImplicit();

      // The first manager constructed becomes the default. The check is repeated under the lock,
      // so that only one of two racing constructors wins.
      if (__defaultManager == null) {
        lock (__lockObject) {
          // return here only skips the assignment; construction is already complete.
          if (__defaultManager != null) return;
          __defaultManager = this;
        }
      }
    }

    /// <summary>
    /// Locate all EntityQuery properties on this instance and automatically instantiate them as needed
    /// </summary>
    private void InitializeEntityQueries() {

      // Only properties declared on the concrete subclass, of type EntityQuery<T> and with some
      // setter, are filled. Properties already set are left alone.
      var entityQueryProperties = GetType()
        .GetProperties(BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly)
          .Where(p => p.PropertyType.IsGenericType && p.PropertyType.GetGenericTypeDefinition() == typeof(EntityQuery<>)
                && p.GetSetMethod(true) != null).ToList();

      entityQueryProperties.ForEach(p => {
        var value = p.GetValue(this, new object[0]);
        if (value == null) {
          var entityType = p.PropertyType.GetGenericArguments().First();
          var instance = TypeFns.ConstructGenericInstance(typeof(EntityQuery<>), new[] {entityType}, new object [] {p.Name, this});
          try {
            p.SetValue(this, instance, new object[0]);
          } catch (MethodAccessException ex) {
            throw new MethodAccessException(ex.Message + ". You may need to make the setter for the " + p.Name + " property public or use the InternalsVisibleTo attribute "
              + " to allow this property to be accessed from this assembly: " + typeof (EntityManager).Assembly.FullName);
          }
        }

      });
    }

    /// <summary>
    /// Convenience alias to EntityManager(entityManager, new EntityManagerContext(...)) that allows the constructor to create an EntityManagerContext from Entity Query parameters
    /// in one compact invocation
    /// </summary>
    public EntityManager(EntityManager entityManager, bool shouldConnect, string dataSourceExtension = null, EntityServiceOption entityServiceOption = EntityServiceOption.UseDefaultService, string compositionContextName = null) : this(entityManager, new EntityManagerContext(shouldConnect, dataSourceExtension, entityServiceOption, compositionContextName,null,null)) {
    }

    /// <summary>
    /// Constructors an <see cref="EntityManager"/> that's based on an existing <see cref="EntityManager"/>.
    /// </summary>
    /// <param name="entityManager">The <see cref="EntityManager"/> is used as a starting point.</param>
    /// <param name="entityManagerContext">If specified, used to indicate whether the new <see cref="EntityManager"/> should automatically Connect, along with other parameters</param>
    public EntityManager(EntityManager entityManager, EntityManagerContext entityManagerContext = null) {

      // Copies the settings of an existing manager but none of its entities. Without a context,
      // the new manager mirrors the source's connection state, extension, service option and
      // composition context.
      if (entityManager == null) throw new ArgumentNullException("entityManager ");

      if (entityManagerContext == null) {
        entityManagerContext = new EntityManagerContext(entityManager.IsConnected, entityManager.DataSourceExtension, entityManager.EntityServiceOption, entityManager.CompositionContext.Name, null, null);
      }

      if (entityManager.IsClient && FensaFen.Core.FensaFenConfig.IsSilverlight) {
        CheckServiceOption(entityManagerContext.EntityServiceOption);
      }

      this.AuthorizedThreadId = Thread.CurrentThread.ManagedThreadId;

      try {
        if (entityManager.IsClient) {
          this.InitializeFromContext(entityManagerContext);
          // Reported as connected without contacting the server only when the source is connected
          // and every connection setting matches. Otherwise ConnectImplicit below opens a fresh
          // connection if one was requested.
          _connectionState = entityManagerContext.ShouldConnect && entityManager.IsConnected && this.CanReuseExistingProxy(entityManager)
              ? ConnectionState.Connected : ConnectionState.Disconnected;
          // The session is shared with the source, so this manager starts logged in as the same
          // user.
          _sessionBundle = entityManager.SessionBundle;
          _defaultQueryStrategy = entityManager._defaultQueryStrategy;
          _defaultSaveOptions = entityManager._defaultSaveOptions;
          this.Options.UpdateWith(entityManager.Options);
        } else {
          _isClient = false;
          _connectionState = ConnectionState.Connected;
          _dataSourceExtension = entityManagerContext.DataSourceExtension;
          _entityServiceOption = entityManagerContext.EntityServiceOption;
          _dataSourceResolver = entityManager.DataSourceResolver;
          _sessionBundle = entityManager.SessionBundle;
          _defaultQueryStrategy = entityManager._defaultQueryStrategy;
          _defaultSaveOptions = entityManager._defaultSaveOptions;
          this.Options.UpdateWith(entityManager.Options);
          _entityServerProxy = entityManager.EntityServer;
          this.CompositionContext = entityManager.CompositionContext;
        }
        // A verifier engine is shared only when the source belongs to the current thread, so that
        // one engine is never used from two threads. Otherwise a new engine is created.
        if (entityManager.AuthorizedThreadId.HasValue) {
          if (entityManager.AuthorizedThreadId.Value == Thread.CurrentThread.ManagedThreadId) {
            _verifierEngine = entityManager._verifierEngine;
          } else {
            _verifierEngine = new VerifierEngine();
          }
        } else {
          _verifierEngine = new VerifierEngine();
        }

        this.Clear(false);
        this.InitializeEntityQueries();
        OnEntityManagerCreated(new EntityManagerCreatedEventArgs(this));
      } catch (Exception ex) {
        throw new FensaFenException("Unable to initialize EntityManager\n" + ex.Message, ex);
      }

      if (entityManagerContext.ShouldConnect && !this.IsConnected) {
        ConnectImplicit();
      }
    }

    /// <summary>
    /// Whether this instance uses the same connection settings as the given <see cref="EntityManager"/>,
    /// so that the given instance's connection can be reused.
    /// </summary>
    /// <param name="mgr"></param>
    /// <returns></returns>
    private bool CanReuseExistingProxy(EntityManager mgr) {
      // Two managers can share a proxy only if extension, service kind, service key and
      // composition context name all match.
      return DataSourceExtension == mgr.DataSourceExtension
        && UsesDistributedEntityService == mgr.UsesDistributedEntityService
        && ServiceKey == mgr.ServiceKey
        && CompositionContext.Name == mgr.CompositionContext.Name; 
    }

    internal EntityManager(IEntityServerContract server, SessionBundle sessionBundle, DataSourceResolver dataSourceResolver) {
      this.InitializeServerSettings(server, sessionBundle, dataSourceResolver);
      OnEntityManagerCreated(new EntityManagerCreatedEventArgs(this));
    }

    /// <summary>
    /// Server-side manager seeded from a save. It loads the saved entities, cloning them when the
    /// work state came from a client-side manager, and carries over the temp ids so that fixup can
    /// map them.
    /// </summary>
    internal EntityManager(IEntityServerContract server, SessionBundle sessionBundle, SaveWorkState workState) {
      this.InitializeServerSettings(server, sessionBundle, workState.DataSourceResolver);

      workState.EntityWrappersGroupedByType.ForEach(
        g => this.LoadGroup(g, workState.EntityManager != null));
      _tempIds = new HashSet<UniqueId>(workState.TempIds);
      OnEntityManagerCreated(new EntityManagerCreatedEventArgs(this));
    }
    private void LoadGroup(IGrouping<Type, EntityAspect> g, bool shouldClone) {
      var entityGroup = this.CreateEntityGroupAndInitialize(g.Key);
      var navProps = entityGroup.EntityMetadata.NavigationProperties;
      g.ForEach(ew => {

        // Clone only the aspect core rather than the whole graph, so a shared complex object stays
        // one instance.
        if (shouldClone) {
          // Don't clone entire ew because it would also clone the complex properties that are strongly 
          // referenced twice - once by the clone and once from the parent clone,
          // which would create 2 instances of a complex object rather than one shared instance.
          ew = ew.CloneCore();
        }

        entityGroup.AddEntityCore(ew);
        // Tracked as AddOnImport so that change tracking treats the entity as imported rather than
        // newly added.
        ew.TrackChanged(new EntityChangedEventArgs(ew, EntityAction.AddOnImport));

        // if not null, set IsLoaded to true on all related references
        if (ew.LoadedNavigationPropertyNames != null) {
          var loadedNavProps = navProps.Where(np => ew.LoadedNavigationPropertyNames.Contains(np.Name));
          var refs = loadedNavProps.Select(p => ew.GetEntityReference(p.RelationLink));
          refs.ForEach(eref => eref.IsLoaded = true);
        }
      });

    }

    /// <summary>
    /// Server managers are always treated as connected, and they reuse the caller's proxy, session
    /// and resolver. Clear must run before the cache's manager is assigned, because it creates the
    /// cache.
    /// </summary>
    private void InitializeServerSettings(IEntityServerContract server, SessionBundle sessionBundle, DataSourceResolver dataSourceResolver) {
      _isClient = false;
      this.Clear(false);
      _entityServerProxy = server;
      _sessionBundle = sessionBundle;
      _connectionState = ConnectionState.Connected;
      _entityCache.EntityManager = this;
      _dataSourceResolver = dataSourceResolver;
      _dataSourceExtension = _dataSourceResolver.DataSourceExtension;
      this.CompositionContext = _dataSourceResolver.CompositionContext;
    }

    #endregion

    #region DefaultManager, _defaultManager, CreatingManager

    /// <summary>
    ///  EntityManager to use when parameterless ctors used.
    ///  <para>
    /// <b>Note that the </b>defaultEntityManager property will be removed in an upcoming release, to avoid this class being a singleton.</para>
    /// </summary>
    /// <returns>A <see cref="EntityManager"/></returns>
    [Obsolete("This property will be removed after January 1st 2012.  To simulate its removal set EntityManager.DefaultManager to null explicitly.", false)]
    public static EntityManager DefaultManager {
      get {
        if (FensaFen.Core.FensaFenApplication.IsExecutingOnServer) {
          throw new InvalidOperationException(
            "EntityManager.DefaultManager is not available on the server because of threading and security concerns associated with static properties.");
        }

        // Lazily creates a connecting default manager. Setting the property to null forbids reads
        // from then on, so a query that lacks a manager fails instead of silently using a new one.
        lock (__lockObject) {

          if (__defaultManagerIsInvalid) {
            throw new InvalidOperationException("Read access to the EntityManager.DefaultManager property has been explicity disallowed in this application by setting its value to null\n" +
              "This exception may be the result of executing a query without having set it's EntityManager property.");
          }
          if (__defaultManager == null) {
            __defaultManager = new EntityManager(new EntityManagerContext(true,null, EntityServiceOption.UseDefaultService,null,null,null));
          }
          return __defaultManager;
        }
      }
      set {
        lock (__lockObject) {
          // Assigning null turns read access off. Any non-null value turns it back on.
          __defaultManagerIsInvalid = (value == null);
          __defaultManager = value;
        }
      }
    }
    internal static bool DefaultManagerIsInvalid {
      get {
        lock (__lockObject) {
          return __defaultManagerIsInvalid;
        }
      }
    }

    #endregion

    /// <summary>
    /// A collection of options that control the behavior of a DevForce <see cref="EntityManager"/>.
    /// The Options property is read-only, but you may set individual properties within 
    /// or assign a new  <see cref="EntityManagerOptions"/> instance.
    /// </summary>
    /// <value>
    /// <see cref="EntityManagerOptions"/>
    /// </value>
    public EntityManagerOptions Options {
      get {
        if (_entityManagerOptions == null) {
          _entityManagerOptions = new EntityManagerOptions();
        }
        return _entityManagerOptions;
      }
    }

    /// <summary>
    /// QueryStrategy which is used for a query when no non-null queryStrategy is specified on the query.
    /// Defaults to <see cref="QueryStrategy.Normal"/>.
    /// </summary>
    public QueryStrategy DefaultQueryStrategy {
      // While a cache query runs, the default is forced to CacheOnly, so nested queries do not hit
      // the server.
      get {
        if (IsExecutingCacheQuery) {
          return QueryStrategy.CacheOnly;
        }
        if (_defaultQueryStrategy == null) {
          return QueryStrategy.Normal;
        } else {
          return _defaultQueryStrategy;
        }
      }
      set { _defaultQueryStrategy = value; }
    }

    internal static bool SetAltProductKey(string altProductKey) {
      AuthHelper.Instance.InitializeFromKey(altProductKey);
      return AuthHelper.Instance.ProductKeyInfo.IsValid;
    }

    /// <summary>
    /// Provides acccess to the <see cref="CompositionContext"/> used by this <see cref="EntityManager"/>.  The <see cref="CompositionContext"/> can
    /// be configured either in code or via the appropriate FensaFen application configuration file.
    /// <para>Note: In release 6.1.2 we changed the property's type from CompositionCatalog to CompositionContext.</para>
    /// </summary>
    public CompositionContext CompositionContext {
      get { return _compositionContext; }
      private set { _compositionContext = value; }
    }

    
    private void InitializeFromContext(EntityManagerContext entityManagerContext) {
      _isClient = true;
      _dataSourceExtension = entityManagerContext.DataSourceExtension;
      _entityServiceOption = entityManagerContext.EntityServiceOption;
      this.CompositionContext = CompositionContext.GetByName(entityManagerContext.CompositionContextName);
      _serviceKey = entityManagerContext.ServiceKey;
      _entityServerProxy = EntityServerProxy.CreateInstance(this);
      _dataSourceResolver = new DataSourceResolver(entityManagerContext.DataSourceExtension, CompositionContext);
    } 
    
    /// <summary>
    /// This is the <see cref="VerifierEngine"/> that is used by <see cref="EntityManager"/><b>EntityManager</b>
    /// instances to generate <see cref="ValidationError"/> collections for each of its <see cref="EntityManager"/> entities.
    /// </summary>
    public VerifierEngine VerifierEngine {
      get {
        if (_verifierEngine == null) _verifierEngine = new VerifierEngine();
        return _verifierEngine;
      }
      set {
        if (value == null) {
          throw new ArgumentNullException("value");
        }
        _verifierEngine = value;
      }
    }

    /// <summary>
    /// DataSource extension of this <see cref="EntityManager"/>. Null if none.
    /// </summary>
    public string DataSourceExtension {
      get { return _dataSourceExtension; }
    }

    /// <summary>
    /// Whether a local or distributed service is being used.
    /// </summary>
    public EntityServiceOption EntityServiceOption {
      get { return _entityServiceOption; }
    }

    /// <summary>
    /// Whether this <see cref="EntityManager"/> uses a distributed entity service.
    /// </summary>
    public bool UsesDistributedEntityService {
      get {
        return EntityServiceOption == EntityServiceOption.UseDistributedService
          || (EntityServiceOption == EntityServiceOption.UseDefaultService && FensaFenConfig.Instance.ObjectServer.ClientSettings.IsDistributed);
      }
    }

    /// <summary>
    /// ServiceKey of this <see cref="EntityManager"/>. Null if none.
    /// </summary>
    public string ServiceKey {
      get { return _serviceKey; }
    }

    /// <summary>
    /// Login using a <see cref="ILoginCredential"/> object.
    /// </summary>
    /// <param name="credential">The <see cref="ILoginCredential"/> instance to use to Login.</param>
    /// <returns>Whether login was successful.</returns>
    // method is overloaded intead of param defaulted because Silverlight complains if interface
    // methods have optional args.
    public bool Login(ILoginCredential credential) {
      return this.LoginCore(() => EntityServer.Login(credential), true);
    }

    /// <summary>
    /// Logs in using a previously established <see cref="SessionBundle.SessionKey"/>.
    /// </summary>
    /// <param name="sessionKey">The SessionKey.</param>
    /// <returns>True if login is successful.</returns>
    /// <exception cref="EntityServerException">Thrown when session key is invalid.</exception>
    public bool Login(Guid sessionKey) {
      return this.LoginCore(() => EntityServer.LoginSession(sessionKey), true);
    }

    /// <summary>
    /// Logout from the server.
    /// </summary>
    public void Logout() {
      if (!this.IsLoggedIn) {
        return;
      }
      EntityServer.Logout(_sessionBundle);
      _sessionBundle = null;
    }

    /// <summary>
    /// Links this instance with another <see cref="EntityManager"/> for authentication purposes
    /// when multiple instances are being used concurrently.
    /// </summary>
    /// <param name="sourceManager">The <see cref="EntityManager"/> to use to share authentication instance with this instance.</param>
    public void LinkForAuthentication(EntityManager sourceManager) {
      if (this.IsLoggedIn) {
        throw new InvalidOperationException("This EntityManager is already logged in.  Call Logout first.");
      }
      if (sourceManager == null) {
        throw new ArgumentNullException("sourceManager ");
      }
      if (!sourceManager.IsLoggedIn) {
        throw new InvalidOperationException("The sourceManager is not currently logged in - cannot link.");
      }
      _sessionBundle = sourceManager._sessionBundle;
      try {
        Thread.CurrentPrincipal = _sessionBundle.Principal;
      } catch (Exception) {
        TraceFns.WriteLine("Could not set Thread.CurrentPrincipal.  This may be caused when running the application under restricted permissions.");
      }
    }

    /// <summary>
    /// Returns whether this instance is logged in.
    /// </summary>
    public bool IsLoggedIn {
      get { return this.SessionBundle != null; }
    }

    #region LoginAsync methods

    /// <summary>
    /// Asynchronously login using a <see cref="ILoginCredential"/> object.
    /// </summary>
    /// <param name="credential">The <see cref="ILoginCredential"/> instance to use to Login.</param>
    /// <returns>A LoginOperation that gains access to the underlying results of this async operation</returns>
    public LoginOperation LoginAsync(ILoginCredential credential) {
      return this.LoginAsync(credential, null);
    }

    /// <summary>
    /// Asynchronously login using a <see cref="ILoginCredential"/> object.
    /// </summary>
    /// <param name="credential">The <see cref="ILoginCredential"/> instance to use to Login.</param>
    /// <param name="userCallback">User function to execute once the async operationi nitiated by this call completes</param>
    /// <param name="userState">User object reference that can be attached to the this async operation and later matched up when the callback is called</param>
    /// <returns>A LoginOperation that gains access to the underlying results of this async operation</returns>
    public LoginOperation LoginAsync(ILoginCredential credential, Action<LoginOperation> userCallback, object userState = null) {
      var op = new LoginOperation(credential, userState, userCallback);
      var processor = new AsyncProcessor<LoginOperation>(op, this.AsyncOpManager);
      this.LoginCoreAsync(processor);
      return op;
    }
    IAsyncResult IEntityManagerAsync.BeginLogin(ILoginCredential credential, AsyncCallback asyncCallback, object userState) {
      var op = new LoginOperation(credential, userState, null);
      var processor = new AsyncProcessor<LoginOperation>(op, asyncCallback, op.UserState, this.AsyncOpManager);
      this.LoginCoreAsync(processor);
      return processor.AsyncResult;
    }
    SessionBundle IEntityManagerAsync.EndLogin(IAsyncResult result) {
      var asyncResult = result as AsyncResult;
      var op = asyncResult.End();
      var args = op.AsyncArgs as LoginEventArgs;
      return args.SessionBundle;
    }
    #endregion
    #region LogoutAsync methods

    /// <summary>
    /// Logout from the server.
    /// </summary>
    /// <returns></returns>
    public BaseOperation LogoutAsync() {
      return this.LogoutAsync(null, null);
    }

    /// <summary>
    /// Asynchronously logs out from the server.
    /// </summary>
    /// <param name="userCallback">User function to execute once the async operationi nitiated by this call completes</param>
    /// <param name="userState">User object reference that can be attached to the this async operation and later matched up when the callback is called</param>
    /// <returns>A BaseOperation that gains access to the underlying results of this async operation</returns>
    public BaseOperation LogoutAsync(Action<BaseOperation> userCallback, object userState = null) {
      var op = new BaseOperation(userState, userCallback);
      var processor = new AsyncProcessor<BaseOperation>(op, this.AsyncOpManager);
      LogoutCoreAsync(processor);
      return op;
    }
    IAsyncResult IEntityManagerAsync.BeginLogout(AsyncCallback asyncCallback, object userState) {
      var op = new BaseOperation(userState, null);
      var processor = new AsyncProcessor<BaseOperation>(op, asyncCallback, op.UserState, this.AsyncOpManager);
      this.LogoutCoreAsync(processor);
      return processor.AsyncResult;
    }
    void IEntityManagerAsync.EndLogout(IAsyncResult result) {
      var asyncResult = result as AsyncResult;
      var op = asyncResult.End();
    }
    #endregion

    #endregion

    #region Save methods
    /// <summary>
    /// The <see cref="SaveOptions"/> object used on a <see cref="SaveChanges()"/> method or an <see cref="SaveChangesAsync(System.Action{EntitySaveOperation},object)"/>  method if no <see cref="SaveOptions"/> parameter is supplied.
    /// </summary>
    public SaveOptions DefaultSaveOptions {
      get {
        if (_defaultSaveOptions == null)
          _defaultSaveOptions = new SaveOptions();
        return _defaultSaveOptions;
      }
      set {
        if (value == null) {
          throw new ArgumentNullException("value");
        }
        _defaultSaveOptions = value;
      }
    }

    #region SaveChanges methods

    /// <summary>
    /// Saves all pending changes in the <see cref="EntityManager"/>.
    /// </summary>
    public SaveResult SaveChanges() {
      return SaveChanges(null, null);
    }

    /// <summary>
    /// Saves all pending changes in the <see cref="EntityManager"/>, according to specified save options.
    /// </summary>
    /// <param name="saveOptions">The <see cref="SaveOptions"/> to use.  If this parameter is set to null the
    /// <see cref="EntityManager"/>'s <see cref="DefaultSaveOptions"/> will be used.</param>
    public SaveResult SaveChanges(SaveOptions saveOptions) {
      return SaveChanges(null, saveOptions);
    }

    /// <summary>
    /// Saves all pending changes in the <see cref="EntityManager"/> to the external datasource.
    /// </summary>
    /// <param name="entities">An optional collection of entities to saved.  If supplied only this entity subset will
    /// be saved.  If parameter is set to null all pending changes in the entityManager will be saved.</param>
    /// <param name="saveOptions">The <see cref="SaveOptions"/> to use.  If this parameter is set to null the
    /// <see cref="EntityManager"/>'s <see cref="DefaultSaveOptions"/> will be used.</param>
    public SaveResult SaveChanges(IEnumerable entities, SaveOptions saveOptions = null) {
      return SaveChangesCore(entities, saveOptions);
    }

    #endregion

    #region SaveChangesAsync methods

    /// <summary>
    /// Asynchronously save all pending changes in the <see cref="EntityManager"/>.
    /// </summary>
    public EntitySaveOperation SaveChangesAsync() {
      return SaveChangesAsync(null, null, null, null);
    }

    /// <summary>
    /// Asynchronously save all pending changes in the <see cref="EntityManager"/>.
    /// </summary>
    /// <param name="userCallback">User function to execute once the async operationi nitiated by this call completes</param>
    /// <param name="userState">User object reference that can be attached to the this async operation and later matched up when the callback is called</param>
    public EntitySaveOperation SaveChangesAsync(Action<EntitySaveOperation> userCallback, object userState = null) {
      return SaveChangesAsync(null, null, userCallback, userState);
    }

    /// <summary>
    /// Asynchronously save all pending changes in the <see cref="EntityManager"/>, according to specified save options.
    /// </summary>
    /// <param name="saveOptions">The <see cref="SaveOptions"/> to use.  If this parameter is set to null the
    /// <see cref="EntityManager"/>'s <see cref="DefaultSaveOptions"/> will be used.</param>
    /// <param name="userCallback">User function to execute once the async operationi nitiated by this call completes</param>
    /// <param name="userState">User object reference that can be attached to the this async operation 
    /// and later matched up when the callback is called</param>
    /// <returns></returns>
    public EntitySaveOperation SaveChangesAsync(SaveOptions saveOptions, Action<EntitySaveOperation> userCallback = null, object userState = null) {
      return SaveChangesAsync(null, saveOptions, userCallback, userState);
    }

    /// <summary>
    /// Asynchronously Save all pending changes in the EntityManager to the external datasource.
    /// </summary>
    /// <param name="entities">An optional collection of entities to saved.  If supplied only this entity subset will
    /// be saved.  If parameter is set to null all pending changes in the entityManager will be saved.</param>
    /// <param name="saveOptions">The <see cref="SaveOptions"/> to use.  If this parameter is set to null the
    /// <see cref="EntityManager"/>'s <see cref="DefaultSaveOptions"/> will be used.</param>
    /// <param name="userCallback">User function to execute once the async operationi nitiated by this call completes</param>
    /// <param name="userState">User object reference that can be attached to the this async operation 
    /// and later matched up when the callback is called</param>
    public EntitySaveOperation SaveChangesAsync(IEnumerable entities, SaveOptions saveOptions = null, 
        Action<EntitySaveOperation> userCallback = null, object userState = null) {
      var workState = new SaveWorkState(this, entities, saveOptions);
      var op = new EntitySaveOperation(workState, userState, userCallback);
      var processor = new AsyncProcessor<EntitySaveOperation>(op, this.AsyncOpManager);
      this.SaveChangesAsyncCore(processor);
      return op;
    }

    IAsyncResult IEntityManagerAsync.BeginSaveChanges(IEnumerable entities, SaveOptions saveOptions, AsyncCallback asyncCallback, object userState) {
      var workState = new SaveWorkState(this, entities, saveOptions);
      var op = new EntitySaveOperation(workState, userState, null);
      var processor = new AsyncProcessor<EntitySaveOperation>(op, asyncCallback, op.UserState, this.AsyncOpManager);
      this.SaveChangesAsyncCore(processor);
      return processor.AsyncResult;
    }
    SaveResult IEntityManagerAsync.EndSaveChanges(IAsyncResult result) {
      var asyncResult = result as AsyncResult;
      var op = asyncResult.End();
      var args = op.AsyncArgs as EntitySavedEventArgs;
      return args.SaveResult;
    }

    #endregion

    #endregion

    /// <summary>
    /// Accepts all pending changes of the entities in the EntityManager, 
    /// including additions, deletions and modifications.
    /// </summary>
    public void AcceptChanges() {
      _entityCache.AcceptChanges();
    }

    /// <summary>
    /// Reset EntityManager to its original values. This would also include restoring any deleted entities, 
    /// deleting any added entities, and undoing any entity edits.
    /// </summary>
    public void RejectChanges() {
      _entityCache.RejectChanges();
    }

    /// <summary>
    /// Whether any entities in this <see cref="EntityManager"/> have pending changes , 
    /// including additions, deletions or modifications.
    /// </summary>
    /// <returns>True if there are pending changes.</returns>
    public bool HasChanges() {
      return _entityCache.HasChanges();
    }

    /// <summary>
    /// Clears this <see cref="EntityManager"/> of all entities.
    /// </summary>
    /// <param name="raisedClearedEvent"></param>

    public void Clear(bool raisedClearedEvent = true) {
      // Resets every per-manager cache and id structure under a lock on this instance. The id
      // generators are reset too, so temp ids issued before a Clear may be issued again.
      lock (this) {
        _unresolvedParentMap = new UnresolvedParentMap();
        _queuedEvents = new List<Action>();
        if (_entityCache != null) {
          _entityCache.Clear();
        } else {
          _entityCache = new EntityCache { EntityManager = this };
        }
        _tempIds = new HashSet<UniqueId>();
        ResetIdGenerators();
        _queryCache = new QueryCache();
        _entityMap = new Dictionary<Type, EntityGroup>();
        _pendingEntityMap=null;
        _nullEntityMap = new Dictionary<Type, EntityAspect>(50);
        OnCleared(new EntityManagerClearedEventArgs(this));
      }
    }

    #region Execute vs ExecuteQuery methods

    /// <summary>
    /// Execute a <see cref="IEntityQuery"/> object that returns one value.
    /// (synchronously)
    /// </summary>
    /// <param name="query">The <see cref="IEntityQuery"/> to execute.  Note that "polymorphic" queries,
    /// those returning more than one type of entity cannot be used here.</param>
    /// <returns>Single result of query execution.  May be the value of a first row and first column
    /// of the result set, or it may be a single entity.</returns>
    public object ExecuteQueryForObject(IEntityQuery query) {
      var finder = this.ExecuteQueryCore(query, false);
      return finder.Result;
    }
    /// <summary>
    /// Execute a <see cref="IEntityScalarQuery"/> object that returns one value.
    /// (asynchronously).  The results for this query will 
    /// be present in the EntityQueryOperation.Results[0] slot when it completes.
    /// </summary>
    /// <param name="query">The <see cref="IEntityQuery"/> to execute.  Note that "polymorphic" queries,
    /// those returning more than one type of entity cannot be used here.</param>
    /// <param name="userCallback">User function to execute once the async operation initiated by this call completes</param>
    /// <param name="userState">User object reference that can be attached to the this async operation and later matched up when the callback is called</param>
    public EntityScalarQueryOperation ExecuteQueryForObjectAsync(IEntityScalarQuery query, Action<EntityScalarQueryOperation> userCallback = null, object userState = null) {
      var op = new EntityScalarQueryOperation(query, userState, userCallback);
      var processor = new AsyncProcessor<EntityScalarQueryOperation>(op, this.AsyncOpManager);
      ExecuteQueryAsyncCore(processor);
      return op;
    }
    /// <summary>
    /// Execute a <see cref="IEntityScalarQuery"/> object that returns one value.
    /// (asynchronously).  The results for this query will 
    /// be present in the EntityQueryOperation of type T.Results[0] slot when it completes.
    /// </summary>
    /// <param name="query">The <see cref="IEntityQuery"/> to execute.  Note that "polymorphic" queries,
    /// those returning more than one type of entity cannot be used here.</param>
    /// <param name="userCallback">User function to execute once the async operationi nitiated by this call completes</param>
    /// <param name="userState">User object reference that can be attached to the this async operation and later matched up when the callback is called</param>
    public EntityScalarQueryOperation<T> ExecuteQueryForObjectAsync<T>(IEntityScalarQuery<T> query, Action<EntityScalarQueryOperation<T>> userCallback = null, object userState = null) {
      var op = new EntityScalarQueryOperation<T>(query, userState, userCallback);
      var processor = new AsyncProcessor<EntityScalarQueryOperation<T>>(op, this.AsyncOpManager);
      ExecuteQueryAsyncCore(processor);
      return op;
    }

    /// <summary>
    /// Executes a <see cref="IEntityQuery"/> against this <see cref="EntityManager"/>.
    /// </summary>
    /// <param name="query">An <see cref="IEntityQuery">EntityQuery</see>.</param>
    /// <returns>IEnumerable of <see cref="IEntity"/> objects.</returns>
    public IEnumerable<T> ExecuteQuery<T>(IEntityQuery<T> query) {
      var finder = ExecuteQueryCore(query, false);
      return CastResults<T>(finder);
    }

    /// <summary>
    /// Executes a <see cref="IEntityQuery"/> against this <see cref="EntityManager"/>.
    /// </summary>
    /// <param name="query">An <see cref="IEntityQuery">EntityQuery</see>.</param>
    /// <returns>IEnumerable of <see cref="IEntity"/> objects.</returns>
    public IEnumerable ExecuteQuery(IEntityQuery query) {
      var finder = ExecuteQueryCore(query, false);
      return GetEnumerableResults(finder);
    }

    /// <summary>
    /// Execute an <see cref="IEntityQuery"/> asynchronously. Typically you would call ExecuteQueryAsync in place of <see cref="ExecuteQuery"/>
    /// for places in your code where you wish to parallelize your application's work to boost performance.
    /// </summary>
    /// <param name="query">The <see cref="IEntityQuery"/> to execute.  Note that "polymorphic" queries,
    /// those returning more than one type of entity cannot be used here.</param>
    /// <param name="userCallback">User function to execute once the async operationi nitiated by this call completes</param>
    /// <param name="userState">User object reference that can be attached to the this async operation and later matched up when the callback is called</param>
    /// <returns>EntityQueryOperation for gaining access to the actual query results and any additional information</returns>
    public EntityQueryOperation<T> ExecuteQueryAsync<T>(IEntityQuery<T> query, Action<EntityQueryOperation<T>> userCallback = null, object userState = null) {
      var op = new EntityQueryOperation<T>(query, userState, userCallback);
      var processor = new AsyncProcessor<EntityQueryOperation<T>>(op, this.AsyncOpManager);
      ExecuteQueryAsyncCore(processor);
      return op;
    }
    /// <summary>
    /// Execute an <see cref="IEntityQuery"/> asynchronously. 
    /// Typically you would call ExecuteQueryAsync in place of <see cref="ExecuteQuery"/>
    /// for places in your code where you wish to parallelize your application's work to boost performance.
    /// </summary>
    /// <param name="query">The <see cref="IEntityQuery"/> to execute.  Note that "polymorphic" queries,
    /// those returning more than one type of entity cannot be used here.</param>
    /// <param name="userCallback">User function to execute once the async operationi nitiated by this call completes</param>
    /// <param name="userState">User object reference that can be attached to the this async operation and later matched up when the callback is called</param>
    public EntityQueryOperation ExecuteQueryAsync(IEntityQuery query, Action<EntityQueryOperation> userCallback = null, object userState = null) {
      var op = new EntityQueryOperation(query, userState, userCallback);
      var processor = new AsyncProcessor<EntityQueryOperation>(op, this.AsyncOpManager);
      ExecuteQueryAsyncCore(processor);
      return op;
    }
    IAsyncResult IEntityManagerAsync.BeginExecuteQuery<T>(IEntityQuery<T> query, AsyncCallback callback, object userState) {
      var op = new EntityQueryOperation<T>(query, userState, null);
      var processor = new AsyncProcessor<EntityQueryOperation<T>>(op, callback, op.UserState, this.AsyncOpManager);
      ExecuteQueryAsyncCore(processor);
      return processor.AsyncResult;
    }
    IEnumerable<T> IEntityManagerAsync.EndExecuteQuery<T>(IAsyncResult asyncResult) {
      AsyncResult aResult = (AsyncResult) asyncResult;
      var op = aResult.End();
      var results = (op.AsyncArgs as EntityQueriedEventArgs<T>).Results;
      return results;
    }
    IAsyncResult IEntityManagerAsync.BeginExecuteQuery(IEntityQuery query, AsyncCallback callback, object userState) {
      var op = new EntityQueryOperation(query, userState, null);
      var processor = new AsyncProcessor<EntityQueryOperation>(op, callback, op.UserState, this.AsyncOpManager);
      ExecuteQueryAsyncCore(processor);
      return processor.AsyncResult;
    }
    IEnumerable IEntityManagerAsync.EndExecuteQuery(IAsyncResult asyncResult) {
      AsyncResult aResult = (AsyncResult)asyncResult;
      AsyncEventArgs args = aResult.End().AsyncArgs;
      if (args is EntityQueriedEventArgs) {
        return (args as EntityQueriedEventArgs).Results;
      }
      var iargs = args as IEntityQueriedEventArgs;
      var qargs = new EntityQueriedEventArgs(args.WorkState, args.UserState);
      // A typed query's args are wrapped in untyped args that share the same finder, so Results is
      // computed from that finder.
      qargs.IThis.Finder = iargs.Finder;
      return qargs.Results;
    }

    #endregion

    /// <summary>
    /// Attempts to cancel an <see cref="EntityManager"/> that's executing an async query or save.
    /// </summary>
    /// <param name="userState">The userState associated with the async operation being canceled.</param>
    public void CancelAsync(object userState) {
      this.AsyncOpManager.CancelAsync(userState);
    }
    /// <summary>
    /// Given one or more  root entities and a set of entity navigation properties to be folloewd (EntitySpans) and entityStates to filter on,
    /// returns all entities matching the graph query without reference to a server
    /// using only what is cached in this EntityManager.
    /// </summary>
    /// <param name="roots">The root entities from which to start</param>
    /// <param name="spans">The navigation properties to follow</param>
    /// <param name="entityState">The EntityState to match</param>
    /// <returns></returns>
    public IList<object> FindEntityGraph(IEnumerable roots, IEnumerable<EntitySpan> spans, EntityState entityState) {
      if (roots == null) throw new ArgumentNullException("roots");
      if (spans == null) throw new ArgumentNullException("spans");
      
      var entityAspects = EntityAspect.WrapAll(roots);
      var entities = EntityGraphProcessor.FindEntityGraph(this, entityAspects, spans, entityState);
      return entities.Select(w => w.Entity).Cast<Object>().ToList();
    }

    /// <summary>
    /// Provides access to a strongly-typed, non-null, read-only entity suitable for use in <see cref="UsingBlock" /> blocks where an entity 
    /// is typically required but is not being used as an actual entity instance.
    /// </summary>
    /// <param name="entityType">Actual type of entity desired</param>
    /// <returns>IEntity</returns>
    public object GetNullEntity(Type entityType) {
      // Null entities are created once per type and reused. An abstract type resolves to its first
      // concrete type from metadata, and that instance is stored under the concrete type only, so
      // later calls for the abstract type resolve again.
      EntityAspect wrapper;
      if (_nullEntityMap.TryGetValue(entityType, out wrapper)) {
        return wrapper.Entity;
      }
      if (entityType.IsAbstract) {
        var nType = EntityMetadataStore.Instance.GetSelfAndSubtypes(entityType).FirstOrDefault(t => {
          return !t.IsAbstract;
        });
        if (nType == null) {
          throw new Exception("Unable to create a null entity of type " + entityType);
        }
        entityType = nType;
      }
      var eg = GetEntityGroup(entityType);
      wrapper = eg.NewEntityWrapper();
      var verificationEnabled = eg.VerificationEnabled;
      // Verification is turned off while UpdateNullEntity fills in values, then the previous
      // setting is restored, so placeholder values do not raise validation errors.
      using (UsingBlock.Create(verificationEnabled, false, v => eg.VerificationEnabled = v)) {
        var aNullable = wrapper.Entity as IUpdateNullEntity;
        if (aNullable != null) {
            aNullable.UpdateNullEntity();
        }
      }
      wrapper.SetNullEntity();
      _nullEntityMap[entityType] = wrapper;
      return wrapper.Entity;
    }
    /// <summary>
    /// Provides access to a strongly-typed, non-null, read-only entity suitable for use in  UsingBlock
    /// blocks where an entity is typically required but is not being used as an actual entity instance.
    /// </summary>
    /// <typeparam name="T">Actual type of entity desired</typeparam>
    /// <returns></returns>
    public T GetNullEntity<T>() where T : class  {
      return (T) GetNullEntity(typeof (T));
    }

    /// <summary>
    /// Refetches a specific entity.
    /// </summary>
    /// <param name="entity">The entity to refetch.</param>
    /// <param name="mergeStrategy"></param>
    /// <exception cref="ArgumentNullException">Entity is null.</exception>
    /// <exception cref="InvalidOperationException">When the entity is <see cref="IEntity.EntityState"/> <b>Detached</b>.</exception>
    /// <returns>
    /// Refetched entity, fetched fresh from the server.
    /// </returns>
    public object RefetchEntity(object entity, MergeStrategy mergeStrategy = MergeStrategy.OverwriteChanges) {
      var wrapper = this.Wrap(entity);
      if (wrapper.EntityState == EntityState.Detached)
        throw new InvalidOperationException("Detached objects cannot be Refetched");

      var entityKeys = EntityKeyList.FromEntity(entity);
      var results = RefetchEntities(entityKeys, mergeStrategy);
      return results.Cast<object>().FirstOrDefault();
    }

    /// <summary>
    /// Refetches a collection of entities.
    /// </summary>
    /// <param name="entities">The collection of entities to refetch.  May specify different entity types.</param>
    /// <param name="mergeStrategy"></param>
    /// <exception cref="ArgumentNullException">When collection is null.</exception>
    /// <returns></returns>
    public IEnumerable RefetchEntities(IEnumerable entities, MergeStrategy mergeStrategy = MergeStrategy.OverwriteChanges) {

      // Keys are grouped by the runtime type and then split into batches of
      // Options.RefetchEntitiesBatchSize. For example, 250 keys with a batch size of 100 give
      // three queries, of 100, 100 and 50.
      var groupedAspects = from w in EntityAspect.WrapAll(entities) group w by w.Entity.GetType();
      
      // group keys by type and partition where necessary
      var entityKeyGroups = from g in groupedAspects
        select (from w in g select w.EntityKey)
        into grp
        from pgrp in grp.Partition(Options.RefetchEntitiesBatchSize)
        select pgrp;
      return RefetchEntityKeyGroups(entityKeyGroups, mergeStrategy);
    }

    /// <summary>
    /// Refetches a collection of entities.
    /// </summary>
    /// <param name="entityKeys">The collection of entityKeys (for the same type) to refetch.</param>
    /// <param name="mergeStrategy"></param>
    /// <exception cref="ArgumentNullException">When collection is null.</exception>
    /// <exception cref="ArgumentException">When keyEnumerable is empty.</exception>
    /// <returns></returns>
    public IEnumerable RefetchEntities(EntityKeyList entityKeys, MergeStrategy mergeStrategy = MergeStrategy.OverwriteChanges) {

      var entityKeyGroups = entityKeys.Partition(Options.RefetchEntitiesBatchSize);
      return RefetchEntityKeyGroups(entityKeyGroups, mergeStrategy);
    }
    /// <summary>
    /// Refetches all entities of a specific <see cref="EntityState"/>.
    /// </summary>
    /// <param name="entityState">The <see cref="EntityState"/>.</param>
    /// <param name="mergeStrategy"></param>
    /// <returns></returns>
    /// <exception cref="InvalidOperationException">if specify <b>Detached</b>.</exception>
    public IEnumerable RefetchEntities(EntityState entityState, MergeStrategy mergeStrategy = MergeStrategy.OverwriteChanges) {
      // EntityState is a flags value, so a combined mask such as Added|Modified matches entities
      // in either state.
      var gKeys = this._entityCache.EntityGroups.Select(g => (g.LocalWrappers.Where(w => (w.EntityState & entityState) > 0)
              .Select(ew => ew.EntityKey))).SelectMany(g => g.Partition(Options.RefetchEntitiesBatchSize));
      var results = RefetchEntityKeyGroups(gKeys, mergeStrategy);
      return results;
    }
    /// <summary>
    /// One key query per nonempty group. Empty groups yield nothing. Each group holds keys of one
    /// entity type, because PrepareEntityKeyQuery uses the first key's type for the whole group.
    /// </summary>
    private List<Object> RefetchEntityKeyGroups(IEnumerable<IEnumerable<EntityKey>> entityKeyGroups, MergeStrategy mergeStrategy) {
      var finalResults = entityKeyGroups.SelectMany(entityKeys => {
        if (entityKeys.Any()) {
          var query = PrepareEntityKeyQuery(entityKeys.First().EntityType, entityKeys, mergeStrategy);
          var results = (IEnumerable)this.ExecuteQuery(query);
          this.RemoveMissingEntities(mergeStrategy, entityKeys, results);
          return results.Cast<Object>();
        } else {
          return Enumerable.Empty<Object>();
        }
      });
      return finalResults.ToList();
    }

    /// <summary>
    /// Refetches a specific entity. (asynchronously)
    /// </summary>
    /// <param name="entity">The entity to refetch.</param>
    /// <param name="mergeStrategy"></param>
    /// <param name="userCallback"></param>
    /// <param name="userState"></param>
    /// <returns></returns>
    public EntityRefetchOperation RefetchEntityAsync(object entity, MergeStrategy mergeStrategy = MergeStrategy.OverwriteChanges, Action<EntityRefetchOperation> userCallback = null, object userState = null) {
      var wrapper = this.Wrap(entity);
      if (wrapper.EntityState == EntityState.Detached)
        throw new InvalidOperationException("Detached objects cannot be Refetched");
      var entityKeys = EntityKeyList.FromEntity(entity);
      var op = this.RefetchEntitiesAsync(entityKeys, mergeStrategy, userCallback, userState);
      return op;
    }
    /// <summary>
    /// Refetches a collection of entities.(asynchronously)
    /// </summary>
    /// <param name="entityKeys"></param>
    /// <param name="mergeStrategy"></param>
    /// <param name="userCallback"></param>
    /// <param name="userState"></param>
    /// <returns></returns>
    public EntityRefetchOperation RefetchEntitiesAsync(EntityKeyList entityKeys, MergeStrategy mergeStrategy = MergeStrategy.OverwriteChanges, Action<EntityRefetchOperation> userCallback = null, object userState = null) {
      var entityKeyGroups = entityKeys.Partition(Options.RefetchEntitiesBatchSize);
      return RefetchEntityGroupsAsync(entityKeyGroups, mergeStrategy, userCallback, userState);
    }
    /// <summary>
    /// Refetches a collection of entities.(asynchronously)
    /// </summary>
    /// <param name="entities"></param>
    /// <param name="mergeStrategy"></param>
    /// <param name="userCallback"></param>
    /// <param name="userState"></param>
    /// <returns></returns>
    public EntityRefetchOperation RefetchEntitiesAsync(IEnumerable entities, MergeStrategy mergeStrategy = MergeStrategy.OverwriteChanges,
        Action<EntityRefetchOperation> userCallback = null, object userState = null) {
      var groupedAspects = from w in EntityAspect.WrapAll(entities) group w by w.Entity.GetType();
      var entityKeyGroups = from g in groupedAspects
                            select (from w in g select w.EntityKey) into grp
                            from pgrp in grp.Partition(Options.RefetchEntitiesBatchSize)
                            select pgrp;
      return RefetchEntityGroupsAsync(entityKeyGroups, mergeStrategy, userCallback, userState);
    }
    /// <summary>
    /// Refetches all entities of a specific <see cref="EntityState"/>. (asynchronously)
    /// </summary>
    /// <param name="entityState">The <see cref="EntityState"/>.</param>
    /// <param name="mergeStrategy"></param>
    /// <param name="userCallback"></param>
    /// <param name="userState"></param>
    /// <returns></returns>
    /// <exception cref="InvalidOperationException">if specify <b>Detached</b>.</exception>
    public EntityRefetchOperation RefetchEntitiesAsync(EntityState entityState, MergeStrategy mergeStrategy = MergeStrategy.OverwriteChanges,
        Action<EntityRefetchOperation> userCallback = null, object userState = null) {
      var gKeys = this._entityCache.EntityGroups.Select(g => (g.LocalWrappers.Where(w => (w.EntityState & entityState) > 0)
              .Select(ew => ew.EntityKey))).SelectMany(g => g.Partition(Options.RefetchEntitiesBatchSize));
      var op = RefetchEntityGroupsAsync(gKeys, mergeStrategy, userCallback, userState);
      return op;
    }
    private EntityRefetchOperation RefetchEntityGroupsAsync(IEnumerable<IEnumerable<EntityKey>> entityKeyGroups, MergeStrategy mergeStrategy,
      Action<EntityRefetchOperation> userCallback, object userState) {
      var refetchOp = new EntityRefetchOperation(entityKeyGroups, userState, userCallback);
      // The completion collects results and changed entities from every batch query, and only then
      // marks the refetch completed.
      Coroutine.StartParallel(() => RefetchEntityGroupsCoroutine(entityKeyGroups, mergeStrategy, userState), op2 => {
        var queryOps = op2.NotificationItems.OfType<EntityQueryOperation>().ToList();
        var finalResults = queryOps.SelectMany(op => op.Results.Cast<Object>());
        refetchOp.Results = finalResults;
        var changedEntities =queryOps.SelectMany(op => op.ChangedEntities).ToList();
        refetchOp.ChangedEntities = changedEntities;
        refetchOp.TypedEventArgs.IsCompleted = true;
        refetchOp.OnCompleted();
      });
      return refetchOp;
    }
    /// <summary>
    /// Yields one async query per nonempty batch, and StartParallel runs them together. With a user
    /// state, each query gets a distinct state such as "x_0", "x_1", so that CancelAsync with the
    /// original state object does not match the batches.
    /// </summary>
    private IEnumerable<INotifyCompleted> RefetchEntityGroupsCoroutine(IEnumerable<IEnumerable<EntityKey>> entityKeyGroups, MergeStrategy mergeStrategy, object userState) {
      var groupNumber = 0;
      foreach (var entityKeys in entityKeyGroups) {
        if (entityKeys.Any()) {
          var groupKeys = entityKeys;
          var query = PrepareEntityKeyQuery(groupKeys.First().EntityType, groupKeys, mergeStrategy);
          string qUserState = (userState != null) 
            ? userState.ToString() + "_" + (groupNumber++).ToString()
            : null;
          yield return this.ExecuteQueryAsync(query, (qop) => {
            this.RemoveMissingEntities(mergeStrategy, groupKeys, qop.Results);
          }, qUserState);
        }
      }
    }
    private IEntityQuery PrepareEntityKeyQuery(Type entityType, IEnumerable<EntityKey> entityKeys, MergeStrategy mergeStrategy) {
        var metadata = MetadataStore.GetEntityMetadata(entityType);
        if (!metadata.CanQueryByEntityKey)
          throw new NotImplementedException("Refetch does not currently support this type:" + entityType.FullName);

        var query = new EntityKeyQuery(entityType, entityKeys);
        // The query goes to the data source first and then applies the cache, using the caller's
        // merge strategy.
        query.QueryStrategy = new QueryStrategy(FetchStrategy.DataSourceThenCache, mergeStrategy);
        return query;
    }
    /// <summary>
    /// Only with OverwriteChanges: keys that were requested but not returned by the server are
    /// treated as deleted at the source, and their cached entities, including ones marked deleted,
    /// are removed. Other merge strategies keep them.
    /// </summary>
    private void RemoveMissingEntities(MergeStrategy mergeStrategy, IEnumerable<EntityKey> entityKeys, IEnumerable fetchedEntities) {
      if (mergeStrategy != MergeStrategy.OverwriteChanges) return;
      var fetchedEntityKeys = EntityAspect.WrapAll(fetchedEntities).Select(ew => ew.EntityKey);
      var diffEntityKeys = entityKeys.Distinct().ToHashSet().Except(fetchedEntityKeys);
      if (diffEntityKeys.Any()) {
        IEnumerable<Object> entitiesToRemove = from k in diffEntityKeys
                                               select this.FindEntity(k, true)
                                               into e
                                               where e != null
                                               select e;
        entitiesToRemove.ForEach(e => this.RemoveEntity(e));
      }
    }
    IAsyncResult IEntityManagerAsync.BeginRefetchEntities(EntityKeyList entityKeys, MergeStrategy mergeStrategy, AsyncCallback asyncCallback, object userState) {
      var query = this.PrepareEntityKeyQuery(entityKeys.EntityType, entityKeys, mergeStrategy);
      return ((IEntityManagerAsync)this).BeginExecuteQuery(query, asyncCallback, userState);
    }
    void IEntityManagerAsync.EndRefetchEntities(IAsyncResult result) {
      ((IEntityManagerAsync)this).EndExecuteQuery(result);
    }

    #region Entity creation and attach methods
    /// <summary>
    /// Creates a new entity.  The resulting entity is NOT attached to this <see cref="EntityManager"/>.  To attach
    /// this entity to a <see cref="EntityManager"/> you may use the <see cref="AddEntity"/> method or you may assign it as
    /// a value of a 'related' <b>Link</b> that's already assoicated with this <see cref="EntityManager"/> - inside of
    /// which this <see cref="EntityAttach"/> will automatically occur.
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <returns></returns>
    public T CreateEntity<T>() where T : class {
      return (T) this.CreateEntity(typeof (T), null);
    }

    /// <summary>
    /// Creates a new entity.  The resulting entity is NOT attached to this <see cref="EntityManager"/>.  To attach
    /// this entity to a <see cref="EntityManager"/> you may use the <see cref="AddEntity"/> method or you may assign it as
    /// a value of a 'related' <b>Link</b> that's already assoicated with this <see cref="EntityManager"/> - inside of
    /// which this <see cref="EntityAttach"/> will automatically occur.
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <param name="entitySetName"></param>
    /// <returns></returns>
    public T CreateEntity<T>(string entitySetName) where T : class {
      return (T) this.CreateEntity(typeof (T), entitySetName);
    }

    /// <summary>
    /// Creates a new entity.  The resulting entity is NOT attached to this <see cref="EntityManager"/>.  To attach
    /// this entity to a <see cref="EntityManager"/> you may use the <see cref="AddEntity"/> method or you may assign it as
    /// a value of a 'related' <b>Link</b> that's already assoicated with this <see cref="EntityManager"/> - inside of
    /// which this <see cref="EntityAttach"/> will automatically occur.
    /// </summary>
    /// <param name="entityType"></param>
    /// <returns></returns>
    public object CreateEntity(Type entityType) {
      return this.CreateEntity(entityType, null);
    }

    /// <summary>
    /// Creates a new entity.  The resulting entity is NOT attached to this <see cref="EntityManager"/>.  To attach
    /// this entity to a <see cref="EntityManager"/> you may use the <see cref="AddEntity"/> method or you may assign it as
    /// a value of a 'related' <b>Link</b> that's already assoicated with this <see cref="EntityManager"/> - inside of
    /// which this <see cref="EntityAttach"/> will automatically occur.
    /// </summary>
    /// <param name="entityType"></param>
    /// <param name="entitySetName"></param>
    /// <returns></returns>
    public object CreateEntity(Type entityType, string entitySetName) {
      var eg = GetEntityGroup(entityType);
      var wrapper = eg.NewEntityWrapper();
      if (string.IsNullOrEmpty(entitySetName)) {
        wrapper.EntitySetName = eg.DefaultEntitySetName;
      } else {
        wrapper.EntitySetName = entitySetName;
      }
      return wrapper.Entity;
    }

    /// <summary>
    /// Marks the specified entity as having been 'added'.
    /// At the time of the next call to <see cref="EntityManager"/>'s <see cref="SaveChanges"/> this entity will be added to the external
    /// datasource.
    /// </summary>
    /// <param name="entity">The <see cref="IEntity"/> to be marked for addition.</param>
    public void AddEntity(object entity) {
      this.AttachEntity(entity, EntityState.Added);
    }

    /// <summary>
    /// Marks the specified entities as having been 'added' to the EntityManager.
    /// </summary>
    /// <param name="entities">The entities to be marked for addition.</param>
    public void AddEntities(IEnumerable entities) {
      this.AttachEntities(entities, EntityState.Added);
    }

    /// <summary>
    /// Attaches an entity and, by recursion, every entity it references. When the entity is already
    /// attached to this manager, nothing is done, which also stops the recursion on cycles in the
    /// graph.
    /// </summary>
    internal void AttachEntityAspect(EntityAspect aspect, EntityState entityState) {
      if (this.PrepareEntityForAttach(aspect)) return;

      // with new PKs we do this here because we want them to have tempIds assigned 
      // before processing any of the children
      if (entityState == EntityState.Added) {
        // Temp keys are assigned before the entity joins its group and before children are
        // attached, so that a child's foreign key fixup sees the parent's temp key rather than a
        // default value.
        this.UpdatePkIfNeeded(aspect);
      }
      aspect.EntityGroup.AddAttachedEntity(aspect, entityState);

      AddOrAttachRelatedEntities(aspect, entityState);
      // References are fixed up last, once every related entity is in the cache.
      aspect.FixupReferences();
    }

    /// <summary>
    /// Marks the specified entity's as having been removed from the EntityManager.
    /// </summary>
    /// <param name="entity">The entity to be marked for removal.</param>
    /// <param name="clearQueryCache">Whether to clear the query cache.  By default this parameter is set to true
    /// if the <see cref="EntityAspect.EntityState"/> of the entity is either Unchanged, Modified or Deleted, else it is
    /// set to false.</param>
    public void RemoveEntity (object entity, bool? clearQueryCache = null) {
      var wrapper = Wrap(entity);
      RemoveEntityWrapper(wrapper);
      // The state is read after removal. Whether that state still carries the Added flag depends
      // on RemoveEntityWrapper, so the default choice follows the entity's state after it was
      // removed.
      bool newValue = clearQueryCache ?? !EntityStateFns.IsAdded(wrapper.EntityState);
      if (newValue) {
        QueryCache.Clear();
      }
    }

    /// <summary>
    /// Marks the specified entities as having been removed from the EntityManager.
    /// </summary>
    /// <param name="entities">An IEnumerable of entities to be marked for removal.</param>
    /// <param name="clearQueryCache">Whether to clear the query cache.  By default this parameter is set to true
    /// if <b>ALL</b> of the specified entities' <see cref="EntityAspect.EntityState"/> is  Unchanged, Modified or Deleted, else it is
    /// set to false.</param>
    public void RemoveEntities (IEnumerable entities, bool? clearQueryCache = null) {
      RemoveEntityWrappers(EntityAspect.WrapAll(entities).ToList(), clearQueryCache);
    }

    /// <summary>
    /// Marks all entities of a specified Type and <see cref="EntityState"/> as having been removed from the EntityManager.
    /// </summary>
    /// <param name="entityType">All entities of this type will be marked for removal.</param>
    /// <param name="entityState">Only entities of the specified <see cref="EntityState"/> will be marked for removal.</param>
    /// <param name="clearQueryCache">Whether to clear the query cache.  By default this parameter is set to true
    /// if the specifed <see cref="EntityAspect.EntityState"/> entityState is  not Added, else it is set to false.</param>
    public void RemoveEntities (Type entityType, EntityState entityState, bool? clearQueryCache = null) {
      var eg = GetEntityGroup(entityType);
      var wrappers = eg.LocalWrappers.Where(ew => (ew.EntityState & entityState) > 0).ToList();
      RemoveEntityWrappers(wrappers, clearQueryCache ?? (entityState != EntityState.Added));
    }

    /// <summary>
    /// Marks all entities of a specified <see cref="EntityState"/> as having been removed from the EntityManager.
    /// </summary>
    /// <param name="entityState">Only entities of the specified <see cref="EntityState"/> will be marked for removal.</param>
    /// <param name="clearQueryCache">Whether to clear the query cache.  By default this parameter is set to true
    /// if the specified <see cref="EntityAspect.EntityState"/> entityState is  not Added, else it is set to false.</param>
    public void RemoveEntities (EntityState entityState, bool? clearQueryCache = null) {
      var wrappers = this._entityCache.EntityGroups.SelectMany(t => t.LocalWrappers)
        .Where(r => (r.EntityState & entityState) > 0).ToList();
      RemoveEntityWrappers(wrappers, clearQueryCache);
    }

    /// <summary>
    /// With no explicit flag, the query cache is cleared unless every removed entity was Added.
    /// Removing entities that exist in the data source means cached queries no longer match the
    /// cache contents. With an empty list, All is true, so the cache is kept.
    /// </summary>
    private void RemoveEntityWrappers (List<EntityAspect> wrappers, bool? clearQueryCache = null) {
      var clear = clearQueryCache ?? !wrappers.All(e => (e.EntityState & EntityState.Added) > 0);
      wrappers.ForEach(ew => RemoveEntityWrapper(ew));
      if (clear) {
        QueryCache.Clear();
      }
    }

    /// <summary>
    /// The unresolved-parent map is updated while the entity is still in its group. Related
    /// entities are detached before the reference manager is cleared.
    /// </summary>
    private static void RemoveEntityWrapper (EntityAspect wrapper) {
      wrapper.UpdateUnresolvedParentMapAfterDeleteOrRemove();
      wrapper.EntityGroup.RemoveEntity(wrapper);
      wrapper.DetachRelatedEntities();
      wrapper.ClearReferenceManager();
    }    

    /// <summary>
    /// Attaches an entity to the EntityManager.
    /// </summary>
    /// <param name="entity">The entity to attach.</param>
    /// <param name="entityState">Unchanged, Added or Modified</param>
    public void AttachEntity(object entity,  EntityState entityState = EntityState.Unchanged) {
      switch (entityState) {
        case EntityState.Unchanged:
        case EntityState.Added:
        case EntityState.Modified:
          break;
        default:
          throw new ArgumentException("The AttachEntity method only supports an 'entityState' parameter value of Added, Modified or Unchanged.");
      }

      this.AttachEntityAspect(EntityAspect.Wrap(entity), entityState);
    }
    /// <summary>
    /// Attaches entities to the EntityManager
    /// </summary>
    /// <param name="entities">The entities to attach.</param>
    /// <param name="entityState">Unchanged, Added or Modified</param>
    public void AttachEntities(IEnumerable entities, EntityState entityState = EntityState.Unchanged) {
      if (entityState == EntityState.Unchanged || entityState == EntityState.Added || entityState == EntityState.Modified) {
        var wrappers = EntityAspect.WrapAll(entities).ToList();
        wrappers.ForEach(w => this.AttachEntityAspect(w, entityState));
      } else {
        throw new ArgumentException("The AttachEntity method only supports an 'entityState' parameter value of Added, Modified or Unchanged.");
      }

    }

    /// <summary>
    /// Returns true only when the entity is already attached to this manager. An entity still
    /// attached to another manager is rejected. A detached entity may move to this manager's group,
    /// but not when it carries a temp key issued by another manager, because that key would not be
    /// known to this manager's generators.
    /// </summary>
    private bool PrepareEntityForAttach(EntityAspect wrapper) {
      var eg = GetEntityGroup(wrapper.Entity.GetType());
      
      if (wrapper.InternalEntityManager == null) {
        wrapper.EntityGroup = eg;
      } else if (EntityStateFns.IsDetached(wrapper.EntityState)) {
        if(wrapper.EntityGroup != eg) {
          if (wrapper.HasTemporaryEntityKey) {
            throw new Exception(
              "This entity already belongs to or was previously associated with another EntityManager and has a temporary key defined by that EntityManager");
          }
          wrapper.EntityGroup = eg;
        }
      } else {
        if (wrapper.InternalEntityManager != this) {
          throw new ArgumentException("This entity already belongs to another EntityManager");
        } else {
          // attempt to attach an already attached entity
          return true;
        }
      }
      // An entity without an entity set name gets its group's default one.
      if (String.IsNullOrEmpty(wrapper.EntitySetName)) {
        wrapper.EntitySetName = wrapper.EntityGroup.DefaultEntitySetName;
      }
      return false;
    }

    private void AddOrAttachRelatedEntities(EntityAspect wrapper, EntityState entityState) {
      var relatedWrappers = wrapper.ReferenceManager.InternalReferences
        .Where(r => !r.IsEmpty).SelectMany(r => EntityAspect.WrapAll(r.Values));
      relatedWrappers.ForEach(w => AttachEntityAspect(w, entityState));
    }
    #endregion

    #region Connect and session methods
    /// <summary>
    /// Returns whether this instance is connected to an <see cref="EntityServer"/>.
    /// </summary>
    public bool IsConnected {
      get { return _connectionState == ConnectionState.Connected; }
    }

    internal bool IsConnectedOrPending {
      get { return _connectionState == ConnectionState.Connected || _connectionState == ConnectionState.Pending; }
    }

    /// <summary>
    /// Explicitly connects to the application server. Does nothing if already connected.
    /// </summary>
    public void Connect() {
      // Only proxies need to connect. A non-proxy server is just marked connected.
      if (IsConnected) {
        return;
      }
      try {
        if (EntityServer is EntityServerProxy) {
          ((EntityServerProxy)EntityServer).Connect(ConnectAction.All);
        }
        _connectionState = ConnectionState.Connected;
      } catch (Exception ex) {
        this.HandleEntityServerException(ex, true, PersistenceOperation.Connect);
      }
    }

    private void ConnectImplicit() {
      // At design time no connection is attempted, so designers do not contact a server.
      if (FensaFenConfig.DesignTimeExecution) {
        return;
      }
      this.Connect();
    }
    /// <summary>
    /// Explicitly connects to the application server. Does nothing if already connected.
    /// </summary>
    public BaseOperation ConnectAsync() {
      return this.ConnectAsync(null, null);
    }
    /// <summary>
    /// Explicitly connects to the application server. Does nothing if already connected.
    /// </summary>
    public BaseOperation ConnectAsync(Action<BaseOperation> userCallback, object userState = null) {
      var op = new BaseOperation(userState, userCallback);
      var processor = new AsyncProcessor<BaseOperation>(op, this.AsyncOpManager);
      ConnectCoreAsync(processor);
      return op;
    }
    /// <summary>
    /// Asynchronous version of Connect
    /// </summary>
    /// <param name="callback"></param>
    /// <param name="userState"></param>
    /// <returns></returns>
    IAsyncResult IEntityManagerAsync.BeginConnect(AsyncCallback callback, object userState) {
      var op = new BaseOperation(userState, null);
      var processor = new AsyncProcessor<BaseOperation>(op, callback, op.UserState, this.AsyncOpManager);
      ConnectCoreAsync(processor);
      return processor.AsyncResult;
    }
    void IEntityManagerAsync.EndConnect(IAsyncResult asyncResult) {
      AsyncResult aResult = (AsyncResult)asyncResult;
      var op = aResult.End();
    }

    /// <summary>
    /// The connect is split into three phases on the proxy (PreAction, AsyncAction, PostAction).
    /// The state is set to Pending before anything else so that requests made in the meantime are
    /// queued by DoAsyncAction instead of being sent.
    /// </summary>
    private void ConnectCoreAsync(AsyncProcessor<BaseOperation> processor) {
      _connectionState = ConnectionState.Pending;
      processor.PreAction = op => {
        try {
          ((EntityServerProxy)EntityServer).Connect(ConnectAction.PreAction);
          // If the PreAction phase alone left the manager connected, the operation is reported as
          // having completed synchronously.
          op.AsyncArgs.CompletedSynchronously = this.IsConnected;
        } catch (Exception ex) {
          _connectionState = ConnectionState.Disconnected;
          op.AsyncArgs.WorkState.Error = ex;
        }
        return op;
      };
      processor.AsyncAction = op => {
        // Skips the network phase when PreAction already recorded an error, so that the error
        // reaches PostAction unchanged.
        if (op.AsyncArgs.WorkState.Error == null) {
          ((EntityServerProxy)EntityServer).Connect(ConnectAction.AsyncAction);
        }
        return op;
      };
      processor.PostAction = op => {
        // The completion handler is attached only in PostAction, so it fires for this operation
        // alone and is what releases the queued requests.
        processor.Args.Completed += this.AsyncConnection_Completed;
        if (op.Error == null && op.AsyncArgs.WorkState.Error == null) {
          try {
            ((EntityServerProxy)EntityServer).Connect(ConnectAction.PostAction);
            // Connected is set only after every phase succeeded. On failure the state moves to
            // Disconnected, or to ConnectionError if the error handler below reclassifies it.
            _connectionState = ConnectionState.Connected;
          } catch (Exception ex) {
            op.AsyncArgs.WorkState.Error = ex;
          }
        }
        if (op.Error != null) {
          _connectionState = ConnectionState.Disconnected;
          this.HandleEntityServerException(op, true, PersistenceOperation.Connect);
        }
        return op;
      };
      processor.Execute();
    }

    /// <summary>
    /// Runs once the async connect finishes. Every queued action runs in FIFO order while the
    /// request lock is held; an unhandled connect error is rethrown after the queue is drained.
    /// </summary>
    private void AsyncConnection_Completed(object sender, AsyncEventArgs e) {
      Action action;
      lock (_requestLock) {
        // The actions run while the lock is held, so an action that calls AddToRequestQueue from
        // another thread blocks until the whole queue has drained.
        while (_requestQueue.Count > 0) {
          action = _requestQueue.Dequeue();
          action();
        }
      }
      if (e.HasError && !e.IsErrorHandled) {
        throw e.Error;
      }
    }

    /// <summary>
    /// Checking the state and enqueueing happen under the same lock that AsyncConnection_Completed
    /// uses to drain the queue. An action is therefore either queued before the drain or sees a
    /// non-Pending state; it cannot slip in between and be lost. Returns false when the state is no
    /// longer Pending, so the caller can run the action itself.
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
    /// While a ConnectAsync is in flight (state Pending), actions are queued rather than run. They
    /// are replayed in order when the connection completes, so a query issued straight after
    /// ConnectAsync is not sent over a half-open channel. In every other state the action runs at
    /// once on the calling thread.
    /// </summary>
    private void DoAsyncAction(Action action) {
      if (_connectionState == ConnectionState.Pending) {
        // If the state left Pending between the check above and the lock inside
        // AddToRequestQueue, the action is not queued and runs here instead.
        if (!AddToRequestQueue(action)) {
          action();
        }
      } else {
        action();
      }
    }
    /// <summary>
    /// Explicitly disconnects from the application server. Does nothing if already disconnected.
    /// </summary>
    public void Disconnect() {
      // The state is set before the proxy disconnects, so a failure inside the proxy still leaves
      // the manager marked as disconnected.
      _connectionState = ConnectionState.Disconnected;
      var proxy = _entityServerProxy as EntityServerProxy;
      if (proxy != null) {
        proxy.Disconnect();
      }
    }
    #endregion
    /// <summary>
    /// Executes a server method over the bos.
    /// </summary>
    /// <param name="serverMethod"></param>
    /// <param name="args"></param>
    /// <returns></returns>
    public object InvokeServerMethod(ServerMethodDelegate serverMethod, params object[] args) {
      // Only static methods are accepted, because just the declaring type and method name are sent
      // to the server.
      if (serverMethod.Target != null) {
        throw new InvalidOperationException("The ServerMethodDelegate may only refer to static (C#) or shared (VB) methods.  It cannot refer to instance methods.");
      }
      var declaringType = serverMethod.Method.DeclaringType;
      var methodName = serverMethod.Method.Name;
      return InvokeServerMethodCore(declaringType.AssemblyQualifiedName, methodName, args);
    }
    /// <summary>
    /// Executes a server method over the bos.
    /// </summary>
    /// <param name="fullTypeName"></param>
    /// <param name="methodName"></param>
    /// <param name="args"></param>
    /// <returns></returns>
    public object InvokeServerMethod(string fullTypeName, string methodName, params object[] args) {
      return InvokeServerMethodCore(fullTypeName, methodName, args);
    }
    
    /// <summary>
    /// Executes an Asynchronously server method over the bos.
    /// </summary>
    /// <param name="serverMethod"></param>
    /// <param name="args"></param>
    /// <returns></returns>
    public InvokeServerMethodOperation InvokeServerMethodAsync(ServerMethodDelegate serverMethod, params object[] args) {
      if (serverMethod.Target != null) {
        throw new InvalidOperationException("The ServerMethodDelegate may only refer to static (C#) or shared (VB) methods.  It cannot refer to instance methods.");
      }
      var declaringType = serverMethod.Method.DeclaringType;
      var methodName = serverMethod.Method.Name;
      var op = new InvokeServerMethodOperation(declaringType.AssemblyQualifiedName, methodName, null, null, args);
      var processor = new AsyncProcessor<InvokeServerMethodOperation>(op, AsyncOpManager);
      InvokeServerMethodAsyncCore(processor);
      return op;
    }
    /// <summary>
    /// Executes an Asynchronously server method over the bos.
    /// </summary>
    /// <param name="serverMethod"></param>
    /// <param name="userCallback"></param>
    /// <param name="userState"></param>
    /// <param name="args"></param>
    /// <returns></returns>
    public InvokeServerMethodOperation InvokeServerMethodAsync(ServerMethodDelegate serverMethod, Action<InvokeServerMethodOperation> userCallback, object userState, params object[] args) {
      if (serverMethod.Target != null) {
        throw new InvalidOperationException("The ServerMethodDelegate may only refer to static (C#) or shared (VB) methods.  It cannot refer to instance methods.");
      }

      var declaringType = serverMethod.Method.DeclaringType;
      var methodName = serverMethod.Method.Name;

      var op = new InvokeServerMethodOperation(declaringType.AssemblyQualifiedName, methodName, userState, userCallback, args);
      var processor = new AsyncProcessor<InvokeServerMethodOperation>(op, AsyncOpManager);
      InvokeServerMethodAsyncCore(processor);
      return op;
    }
    /// <summary>
    /// Executes an Asynchronously server method over the bos.
    /// </summary>
    /// <param name="fullTypeName"></param>
    /// <param name="methodName"></param>
    /// <param name="userCallback"></param>
    /// <param name="userState"></param>
    /// <param name="userArguments"></param>
    /// <returns></returns>
    public InvokeServerMethodOperation InvokeServerMethodAsync(string fullTypeName, string methodName, Action<InvokeServerMethodOperation> userCallback, object userState, params object[] userArguments) {
      var op = new InvokeServerMethodOperation(fullTypeName, methodName, userState, userCallback, userArguments);
      var processor = new AsyncProcessor<InvokeServerMethodOperation>(op, this.AsyncOpManager);
      InvokeServerMethodAsyncCore(processor);
      return op;
    }

    IAsyncResult IEntityManagerAsync.BeginInvokeServerMethod(string fullTypeName, string methodName, AsyncCallback callback, object userState, params object[] userArguments) {
      var op = new InvokeServerMethodOperation(fullTypeName, methodName, userState, null, userArguments);
      var processor = new AsyncProcessor<InvokeServerMethodOperation>(op, callback, op.UserState, this.AsyncOpManager);
      InvokeServerMethodAsyncCore(processor);
      return processor.AsyncResult;
    }
    object IEntityManagerAsync.EndInvokeServerMethod(IAsyncResult asyncResult) {
      AsyncResult aResult = (AsyncResult) asyncResult;
      var op = aResult.End();
      return (op.AsyncArgs as InvokeServerMethodEventArgs).Result;
    }

    #region Server event callback methods


    /// <summary>
    /// Registers a callback to the server for determination by a server delegate.
    /// </summary>
    /// <param name="serverDelegate">The <see cref="RegisterCallback(string,string,Action{SubscriptionOperation},object,object[])"/> executed on the server.</param>
    /// <param name="callback">The <see cref="Action{SubscriptionOperation}"/> that is executing on the client.</param>
    /// <param name="userToken">The unique userToken that identifies the callback.</param>
    /// <param name="clientArgs">Args to send to the client when <b>ClientNotify</b> is executed on the server.</param>
    public void RegisterCallback(ServerNotifyDelegate serverDelegate, Action<SubscriptionOperation> callback, 
        object userToken, params object[] clientArgs) {
      if (serverDelegate.Target != null) {
        throw new InvalidOperationException("The ServerNotifyDelegate may only refer to static (C#) or shared (VB) methods.  It cannot refer to instance methods.");
      }
      var serviceType = serverDelegate.Method.DeclaringType;
      var serviceMethodName = serverDelegate.Method.Name;
      RegisterCallback(serviceType.AssemblyQualifiedName, serviceMethodName, callback, userToken, clientArgs);
    }
    /// <summary>
    /// Registers a callback to the server for determination by a server delegate.
    /// </summary>
    /// <param name="serviceTypeName">An assembly qualified type name i.e. "Demo.Samples.EmployeeService,  Entities"</param>
    /// <param name="serviceMethodName">"TestSubscribe"</param>
    /// <param name="callback">The <see cref="Action{SubscriptionOperation}"/> that is executing on the client.</param>
    /// <param name="userToken">The unique userToken that identifies the callback.</param>
    /// <param name="clientArgs">Args to send to the client when <b>ClientNotify</b> is executed on the server.</param>
    public void RegisterCallback(string serviceTypeName, string serviceMethodName, Action<SubscriptionOperation> callback,
        object userToken, params object[] clientArgs) {
      if (callback == null)
        throw new ArgumentNullException("callback", "A callback operation is required.");
      if (!IsAssemblyQualifiedTypeName(serviceTypeName)) {
        throw new ArgumentException("Type name must be an assembly qualified type name.  e.g. 'Demo.Entities.Employee, Demo.Entities'");
      }
      EntityServerProxy server = this.EntityServer as EntityServerProxy;
      if (server == null) {
        throw new NotSupportedException("RegisterCallback cannot be called from server code");
      }
      // When the caller supplies no token, a new Guid is generated. The caller never sees it, so
      // such a callback cannot later be cancelled by token.
      if  (userToken == null) {
        userToken = Guid.NewGuid();
      }
      var workState = new SubscribeWorkState(this, serviceTypeName, serviceMethodName, callback, userToken, clientArgs);
      // A local service registers synchronously and needs a session first. A distributed service
      // goes through the async pipeline, which logs in implicitly.
      if (!this.UsesDistributedEntityService) {
        this.CheckLogin(true);
        server.RegisterCallback(_sessionBundle, workState);
      } else {
        var _op = new RegisterCallbackOperation(workState);
        var processor = new AsyncProcessor<RegisterCallbackOperation>(_op, this.AsyncOpManager);
        RegisterCallbackAsyncCore(processor);
      }
    }

    /// <summary>
    /// Registration errors are stored on the operation, and PostAction passes them to the client
    /// callback as a SubscriptionOperation, because there is no other completion path for the
    /// caller.
    /// </summary>
    private void RegisterCallbackAsyncCore(AsyncProcessor<RegisterCallbackOperation> processor) {
        processor.PreAction = op => {
          EntityServerProxy server = this.EntityServer as EntityServerProxy;
          try {
            server.InitializeCallbackManager();
          } catch (Exception ex){
            op.AsyncArgs.Error = this.PrepareEntityServerException(ex, PersistenceOperation.Other);
            op.AsyncArgs.Cancelled = true;
          }
          return op;
        };
        processor.AsyncAction = op => {
          try {
            EntityServerProxy server = this.EntityServer as EntityServerProxy;
            server.RegisterCallback(_sessionBundle, op.Workstate);
          } catch (Exception ex) {
            op.AsyncArgs.WorkState.Error = this.PrepareEntityServerException(ex, PersistenceOperation.Other);
          }
          return op;
        };
        processor.PostAction = op => {
          if (op.Error != null) { //registration error like method is null
            op.Workstate.ClientAction.Invoke(new SubscriptionOperation(op.UserState, op.Error));
          }
          return op;
        };
 
        this.DoAsyncRequest(processor);
    }

    /// <summary>
    /// Cancel a subscribed server callback.
    /// </summary>
    /// <param name="userToken">The user token specified on a previous <see cref="RegisterCallback(string,string,Action{SubscriptionOperation},object,object[])"/>call.</param>
    public void CancelCallback(object userToken) {
      if (userToken == null) {
        throw new ArgumentNullException("userToken", "A userToken is required");
      }
      EntityServerProxy server = this.EntityServer as EntityServerProxy;
      if (server == null) {
        throw new NotSupportedException("CancelCallback cannot be called from server code");
      }
      var workState = new UnsubscribeWorkState(userToken);

      if (!this.UsesDistributedEntityService) {
        server.CancelCallback(workState);
      } else {
        var _op = new CancelCallbackOperation(workState);
        var processor = new AsyncProcessor<CancelCallbackOperation>(_op, this.AsyncOpManager);
        CancelCallbackAsyncCore(processor);
      }
    }

    private void CancelCallbackAsyncCore(AsyncProcessor<CancelCallbackOperation> processor) {
      processor.AsyncAction = op => {
        try {
            EntityServerProxy server = this.EntityServer as EntityServerProxy;
            server.CancelCallback(op.Workstate);
        } catch (Exception ex) {
          op.AsyncArgs.WorkState.Error = this.PrepareEntityServerException(ex, PersistenceOperation.Other);
        }
        return op;
      };
      processor.Execute();
    }



    #endregion
    #region Properties not otherwise mentioned

    /// <summary>
    /// Any object allows associating with an EntityManager.  This is usually used 
    /// in advanced data binding scenarios.
    /// </summary>
    public object Tag { get; set; }

    /// <summary>
    /// For use in a thread-safe way on multiple cuncurrent queries entity managers, this allows you to scope 
    /// the original EntityManager instance to be used for the thread on which the query is running,
    /// via setting this property to System.Threading.Thread.CurrentThread.ManagedThreadId
    /// (or just leave it null for any thread).
    /// Check this property in a breakpoint to make sure an EntityManager isn't being used on another thread.
    /// </summary>
    public Nullable<int> AuthorizedThreadId { get; set; }

    /// <summary>
    /// The <see cref="DataSourceResolver"/> of this EntityManager.
    /// </summary>
    public DataSourceResolver DataSourceResolver {
      get { return _dataSourceResolver; }
    }

    /// <summary>
    /// Current <see cref="MetadataStore"/>.
    /// </summary>
    public EntityMetadataStore MetadataStore {
      get {
          return EntityMetadataStore.Instance;
      }
    }
    internal bool IsExecutingCacheQuery {
      get;
      set;
    }
    internal bool IsLoadingEntity {
      get;
      set;
    }

    /// <summary>
    /// Whether this <see cref="EntityManager"/> is a client.  <see cref="EntityServer"/>s do NOT utilize DevForce <see cref="EntityManager"/>s.
    /// </summary>
    public bool IsClient {
      get { return _isClient; }
    }

    /// <summary>
    /// Current logged-in Principal (user). Null if not logged in.
    /// </summary>
    public IPrincipal Principal {
      get {
        if (_sessionBundle != null) {
          return _sessionBundle.Principal;
        } else {
          return null;
        }
      }
    }

    /// <summary>
    /// If this instance is Logged in, returns this instance's <see cref="SessionBundle.SessionKey"/>.  Otherwise returns Guid.Empty.
    /// </summary>
    public Guid SessionKey {
      get {
        if (_sessionBundle != null) {
          return _sessionBundle.SessionKey;
        }
        return Guid.Empty;
      }
    }

    /// <summary>
    /// Whether to use asychronous navigation on a single entity. This is not commonly used.
    /// </summary>
    public bool UseAsyncNavigation {
      get;
      set;
    }

    /// <summary>
    /// The <see cref="QueryCache"/> for this <see cref="EntityManager"/>. Never null.
    /// </summary>
    public QueryCache QueryCache { get { return _queryCache; } }

    /// <summary>
    /// The <see cref="CacheStateManager"/> for this <see cref="EntityManager"/>.  Never null.
    /// </summary>
    public CacheStateManager CacheStateManager {
      get {
        if (_cacheStateManager == null) {
          _cacheStateManager = new CacheStateManager(this);
        }
        return _cacheStateManager;
      }
    }

    internal AsyncOpManager AsyncOpManager {
      get {
        if (_asyncOpManager == null) {
          _asyncOpManager = new AsyncOpManager(this);
        }
        return _asyncOpManager;
      }
    }

    #endregion

    #region GetQuery and GenerateId
    /// <summary>
    /// Constructs an <see cref="EntityQuery{T}"/> on this <see cref="EntityManager"/> for entities of the specified type.
    /// When executed the new query will "find" all entities of the specifed type that are currently in the EntityManager
    /// and will also issue a query to the external datasource.
    /// </summary>
    /// <typeparam name="T">The type of entity to query for.</typeparam>
    /// <returns>The new EntityQuery</returns>
    public EntityQuery<T> GetQuery<T>() where T : class {
      return new EntityQuery<T>(null, this);
    }

    /// <summary>
    /// Constructs an <see cref="EntityQuery{T}"/> on this <see cref="EntityManager"/> for entities of the specified type.
    /// When executed  the new query will "find" all entities of the specifed type that are currently in the EntityManager
    /// and will also issue a query to the external datasource.
    /// </summary>
    /// <typeparam name="T">The type of entity to query for.</typeparam>
    /// <param name="entitySetName">The name of the <b>EntitySet</b> on which this query is executing.</param>
    /// <returns>The new EntityQuery</returns>
    public EntityQuery<T> GetQuery<T>(string entitySetName) where T : class {
      return new EntityQuery<T>(entitySetName, this);
    }

    /// <summary>
    /// Generate a new temporary <see cref="UniqueId"/> for a specific <see cref="object"/>
    /// and specific <see cref="DataEntityProperty"/> of that entity.
    /// When the entity is subsequently added or attached to an <see cref="EntityManager"/> this info
    /// will be used to track <b>temporary ids</b> against the external datasource to identify the
    /// appropriate real id.
    /// </summary>
    /// <param name="entity">Must already exist in DM.</param>
    /// <param name="entityProperty">Property must be a key on the entity.</param>
    /// <returns>The newly generated unique ID.</returns>
    public UniqueId GenerateId(object entity, DataEntityProperty entityProperty) {
      // The property's entity type must be the entity's type or one of its base types. A detached
      // entity's group is switched to this manager's group, so that the generator belongs to this
      // manager's data source.
      var wrapper = EntityAspect.Wrap(entity);

      var entityType = entity.GetType();

      if (!entityProperty.EntityType.IsAssignableFrom(entityType)) {
        var msg = string.Format("The EntityType '{0}' for Property '{1}' must be of EntityType '{2}' or one of its subtypes", entityProperty.EntityType,
          entityProperty.Name, entityType);
        throw new ArgumentException("pEntityProperty", msg);
      }

      if (wrapper.EntityGroup.EntityManager == null) {
        wrapper.EntityGroup = GetEntityGroup(entityType);
      }

      IIdGenerator idGenerator = this.DataSourceResolver.GetIdGenerator(entityType);
      if (idGenerator is NullIdGenerator) {
        string dataSourceKey = MetadataStore.GetEntityMetadata(entityType).DataSourceKeyName;
        throw new FensaFenException("Unable to locate a valid IdGenerator for: " + dataSourceKey);
      }
      object tempId = idGenerator.GetNextTempId(entityProperty);

      // The value is set with change notification, so bindings and key indexes see the new temp
      // key.
      wrapper.SetValueWithChangeNotification(entityProperty, tempId);
      var uniqueId = new UniqueId(entityProperty, tempId);
      // Detached entities are not tracked here. AttachEntityAspect tracks them through
      // UpdatePkIfNeeded when they are added.
      if (wrapper.EntityState != EntityState.Detached) {
        AddToTempIds(uniqueId);
      }

      return uniqueId;
    }


    #endregion

    #region Id fixup methods

    /// <summary>
    /// Force an immediate IdFixup.   
    /// This would occur automatically as part of a call to SaveChanges/SaveChangesAsync, whereever there is a
    /// temporary key.   This is useful when you want to get the actual, permanent key for a newly created item immediately,
    /// before saving changes -- perhaps for subsequent use as an FK.  <br/>
    /// At any time (immediately or later) you can set the state of an entity that is marked 
    /// as "Added" with a temp PK, to Detached - to remove it from this EntityManager.  <br/>
    /// Another way to accomplish this is supply an EntityManager to the CreateEntity method that 
    /// contains all of your master entities that will serve as FK values for the new entity.
    /// </summary>
    public BaseOperation ForceIdFixupAsync() {
      return this.ForceIdFixupAsync(null, null);
    }

    /// <summary>
    /// Force an IdFixup. (asynchronously)
    /// This would occur automatically as part of a call to SaveChanges/SaveChangesAsync, whereever there is a
    /// temporary key.   This is useful when you want to get the actual, permanent key for a newly created item immediately,
    /// before saving changes -- perhaps for subsequent use as an FK.  <br/>
    /// At any time (immediately or later) you can set the state of an entity that is marked 
    /// as "Added" with a temp PK, to Detached - to remove it from this EntityManager.  <br/>
    /// Another way to accomplish this is supply an EntityManager to the CreateEntity method that 
    /// contains all of your master entities that will serve as FK values for the new entity.
    /// </summary>
    public BaseOperation ForceIdFixupAsync(Action<BaseOperation> callback, object userState) {
      var op = new BaseOperation(userState, callback);
      var processor = new AsyncProcessor<BaseOperation>(op, this.AsyncOpManager);
      ForceIdFixupAsyncCore(processor);
      return op;
    }
    IAsyncResult IEntityManagerAsync.BeginForceIdFixup(AsyncCallback asyncCallback, object userState) {
      var op = new BaseOperation(userState, null);
      var processor = new AsyncProcessor<BaseOperation>(op, asyncCallback, op.UserState, this.AsyncOpManager);
      ForceIdFixupAsyncCore(processor);
      return processor.AsyncResult;
    }
    void IEntityManagerAsync.EndForceIdFixup(IAsyncResult result) {
      AsyncResult aResult = (AsyncResult)result;
      var op = aResult.End();
    }

    #endregion

    /// <summary>
    /// Imports the specified entities from one entityManager into this EntityManager.
    /// </summary>
    /// <param name="entities">The entities to be imported.</param>
    /// <param name="mergeStrategy">The <see cref="MergeStrategy"/>.</param>
    /// <returns>A dictionary that maps the source entites to the target. The target entities are always within this EntityManager. </returns>
    public Dictionary<EntityAspect,EntityAspect> ImportEntities (IEnumerable entities, MergeStrategy mergeStrategy) {
      // Entities are grouped by their source manager, because each group is merged through a
      // single EntityCacheState. Null or pending entities, and entities already in this manager,
      // are skipped.
      this.SafeThreadingCheck();
      
      var sourceEntityMgrMap = new Dictionary<EntityManager, List<EntityAspect>>();
      foreach (var wrapper in EntityAspect.WrapAll(entities)) {
        if (wrapper.IsNullOrPendingEntity) continue;
        if (wrapper.InternalEntityManager == this) continue;
        List<EntityAspect> list=null;
        if (wrapper.InternalEntityManager == null)
          throw new Exception("Only entities that are associated with an existing entityManager can be imported.");
        if (sourceEntityMgrMap.TryGetValue(wrapper.InternalEntityManager, out list)) {
          list.Add(wrapper);
        } else {
          list = new List<EntityAspect>();
          list.Add(wrapper);
          sourceEntityMgrMap.Add(wrapper.InternalEntityManager, list);
        }
      }
      var sourceTargetMap = new Dictionary<EntityAspect, EntityAspect>();
      foreach (var kvp in sourceEntityMgrMap) {
        // Keyed by EntityKey. Two source entities with the same key from one manager make
        // ToDictionary throw.
        var sourceMap = kvp.Value.ToDictionary(ea => ea.EntityKey);
        var cacheState = new EntityCacheState(kvp.Key, kvp.Value);
        var tuples = cacheState.Merge(this, new RestoreStrategy(false,false,mergeStrategy));
        tuples.ForEach(t => {
          var w1 = sourceMap[t.Item1];
          sourceTargetMap[w1] = t.Item2;
        });
      }
      return sourceTargetMap;
    }

    #region EntityGroup methods
    /// <summary>
    /// Returns all of the available <see cref="EntityGroup"/>s for this <see cref="EntityManager"/>.
    /// </summary>
    /// <returns></returns>
    public EntityGroup[] GetEntityGroups() {
      return this.EntityCache.EntityGroups.ToArray();
    }

    /// <summary>
    /// Returns whether a specified type is an entity type.
    /// </summary>
    /// <param name="type">The type to test.</param>
    /// <returns>Whether the specified type is an entity type.</returns>
    public bool IsEntityType (Type type) {
      if (typeof(IEntity).IsAssignableFrom(type)) {
        return true;
      }
      // Falls back from the IEntity interface to an existing group, then to metadata, so POCO
      // entities count as entity types.
      var eg = this.EntityCache.EntityGroups[type];
      if (eg != null) 
        return true;

      return EntityMetadata.IsEntityType(type);
    }

    /// <summary>
    /// Retrieve the <see cref="EntityGroup"/> for a specific type of entity from this <see cref="EntityManager"/>.
    /// The <see cref="EntityGroup"/> constructor is <b>marked internal</b> to discourage direct creation of this EntityGroup class, but it may be indirectly created via a query
    /// on an <see cref="EntityManager"/>.
    /// </summary>
    /// <param name="entityType"></param>
    /// <returns></returns>
    public EntityGroup GetEntityGroup(Type entityType) {
      // Lookup and creation happen under one lock, so concurrent callers get the same group
      // instance for a type.
      lock (this.EntityCache.EntityGroups) {
        var found = this.EntityCache.EntityGroups[entityType];
        if (found != null)
          return found;
        var newGroup = CreateEntityGroupAndInitialize(entityType);
        return newGroup;
      }
    }

    /// <summary>
    /// Retrieve the <see cref="EntityGroup{T}"/> for a specific type of entity from this <see cref="EntityManager"/>.
    /// The <see cref="EntityGroup"/> constructor is <b>marked internal</b> to discourage direct creation of this EntityGroup class, but it may be indirectly created via a query
    /// on an <see cref="EntityManager"/>.
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <returns></returns>
    public EntityGroup<T> GetEntityGroup<T>() where T : class {
      return (EntityGroup<T>)GetEntityGroup(typeof(T));
    }

    /// <summary>
    /// Replaces any existing group for the same type, then turns change notification on.
    /// </summary>
    private void AddEntityGroup(EntityGroup entityGroup) {
      var groups = EntityCache.EntityGroups;
      var existingGroup = groups[entityGroup.EntityType];
      if (existingGroup != null) {
        groups.Remove(existingGroup);
      }
      groups.Add(entityGroup);
      entityGroup.ChangeNotificationEnabled = true;
    }

    /// <summary>
    /// The group's changes are accepted at once, so a new group starts clean. Relations for the
    /// type's assembly are initialized, so that navigation between types loaded together resolves.
    /// </summary>
    private EntityGroup CreateEntityGroupAndInitialize(Type entityType) {
      var eMetadata = MetadataStore.GetEntityMetadata(entityType);
      EntityGroup eGroup = EntityGroup.Create(entityType);
      this.AddEntityGroup(eGroup);
      eGroup.AcceptChanges();
      IDataSourceKey dsKey = this.DataSourceResolver.GetDataSourceKey(entityType);
      // force loading containing assemblies to create missing complete relationships.
      MetadataStore.InitializeEntityRelations(entityType.Assembly);

      return eGroup;
    }
    /// <summary>
    /// On Silverlight, an explicit local service, or a default that resolves to local, is rejected.
    /// At design time this check is skipped.
    /// </summary>
    private static void CheckServiceOption(EntityServiceOption option) {
      if (FensaFenConfig.DesignTimeExecution) {
        return;
      }
      if (option == EntityServiceOption.UseLocalService ||
        option == EntityServiceOption.UseDefaultService && !FensaFenConfig.Instance.ObjectServer.ClientSettings.IsDistributed) {
        throw new ArgumentException("A Silverlight application must use a distributed BOS.");
      }
    }

    #endregion

    #region Misc Internal Methods and Properties

    internal PendingEntityMap PendingEntityMap {
      get {
        if (_pendingEntityMap == null) {
          _pendingEntityMap = new PendingEntityMap();
        }
        return this._pendingEntityMap;
      }
    }

    internal UnresolvedParentMap UnresolvedParentMap {
      get { return _unresolvedParentMap; }
    }
    internal EntityCache EntityCache {
      get { return this._entityCache; }
    }

    /// <summary>
    /// Indicates whether the entity specified by the EntityKey is loaded or not.
    /// </summary>
    /// <param name="key"></param>
    /// <returns></returns>
    public bool IsEntityLoaded (EntityKey key) {
      // True when a real (not null or pending) entity is cached, or when the query cache records
      // that the key's query has already run.
      var wrapper = FindEntityWrapper(key, false);
      if (wrapper != null && !(wrapper.IsNullOrPendingEntity)) return true;
      return this.QueryCache.Contains(key);
    }

    /// <summary>
    /// Makes sure an entity added with a key that needs generating is given a temp id and that the
    /// id is tracked. Auto-increment keys always get a temp id. A key left at its default gets one
    /// unless the generator is store-generated or null. A non-default key is tracked only if the
    /// generator recognises it as a temp id. A return inside the loop stops the checks for any
    /// later key properties.
    /// </summary>
    private void UpdatePkIfNeeded(EntityAspect aspect) {
      var pProps = aspect.EntityGroup.KeyProperties;
      foreach (var pProp in pProps) {
        var tempId = aspect.GetValueRaw(pProp);
        var uniqueId = new UniqueId(pProp, tempId);
        var idGenerator = this.DataSourceResolver.GetIdGenerator(aspect.Entity.GetType());
        if (pProp.IsAutoIncrementing) {
          if (!idGenerator.IsTempId(uniqueId)) {
            // GenerateId sets the property and returns the new id. It also tracks the id when the
            // entity is attached, but AddToTempIds below is needed for entities that are still
            // detached, and the set ignores the duplicate.
            uniqueId = GenerateId(aspect.Entity, pProp);
          }
          AddToTempIds(uniqueId);
        } else if (Equals(pProp.DefaultValue, tempId)) {
          if (idGenerator is StoreGeneratedIdGenerator || idGenerator is NullIdGenerator) {
            return;
          }
          if (!idGenerator.IsTempId(uniqueId)) {
            uniqueId = GenerateId(aspect.Entity, pProp);
          }
          AddToTempIds(uniqueId);
        } else { // a non-default, non autoIncrememnting value
          if (idGenerator is NullIdGenerator) return;
          if (idGenerator.IsTempId(uniqueId)) {
            AddToTempIds(uniqueId);
          }
        }
      }
    }

    /// <summary>
    /// Called when an entity's mapped state changes. Mapped ids leave the tracked set. Unmapped
    /// ones are added back only if the generator still treats the value as temporary, so a real key
    /// is never tracked.
    /// </summary>
    internal void MarkTempIdAsMapped(EntityAspect wrapper, bool isMapped) {
      var pProps = wrapper.EntityGroup.KeyProperties;
      foreach (var pProp in pProps) {
        var uniqueId = new UniqueId(pProp, wrapper.GetValueRaw(pProp));
        if (isMapped) {
          _tempIds.Remove(uniqueId);
        } else {
          var idGenerator = this.DataSourceResolver.GetIdGenerator(wrapper.Entity.GetType());
          if (idGenerator.IsTempId(uniqueId)) {
            _tempIds.Add(uniqueId);
          }
        }
      }
    }
    #endregion



    #region FindEntity Methods
    /// <summary>
    /// Returns an entity given its <see cref="EntityKey"/>.  This method does not translate to a LINQ query.
    /// </summary>
    /// <param name="entityKey">The EntityKey of the entitiy to find. The Entity's Type is included in the EntityKey.</param>
    /// <returns>The entity, or null if not found.  The return type of <see cref="FindEntity"/> method is always object, so you must explicitly cast the result into one of your entity classes.</returns>
    public object FindEntity(EntityKey entityKey) {
      var wrapper = FindEntityWrapper(entityKey, false);
      if (wrapper != null) {
        return wrapper.Entity;
      } else {
        return null;
      }
    }

    /// <summary>
    /// Returns an entity given its <see cref="EntityKey"/>.  This method does not translate to a LINQ query.
    /// </summary>
    /// <param name="entityKey">The Entity Key of the entitiy to find. The Entity's Type is included in the EntityKey.</param>
    /// <param name="includeDeleted">Include deleted entities in the search or not.</param>
    /// <returns>The entity, or null if not found. <b>FindEntity</b> always returns an object, so you must explicitly cast the result into one of your entity classes.</returns>
    public object FindEntity(EntityKey entityKey, bool includeDeleted) {
      var wrapper = FindEntityWrapper(entityKey, includeDeleted);
      if (wrapper != null) {
        return wrapper.Entity;
      } else {
        return null;
      }
    }

    /// <summary>
    /// Searches the group of the key's type and every subtype group, so a key built from a base
    /// type finds a derived entity.
    /// </summary>
    internal EntityAspect FindEntityWrapper(EntityKey entityKey, bool includeDeleted) {
      var entityGroup = GetEntityGroup(entityKey.EntityType);
      foreach (EntityGroup eg in entityGroup.SelfAndSubtypeGroups) {
        var wrapper = eg.FindEntityWrapper(entityKey, includeDeleted);
        if (wrapper != null) {
          return wrapper;
        }
      }
      return null;
    }

    /// <summary>
    /// Returns all entities in the EntityManager of the specified type and EntityState.
    /// </summary>
    /// <param name="entityState">The specific <see cref="EntityState"/>.</param>
    /// <returns>An enumerable of the found entities.</returns>
    public IEnumerable FindEntities(EntityState entityState) {
      return FindEntities(typeof(Object), entityState);
    }

    /// <summary>
    /// Returns all entities in the EntityManager of the specified type and EntityState.
    /// </summary>
    /// <typeparam name="T">The type of entities to return.  Only entities of this type will be returned.</typeparam>
    /// <param name="entityState">The EntityState.</param>
    /// <returns>An enumerable of the found entities.</returns>
    public IEnumerable<T> FindEntities<T>(EntityState entityState) where T: class {
      return FindEntities(typeof(T), entityState).Cast<T>();
    }

    /// <summary>
    /// Returns all entities in the EntityManager of the specified type and <see cref="EntityState"/>.
    /// </summary>
    /// <param name="type">The type of entities to return.  Only entities of this type will be returned.</param>
    /// <param name="entityState">The <see cref="EntityState"/>.</param>
    /// <returns>An enumerable of the found entities.</returns>
    public IEnumerable FindEntities(Type type, EntityState entityState) {
      // For an abstract type or Object, every group whose type is assignable is scanned. Otherwise
      // only that type's group is used, and LocalWrappers is not used.
      if (type.IsAbstract || type == typeof(Object)) {
        var egs = this._entityCache.EntityGroups.Where(f => (type.IsAssignableFrom(f.EntityType)));
        return egs.SelectMany(f => f.LocalWrappers).Where(w => (w.EntityState & entityState) > 0).Select(w => w.Entity);
      } else {
        EntityGroup eg = GetEntityGroup(type);
        return eg.Wrappers.Where(w => (w.EntityState & entityState) > 0).Select(w => w.Entity);
      }
    }
    #endregion

    #region ExecuteFetch methods
    /// <summary>
    /// Raises Fetching, which may cancel. For async finders only the strategy is copied here, and
    /// the actual server call happens later in AsyncFetchWorker.
    /// </summary>
    internal void ExecuteFetch(IEntityFinder finder) {
      // silverlight check is here because we want to also cover query events etc.
      if (FensaFenConfig.IsSilverlight && !finder.IsAsync) {
        throw new NotSupportedException("Queries in Silverlight must be executed asynchronously.");
      }
      this.CheckLogin(true);
      var args = new EntityFetchingEventArgs(finder.Query);

      if (!OnFetching(args)) {
        finder.Cancelled = true;
        return;
      }
      finder.ServerQuery.QueryStrategy = finder.QueryStrategy;

      if (!finder.IsAsync) {
        var dqResults = ExecuteServerQuery(finder.ServerQuerySurrogate);
        this.ProcessFetchedData(dqResults, finder);
      }
    }

    private DataQueryResultCollection ExecuteServerQuery(IEntityQuerySurrogate entityQuery) {
      DataQueryResultCollection dqResults;
      try {
        dqResults = this.EntityServer.Fetch(_sessionBundle, entityQuery);
      } catch (Exception ex) {
        this.HandleEntityServerException(ex, true, PersistenceOperation.Query);
        // The handler above is called with tryToHandle true and the default throwOnError, so it
        // returns normally when an EntityServerError subscriber marks the error handled. The null
        // returned here then reaches ProcessFetchedData, which treats it as no data.
        return null; // prev line will always throw
      }
      return dqResults;
    }

    #region ExecuteQueryAsync related

    private void ExecuteQueryAsyncCore<T>(AsyncProcessor<T> processor) where T : BaseOperation {
      processor.PreAction = op => ProcessQuery(op);
      processor.AsyncAction = op => {
        AsyncFetchWorker((op as BaseOperation).AsyncArgs);
        return op;
      };
      processor.PostAction = op => AsyncFetchCompleted(op);
      DoAsyncRequest(processor);
    }

    /// <summary>
    /// Async PreAction. Runs the cache part and the query events on the caller's thread. An
    /// exception is stored as the operation's error instead of being thrown, so the user callback
    /// receives it.
    /// </summary>
    private T ProcessQuery<T>(T op) where T : BaseOperation {
      var asyncArgs = (op as BaseOperation).AsyncArgs;
      var eqArgs = (IEntityQueriedEventArgs)asyncArgs;
      try {
        eqArgs.Finder = ExecuteQueryCore(eqArgs.UntypedEntityQuery, true);
      } catch (Exception ex) {
        asyncArgs.CompletedSynchronously = false;
        asyncArgs.Cancelled = false;
        asyncArgs.Error = ex;
        return op;
      }
      UpdateArgsFromFinder(eqArgs);
      return op;
    }

    private static void UpdateArgsFromFinder(IEntityQueriedEventArgs args) {
      var eventArgs = (AsyncEventArgs)args;
      var finder = args.Finder;
      eventArgs.CompletedSynchronously = finder.CompletedSynchronously;
      eventArgs.Cancelled = finder.Cancelled;
      args.UntypedEntityQuery = finder.Query;
    }

    /// <summary>
    /// Background phase: only the server fetch happens here. Its results are parked in
    /// InterimResults until PostAction merges them on the caller's side. A server error that
    /// reports cancellation also cancels the operation.
    /// </summary>
    private void AsyncFetchWorker(AsyncEventArgs asyncArgs) {
      if (asyncArgs.HasError) return;
      var args = (IEntityQueriedEventArgs)asyncArgs;
      var finder = args.Finder;
      var serverQuery = finder.ServerQuerySurrogate;
      try {
        args.InterimResults = EntityServer.Fetch(_sessionBundle, serverQuery);
      } catch (Exception ex) {
        EntityServerException sex = this.PrepareEntityServerException(ex, PersistenceOperation.Query);
        asyncArgs.Error = sex;
        if (sex.Cancelled) {
          asyncArgs.Cancelled = true;
        }
      }
    }

    /// <summary>
    /// A query that completed synchronously, failed or was cancelled skips the merge. Queried is
    /// always raised, before the error handler, so that subscribers also see failed queries.
    /// </summary>
    private T AsyncFetchCompleted<T>(T op) where T : BaseOperation {
      var asyncArgs = op.AsyncArgs;
      var args = (IEntityQueriedEventArgs)asyncArgs;
      var didNotComplete = asyncArgs.CompletedSynchronously || asyncArgs.HasError || asyncArgs.Cancelled;
      if (!didNotComplete) {
        this.ProcessFetchedData(args.InterimResults, args.Finder);
        asyncArgs.IsCompleted = true;
      }
      this.OnQueried(this.ToUntypedEventArgs(args));
      if (op.Error !=null) {
        HandleEntityServerException(op, true, PersistenceOperation.Query);
      }
      return op;
    }

    internal EntityQueriedEventArgs ToUntypedEventArgs(IEntityQueriedEventArgs iArgs) {
      var eqArgs = iArgs as EntityQueriedEventArgs;
      if (eqArgs == null) {
        var basicArgs = (AsyncEventArgs) iArgs;
        eqArgs = new EntityQueriedEventArgs(basicArgs.WorkState, basicArgs.UserState);
        eqArgs.IThis.Finder = iArgs.Finder;
      }
      return eqArgs;
    }
    #endregion
    /// <summary>
    /// Finishes a fetch after the server replies. Optimized is resolved here: a cacheable query, or
    /// manual inversion, uses DataSourceThenCache, and anything else uses DataSourceOnly. A null
    /// result still marks the finder as fetched, so the caller does not raise Queried a second
    /// time.
    /// </summary>
    private void ProcessFetchedData(DataQueryResultCollection dqResults, IEntityFinder finder) {

      finder.WasFetched = true;
      if (dqResults == null) {
        return;
      }
      var usesOptimizedCache = dqResults.QueryInfo.IsQueryCacheable;
      FetchStrategy fetchStrategy = finder.QueryStrategy.FetchStrategy;
      if (fetchStrategy == FetchStrategy.Optimized) {
        if (usesOptimizedCache || (finder.QueryStrategy.InversionMode == QueryInversionMode.Manual)) {
          fetchStrategy = FetchStrategy.DataSourceThenCache;
        } else {
          fetchStrategy = FetchStrategy.DataSourceOnly;
        }
      }

      finder.ResolvedFetchStrategy = fetchStrategy;

      // A cacheable query is recorded before merging. A later Optimized query can then be answered
      // from the cache, and IsEntityLoaded returns true.
      if (usesOptimizedCache) {
        UpdateQueryCache(finder);
      }
      UpdateOutParameters(dqResults, finder);
      // Only the first result set is shaped. No result set, or a scalar block for
      // ExecuteQueryForObject, short-circuits the merge.
      var dqResult = (dqResults.Results.Count > 0) ? dqResults.Results[0] : null;
      if (dqResult == null) {
        NotifyReturn(finder);
        return;
      } else if (finder.IsExecuteQuery && dqResult.DataBlock is PrimitiveDataBlock) {
        var pdb = (PrimitiveDataBlock) dqResult.DataBlock;
        finder.Result = pdb.Value;
        NotifyReturn(finder);
        return;
      }

      if (fetchStrategy == FetchStrategy.DataSourceOnly) {
        MergeAndReturnDataSourceOnly(finder, dqResults);
      } else if (fetchStrategy == FetchStrategy.DataSourceAndCache) {
        MergeAndReturnUsingBoth(finder, dqResults);
      } else { // fetchStrategy == FetchStrategy.DataSourceThenCache 
        MergeAndReturnUsingCache(finder, dqResults);
      } 
    }

    /// <summary>
    /// Copies the stored procedure's output parameter values back onto the caller's query object by
    /// name. First() throws when the server returns a name the query does not declare.
    /// </summary>
    private static void UpdateOutParameters(DataQueryResultCollection dqResults, IEntityFinder finder) {
      if (dqResults.QueryParameters != null && finder.Query is StoredProcQuery) {
        StoredProcQuery spQuery = (StoredProcQuery)finder.Query;
        foreach (QueryParameter sourceP in dqResults.QueryParameters) {

          QueryParameter destp = spQuery.Parameters.First(p => p.Name == sourceP.Name);
          destp.Value = sourceP.Value;
        }
      }
    }

    #region ExecuteFetch related private methods

    /// <summary>
    /// Enum-like entity types are cached by type, so any later query of that type is a cache hit.
    /// Other types are cached by the exact server query.
    /// </summary>
    private void UpdateQueryCache(IEntityFinder finder) {
      if (typeof(IEntityEnum).IsAssignableFrom(finder.Query.QueryableType)) {
        this.QueryCache.Add(finder.Query.QueryableType);
      } else {
        this.QueryCache.Add(finder.ServerQuery);
      }
    }

    private void NotifyReturn(IEntityFinder finder) {
      if (!finder.IsAsync) {
        this.OnQueried(EntityQueriedEventArgs.ToSyncEventArgs(finder));
      }
    }

    private void MergeAndReturnDataSourceOnly(IEntityFinder finder, DataQueryResultCollection dqResults) {
      var resultCache = new EntityQueryResultCollection(dqResults, this,finder.QueryStrategy.MergeStrategy);
      var cachedResult = resultCache[0].ShapeResult(finder.Query.ElementType);
      finder.Result = cachedResult;
      finder.ChangedObjects = resultCache.ChangedObjects;
      if (!finder.IsAsync) {
        this.OnQueried(EntityQueriedEventArgs.ToSyncEventArgs(finder));
      }
    }

    private void MergeAndReturnUsingCache(IEntityFinder finder,  DataQueryResultCollection dqResults) {
      var resultCache = new EntityQueryResultCollection(dqResults, this, finder.QueryStrategy.MergeStrategy);
      try {
        // For ghostable queries and relation finders, the local find is scoped to this result's
        // query id. Otherwise the whole cache is searched.
        if (dqResults.QueryInfo.IsQueryGhostable || finder is EntityRelationFinder) {
          finder.ExecuteFind(resultCache.QueryId);
        } else {
          finder.ExecuteFind(Guid.Empty);
        }
      } catch (Exception ex) {
        throw new Exception("Execution of query against the server was successful but execution of query against the local cache failed", ex);
      }
      finder.ChangedObjects = resultCache.ChangedObjects;
      if (!finder.IsAsync) {
        this.OnQueried(EntityQueriedEventArgs.ToSyncEventArgs(finder));
      }
    }

    private void MergeAndReturnUsingBoth(IEntityFinder finder,  DataQueryResultCollection dqResults) {
      var resultCache = new EntityQueryResultCollection(dqResults, this, finder.QueryStrategy.MergeStrategy);
      try {
        finder.ExecuteFind(Guid.Empty);
      } catch (Exception ex) {
        throw new Exception("Execution of query against the server was successful but execution of query against the local cache failed", ex);
      }
      // DataSourceAndCache combines the local find with the server rows and then shapes the
      // combined set.
      resultCache[0].MergeResults(finder.Result);
      var cachedResult = resultCache[0].ShapeResult(finder.Query.ElementType);
      finder.Result = cachedResult;
      finder.ChangedObjects = resultCache.ChangedObjects;
      if (!finder.IsAsync) {
        this.OnQueried(EntityQueriedEventArgs.ToSyncEventArgs(finder));
      }
    }

    #endregion

    #endregion

    #region SaveChanges methods

    /// <summary>
    /// Synchronous save. Every failure, whether from preprocessing, the server call or
    /// postprocessing, is captured into the work state, so that HandleSaveResultException decides
    /// in one place whether to throw. Saved is raised only if that method did not throw.
    /// </summary>
    private SaveResult SaveChangesCore(IEnumerable entities, SaveOptions saveOptions) {
      this.SafeThreadingCheck();
      this.CheckLogin(false);
      SaveWorkState workState = new SaveWorkState(this, entities, saveOptions);
      SaveWorkState resultState;
      try {
        SaveEntitiesPreProcessing(workState);
        resultState = SaveEntitiesCore(workState);
        SaveEntitiesPostProcessing(resultState);
      } catch (EntityManagerSaveException sex) {
        workState.CoerceAndSetException(sex);
        resultState = workState;
      } catch (Exception ex) {
        workState.CoerceAndSetException(ex);
        resultState = workState;
      }
      this.HandleSaveResultException(resultState, false);
      this.OnSaved(EntitySavedEventArgs.ToSyncEventArgs(resultState));
      return resultState.SaveResult;
    }

    #region SaveChangesAsync methods

    /// <summary>
    /// Async save in three phases. PreAction raises Saving and prepares temp ids on the caller's
    /// thread, AsyncAction calls the server, and PostAction merges the results and raises Saved.
    /// </summary>
    private void SaveChangesAsyncCore(AsyncProcessor<EntitySaveOperation> processor) {
      this.SafeThreadingCheck();
      processor.PreAction = op => {
        var finalArgs = op.TypedEventArgs;
        try {
          finalArgs.SaveWorkState = SaveEntitiesPreProcessing(finalArgs.SaveWorkState);
        } catch (Exception ex) {
          finalArgs.Error = ex;
        }
        if (finalArgs.SaveWorkState.SaveStatus.WasCancelled()) {
          finalArgs.Cancelled = true;
        }
        return op;
      };
      processor.AsyncAction = op => {
        // _saveHandle starts signalled and is set again at the end of PostAction, so async saves
        // normally run one after another. The wait gives up after 2000 ms, so a second save can go
        // ahead anyway when the first one takes longer than that.
        _saveHandle.WaitOne(2000);
        var finalArgs = op.TypedEventArgs;
        // The session is read here, at send time, rather than when the work state was built, so a
        // login completed in the meantime is picked up.
        finalArgs.SaveWorkState.SessionBundle = this.SessionBundle;
        finalArgs.SaveWorkState = SaveEntitiesCore(finalArgs.SaveWorkState);
        if (finalArgs.SaveWorkState.Exception != null) {
          finalArgs.WorkState.Error = finalArgs.SaveWorkState.Exception;
        }
        return op;
      };
      processor.PostAction = op => {
        var finalArgs = op.TypedEventArgs;
        finalArgs.SaveWorkState = SaveEntitiesPostProcessing(finalArgs.SaveWorkState);
        this.HandleSaveResultException(finalArgs.SaveWorkState, true);
        // When an EntityServerError subscriber handled the save error, the operation is marked
        // handled so that the error is not rethrown to the caller.
        if (finalArgs.SaveWorkState.SaveStatus == SaveStatus.ExceptionHandled) {
          op.MarkErrorAsHandled();
        }

        // Copied after HandleSaveResultException, because UpdateException may have replaced the
        // exception object.
        finalArgs.WorkState.Error = finalArgs.SaveWorkState.Exception;
        if (finalArgs.SaveWorkState.SaveStatus.WasCancelled()) {
          finalArgs.Cancelled = true;
        }
        if (finalArgs.SaveWorkState.CompletedNormally) { 
          finalArgs.IsCompleted = true; 
        }
        this.OnSaved(finalArgs);
        _saveHandle.Set();
        return op;
      };

      this.DoAsyncRequest(processor);
    }

    /// <summary>
    /// Gives the EntityServerError event a chance to handle a save failure. Any exception raised
    /// while handling, including the rethrow from HandleEntityServerException when no handler marks
    /// the error handled, is swallowed, and the status is then not ExceptionHandled. Synchronous
    /// saves then throw the stored exception. Async saves never throw here and report the error
    /// through the operation instead.
    /// </summary>
    private void HandleSaveResultException(SaveWorkState saveWorkState, bool isAsyncOp) {
      var saveException = saveWorkState.Exception;
      if (saveException == null) return;
      try {
        saveWorkState.UpdateException(this);
        HandleEntityServerException(saveWorkState.Exception, true, PersistenceOperation.Save);
        // Reached only when the handler returned without throwing, which means a subscriber set
        // Handled.
        saveWorkState.SaveStatus = SaveStatus.ExceptionHandled;
      } catch {
        // handled means, that the handling of save exception did not rethrow it. 
        // if other exceptions happen in the handling code, they are ignored 
      }
      if (isAsyncOp) return;
      if (saveWorkState.Exception != null && saveWorkState.SaveStatus != SaveStatus.ExceptionHandled) {
        throw saveWorkState.Exception;
      }
    }

    #endregion

    /// <summary>
    /// Raises Saving. A cancel becomes SaveStatus.Cancelled. Handlers may replace the entity list,
    /// and an empty list becomes NoOperation. In both cases the later phases return at once, and no
    /// connection check or temp id work is done.
    /// </summary>
    private SaveWorkState SaveEntitiesPreProcessing(SaveWorkState workState) {
      var args = new EntitySavingEventArgs(workState);

      if (!OnSaving(args)) {
        workState.SaveStatus = SaveStatus.Cancelled;
        return workState;
      }
      // might be changed in the event
      workState.EntityWrappers = args.EntityWrappers;
      if (workState.EntityWrappers.Count == 0) {
        workState.SaveStatus = SaveStatus.NoOperation;
        return workState;
      }

      SaveEntitiesPreProcessingPrepareIdMap(workState);
      return workState;
    }

    /// <summary>
    /// The connection check lives here rather than in SaveChangesCore, so that ForceIdFixup gets
    /// the same guard. Relations are initialized before temp ids are gathered, which ensures all
    /// related types are known when the id map is built.
    /// </summary>
    private void SaveEntitiesPreProcessingPrepareIdMap(SaveWorkState workState) {
      if (!IsConnected) {
        throw new EntityManagerSaveException("This EntityManager is not currently connected - Reconnect before attempting to save") { FailureType = PersistenceFailure.Connection };
      }
      InitializeEntityRelations(EntityCache);
      InitializeWorkStateTempIds(workState);
    }

    /// <summary>
    /// Never throws. Server failures are stored on the work state so that postprocessing and
    /// HandleSaveResultException can act on them. On success the server's returned work state
    /// replaces the local one.
    /// </summary>
    private SaveWorkState SaveEntitiesCore(SaveWorkState workState) {
      if (workState.SaveStatus.WasCancelled() || workState.SaveStatus.WasNoOperation()) {
        return workState;
      }
      try {
        var saveResult = EntityServer.SaveChanges(workState);
        return saveResult;
      } catch (Exception ex) {
        workState.CoerceAndSetException(ex);
        return workState;
      }
    }

    /// <summary>
    /// Order matters here. Entities excluded from refetch are accepted first, then temp ids are
    /// replaced by real ids, and only then are the server's copies merged. The merge matches
    /// entities by key, so it needs the cache to already hold the real ids.
    /// </summary>
    private SaveWorkState SaveEntitiesPostProcessing(SaveWorkState workState) {
      if (workState.SaveStatus.WasCancelled() || workState.SaveStatus.WasNoOperation()) {
        return workState;
      }
      // On a server failure only the server validation errors are copied back. The cache keeps its
      // pending changes and temp ids so that the save can be retried.
      if (workState.Exception != null) {
        ProcessVerifierResults(workState);
        return workState;
      }
      AcceptChangesOnEntityKeysExcludedFromRefetch(workState);
      FixupRealIds(workState.TempIdMap, workState.SaveOptions.FixupTempIds);
      // Merge "updated" entities with those in the EntityManager
      EntityMerger mergeResults;
      try {
        // The loading block suppresses exceptions from EntityChanging and EntityChanged handlers
        // during the merge, and it defers queued events until the block is disposed.
        using (CreateIsLoadingBlock()) {
          mergeResults = EntityMerger.Merge(this, workState.EntityWrappersGroupedByType, 
              MergeStrategy.OverwriteChanges, MergeType.MergeFromQuery);
          workState.EntityWrappersSaved.AddRange(mergeResults.ChangedAspects);
        }
      } catch (Exception ex) {
        TraceFns.WriteLine("EntityManager merge failure: " + ex.Message);
        var msex = new EntityManagerSaveException("EntityManager merge failure: " + ex.Message, ex);
        workState.CoerceAndSetException(msex);
        return workState;
      }
      // These two cleanups are skipped when the merge fails, so temp ids stay tracked for a retry.
      PostSaveClearNavigationPropertyChangeMaps(workState);
      PostSaveCleanupTempIds(workState);

      workState.SaveStatus = SaveStatus.Normal;
      return workState;
    }

    private void ProcessVerifierResults(SaveWorkState workState) {
      if (workState.EntityWrappersWithErrors == null) return;
      workState.EntityWrappersWithErrors.ForEach(ew => {
        if (ew == null) return;
        var entity = FindEntity(ew.EntityKey);
        if (entity == null) return;
        var veCollection = EntityAspect.Wrap(entity).ValidationErrors;
        veCollection.MergeFromServer(ew.ValidationErrors);
      });
    }

    /// <summary>
    /// The generators and the temp id set are reset only when every temp id was part of the fixup
    /// (All), or when none are left. Otherwise temp ids that still belong to unsaved entities must
    /// stay reserved so that they are not issued twice.
    /// </summary>
    private void PostSaveCleanupTempIds(SaveWorkState workState) {
      // release cache of used tempPKIds if possible
      if (workState.SaveOptions.FixupTempIds == FixupTempIds.All || !AnyTempIds) {
        ResetIdGenerators();
        _tempIds.Clear();
      }
    }

    private void PostSaveClearNavigationPropertyChangeMaps(SaveWorkState workState) {
      if (workState.EntityKeysForManyToManyRelations != null) {
        foreach (var key in workState.EntityKeysForManyToManyRelations) {
          var wrapper = FindEntityWrapper(key, true);
          if (wrapper != null) {
            wrapper.ManyToManyChangeMap = null;
          }
        }
      }
    }

    /// <summary>
    /// Entities the server did not send back are accepted locally, because no merge will clear
    /// their changes. The saved list gets the lookup result even when it is null.
    /// </summary>
    private void AcceptChangesOnEntityKeysExcludedFromRefetch(SaveWorkState workState) {
      if (workState.EntityKeysExcludedFromRefetch != null) {
        foreach (var key in workState.EntityKeysExcludedFromRefetch) {
          var wrapper = FindEntityWrapper(key, true);
          if (wrapper != null) {
            wrapper.AcceptChanges();
          }
          workState.EntityWrappersSaved.Add(wrapper);
        }
      }
    }



    private static void InitializeEntityRelations(EntityCache entityCache) {
      if (entityCache.EntityGroups.Count == 0) return;
      // force loading containing assemblies to create missing complete relationships.
      var assemblies = entityCache.EntityGroups.Select(eg => eg.EntityType).Where(et=>et!=null).Select(et => et.Assembly).Distinct();
      assemblies.ForEach(assm =>
          EntityMetadataStore.Instance.InitializeEntityRelations(assm));
    }

    /// <summary>
    /// Builds the list of temp ids the server must map. With InSaveListOnly, ValidateTempIds checks
    /// the temp ids against the save list first. Its error goes through the handler with
    /// tryToHandle false, so it is not offered to EntityServerError and is thrown as it is.
    /// </summary>
    private void InitializeWorkStateTempIds(SaveWorkState saveWorkState) {
      if (saveWorkState.SaveOptions.FixupTempIds == FixupTempIds.InSaveListOnly) {
        // Can't include any tempPKIds that are not represented in the save list
        try {
          IdFixupHelper.ValidateTempIds(this, saveWorkState.EntityWrappers);
        } catch (Exception ex) {
          this.HandleEntityServerException(ex, false, PersistenceOperation.IdFixup);
        }
      }

      var uniqueIds = new UniqueIdCollection();
      foreach (IIdGenerator idGen in this.DataSourceResolver.IdGenerators) {
        if (idGen != null) {
          if (saveWorkState.SaveOptions.FixupTempIds == FixupTempIds.All) {
            // All: every temp id this manager recorded that the generator also issued, whether the
            // entity is in the save list or not.
            uniqueIds.AddRange(this._tempIds.Intersect(idGen.TempIds));
          } else {
            // InSaveListOnly: only the generator's temp ids whose value actually appears in a key
            // property of an entity being saved.
            uniqueIds.AddRange(GetTempIdsInSaveList(idGen.TempIds, saveWorkState.EntityWrappersGroupedByType));
          }
        }
      }
      saveWorkState.TempIds = uniqueIds;
    }
    #endregion

    #region Id FixUp methods
    /// <summary>
    /// Forcing an IdFixup is best done immediately before performing a save.
    /// This method should also append real keys for new entities without executing a save.
    /// So the data store doesn't know anything about those new entities, yet.
    /// </summary>
    public void ForceIdFixup() {
      // Synchronous fixup. The save-option defaults decide which temp ids are sent. An empty temp
      // id set returns without calling the server. Both count and null checks run before
      // FixupRealIds, because store-generated ids come back null until a real save.
      this.CheckLogin(true);
      UniqueIdMap tempIdMap=null;
      SaveOptions saveOptions = new SaveOptions();
      // workState always needs save options
      var workState = new SaveWorkState(this, null, saveOptions);
      SaveEntitiesPreProcessingPrepareIdMap(workState);
      if (!workState.TempIds.Any()) {
        return; 
      }
      try {
        IdFixupWorkState idFixupWorkState = new IdFixupWorkState();
        idFixupWorkState.TempIds = workState.TempIds;
        idFixupWorkState.SessionBundle = SessionBundle;
        idFixupWorkState = this.EntityServer.GetRealIdMap(idFixupWorkState);
        tempIdMap = idFixupWorkState.TempIdMap;
      } catch (Exception ex) {
        this.HandleEntityServerException(ex, false, PersistenceOperation.IdFixup);
      }
      // Each temp id must map to exactly one real id. For example, sending 3 temp ids and getting
      // 2 entries back is rejected before any key is rewritten.
      if (tempIdMap.Count != workState.TempIds.Count) {
        string msg = "IdGenerator problem - unable to convert all temp ids to permanent ids";
        msg += "\nThis may be caused by the server not being able to locate an IIdGenerator instance via probing";
        msg += "\nor it can be caused by not providing a corresponding real id for each temp id in the GetRealIdMap";
        msg += "\nmethod of your IIdGenerator implementation.";
        throw new FensaFenException(msg);
      }
      if (tempIdMap.Any(p => p.Value == null)) {
        string msg =  "IdGenerator problem - not all temp ids converted to permanent ids.";
        msg += "ForceIdFixup cannot be performed on store generated ids, since the id values are only ";
        msg += "generated by the data store when items are saved.";
        throw new FensaFenException(msg);
      }
      FixupRealIds(tempIdMap, workState.SaveOptions.FixupTempIds);
    }

    /// <summary>
    /// Applies the real ids returned by the server. With InSaveListOnly, the mapped ids are removed
    /// from the tracked set first, so that AnyTempIds reflects only the ids that are still unsaved.
    /// A null real id aborts before any entity is changed.
    /// </summary>
    private void FixupRealIds(UniqueIdMap idMap, FixupTempIds fixupFlag) {
      if (idMap == null || !idMap.Any()) return;
      var anyNullValue = idMap.Any(p => p.Value == null);
      if (anyNullValue) {
        string msg = "IdGenerator problem - not all temp ids converted to permanent ids.";
        msg += "\nIf you are using auto-incrementing ids check that the FixupTempIds SaveOption is set to InSaveListOnly.";
        msg += "\nThis may also occur if your custom IIdGenerator was not found or its GetRealIdMap method did not";
        msg += "\nprovide a corresponding real id for each temp id.";
        throw new FensaFenException(msg);
      }

      if (fixupFlag == FixupTempIds.InSaveListOnly) {
        RemoveMappedTempIds(idMap);
      }
      // DoIdMapping rewrites the temp keys, and the foreign keys that point at them, across the
      // whole cache, not only in the saved entities.
      IdFixupHelper.DoIdMapping(idMap, this.EntityCache);
      
      // release cache of used tempPKIds if possible
      if ((fixupFlag == FixupTempIds.All) || !AnyTempIds) {
        ResetIdGenerators();
        _tempIds.Clear();
      }
    }

    /// <summary>
    /// Async fixup. tempIds and idMap are captured by the three closures so that the phases can
    /// hand values to one another. With no temp ids the operation is cancelled in PreAction, and no
    /// server call is made.
    /// </summary>
    private void ForceIdFixupAsyncCore(AsyncProcessor<BaseOperation> processor) {
      UniqueIdCollection tempIds = null;
      UniqueIdMap idMap = null;
      processor.PreAction = op => {
        var workState = new SaveWorkState(this, null, new SaveOptions());
        SaveEntitiesPreProcessingPrepareIdMap(workState);
        if (workState.TempIds.Count == 0) {
          op.AsyncArgs.Cancelled = true;
          return op;
        }
        tempIds = workState.TempIds;
        return op;
      };
      processor.AsyncAction = op => {
        try {
          var idFixupWorkState = new IdFixupWorkState();
          idFixupWorkState.TempIds = tempIds;
          idFixupWorkState.SessionBundle = SessionBundle;
          idFixupWorkState = this.EntityServer.GetRealIdMap(idFixupWorkState);
          idMap = idFixupWorkState.TempIdMap;
        } catch (Exception ex) {
          op.AsyncArgs.WorkState.Error = this.PrepareEntityServerException(ex, PersistenceOperation.IdFixup);
        }
        return op;
      };
      processor.PostAction = op => {
        if (op.Error !=null) return op;
        if (idMap.Count != tempIds.Count) {
          string msg = "IdGenerator problem - not all temp ids converted to permanent ids.";
          msg += "\nIf you are using auto-incrementing ids check that the FixupTempIds SaveOption is set to InSaveListOnly.";
          msg += "\nThis may also occur if your custom IIdGenerator was not found or its GetRealIdMap method did not";
          msg += "\nprovide a corresponding real id for each temp id.";
          op.AsyncArgs.WorkState.Error = new FensaFenException(msg);
          return op;
        }
        try {
          // The mapping is always applied as All, whatever DefaultSaveOptions say, so on success
          // the generators and the tracked set are reset.
          FixupRealIds(idMap, FixupTempIds.All);
        } catch (Exception ex) {
          op.AsyncArgs.WorkState.Error = ex;
        }
        return op;
      };
      this.DoAsyncRequest(processor);

    }

    internal void AddToTempIds(UniqueId uniqueId) {
      if (uniqueId != null) {
        _tempIds.Add(uniqueId);
      }
    }
    private void RemoveMappedTempIds(IDictionary idMap) {
      foreach (UniqueId uniqueId in idMap.Keys) {
        _tempIds.Remove(uniqueId);
      }
    }

    internal bool AnyStoreGeneratedTempIds {
      get {
        if (this._tempIds != null) {
          return this._tempIds.Any(id => id.Property.IsAutoIncrementing);
        } else {
            return false;
        }
      }
    }

    private bool AnyTempIds {
      get {
        return this._tempIds != null && this._tempIds.Any();
      }
    }

    /// <summary>
    /// Returns the input unchanged when it is empty. Otherwise, for each distinct key property
    /// among the temp ids, it scans the saved entities whose exact type equals that property's
    /// entity type and keeps the values found in tempIds. An entity of a subtype lands in a
    /// different group and is not matched.
    /// </summary>
    private UniqueIdCollection GetTempIdsInSaveList(UniqueIdCollection tempIds, IEnumerable<IGrouping<Type, EntityAspect>> entityWrappersGroupedByType) {
      if (!tempIds.Any()) return tempIds;
      
      var outList = new UniqueIdCollection();
      var idProps = tempIds.Select(uid => uid.Property).Distinct();
      foreach (var idProperty in idProps) {
        var grp = entityWrappersGroupedByType.FirstOrDefault(g => g.Key == idProperty.EntityType);
        if (grp != null) {
          foreach (var dataEntity in grp) {
            var value = dataEntity.GetValueRaw(idProperty);
            if (value == null) continue;
            var uniqueId = new UniqueId(idProperty, value);
            if (tempIds.Contains(uniqueId)) {
              outList.Add(uniqueId);
            }
          }
        }
      }
      return outList;
    }

    #endregion

    #region Login and LoginCore methods

    /// <summary>
    /// Requires a connection. It is idempotent when already logged in. Failing to set
    /// Thread.CurrentPrincipal (for example under restricted permissions) is only traced, because
    /// the session is still valid. Other failures go through the error handler and return false
    /// when the error was handled.
    /// </summary>
    private bool LoginCore(Func<SessionBundle> loginFunc, bool shouldHandle) {
      try {
        if (!this.IsConnected) {
          throw new InvalidOperationException("Call Connect() before doing a Login.");
        }
        if (this.IsLoggedIn) {
          return true;
        }

        _sessionBundle = loginFunc();

        try {
          Thread.CurrentPrincipal = _sessionBundle.Principal;
        } catch (Exception) {
          TraceFns.WriteLine("Could not set Thread.CurrentPrincipal.  This may be caused when running the application under restricted permissions.");
        }
        return true;
      } catch (Exception ex) {
        HandleEntityServerException(ex, shouldHandle, PersistenceOperation.Login);
        return false;
      }

    }

    /// <summary>
    /// PreAction throws rather than storing the error when disconnected. When already logged in, it
    /// completes synchronously with the existing session and skips the server call.
    /// </summary>
    private void LoginCoreAsync(AsyncProcessor<LoginOperation> processor) {
      processor.PreAction = op => {
        if (!this.IsConnected) {
          throw new InvalidOperationException("Call Connect() before doing a Login.");
        }
        if (this.IsLoggedIn) {
          op.TypedEventArgs.SessionBundle = _sessionBundle;
          op.TypedEventArgs.CompletedSynchronously = true;
      }
      return op;
      };
      processor.AsyncAction = op => {
        op.TypedEventArgs.SessionBundle = this.EntityServer.Login(op.TypedEventArgs.LoginCredential);
        return op;
      };      
      processor.PostAction = op => {
        if (op.Error != null) {
          this.HandleEntityServerException(op, true, PersistenceOperation.Login);
        }
        // The session is stored only on a clean finish. Here, unlike LoginCore, setting the
        // principal is not guarded.
        if (op.Error != null || op.Cancelled) return op;
        this._sessionBundle = op.TypedEventArgs.SessionBundle;
        Thread.CurrentPrincipal = this._sessionBundle.Principal;
        return op;
      };
      // Executed through DoAsyncAction, not DoAsyncRequest, so a login never triggers another
      // implicit login.
      this.DoAsyncAction(() => processor.Execute());
    }

    #endregion

    #region LogOutCoreAsync related

    /// <summary>
    /// When not logged in, the operation completes synchronously. The session is cleared in
    /// PostAction under the static lock.
    /// </summary>
    private void LogoutCoreAsync(AsyncProcessor<BaseOperation> processor) {
      processor.PreAction = op => {
        op.AsyncArgs.CompletedSynchronously = !this.IsLoggedIn;
        return op;
      };
      processor.AsyncAction = op => {
        EntityServer.Logout(_sessionBundle);
        return op;
      };
      processor.PostAction = op => {
        lock (__lockObject) {
          _sessionBundle = null;
        }
        return op;
      };  
      processor.Execute();
    }

    #endregion

    #region InvokeServerMethod related


    private object InvokeServerMethodCore(string fullTypeName, string methodName, params object[] args) {
      this.CheckLogin(true);
      if (!IsAssemblyQualifiedTypeName(fullTypeName)) {
        string msg = "A valid Assembly-qualified type name has two parts separated by a comma: (a) the namespace.type and (b) the assembly name.  For example: 'MyNamespace.Service, MyAssembly'";
        throw new ArgumentException(msg, "fullTypeName");
      }
      return EntityServer.InvokeServerMethod(_sessionBundle, WrapperFns.CreateTypeWrapper(GetType()), fullTypeName, methodName, args).ReturnObject;
    }

    private void InvokeServerMethodAsyncCore(AsyncProcessor<InvokeServerMethodOperation> processor) {
      processor.PreAction = op => {
        if (!IsAssemblyQualifiedTypeName(processor.Args.TypedEventArgs.TypeName)) {
          string msg = "A valid Assembly-qualified type name has two parts separated by a comma: (a) the namespace.type and (b) the assembly name.  For example: 'MyNamespace.Service, MyAssembly'";
          (op as InvokeServerMethodOperation).TypedEventArgs.WorkState.Error = new ArgumentException(msg, "fullTypeName");
        }
        return op;
      };
      processor.AsyncAction = op => {
        var args = (op as InvokeServerMethodOperation).TypedEventArgs;
        try {
          args.Result = EntityServer.InvokeServerMethod(_sessionBundle, WrapperFns.CreateTypeWrapper(GetType()), args.TypeName, args.MethodName, args.UserArguments).ReturnObject;
        } catch (Exception ex) {
          args.WorkState.Error = PrepareEntityServerException(ex, PersistenceOperation.Other);
        }
        return op;
      };
      processor.PostAction = op => op;
      this.DoAsyncRequest(processor);
    }

    #endregion


    /// <summary>
    /// Reads the authentication manager (and may link), so calling it can change the session as a
    /// side effect. It is false when disconnected or already logged in.
    /// </summary>
    private bool ShouldTryImplicitLogin {
      get {
        //Collapsed to avoid cross-tier comm
        var retValue = (this._connectionState == ConnectionState.Connected || this._connectionState == ConnectionState.Pending) && !this.IsLoggedIn;
        if (!retValue) return false;
        return !TryLinkForAuthentication();
      }
    }

    private EntityAspect Wrap(object entity) {
      return EntityAspect.Wrap(entity);
    }

    /// <summary>
    /// Common entry for sync and async queries. A query without a strategy is cloned before the
    /// default strategy is applied, so the caller's query object is left unchanged. A Querying
    /// handler can cancel the query or replace it. A cancelled finder is returned without
    /// executing.
    /// </summary>
    private IEntityFinder ExecuteQueryCore(IEntityQuery query, bool isAsync) {
      
      this.SafeThreadingCheck();

      if (FensaFen.Core.FensaFenConfig.IsSilverlight && !isAsync) {
        if (query is StoredProcQuery || query is PassthruEsqlQuery) {
          throw new NotSupportedException("StoredProc and PassthruESQL queries in Silverlight must be executed asynchronously.");
        }
      }
      if (query.QueryStrategy == null) {
        // Cloned so that the default strategy and this manager are not written back onto a query
        // object that may be shared.
        query = (IEntityQuery)query.Clone();
        query.EntityManager = this;
        query.QueryStrategy = this.DefaultQueryStrategy;
      }
      IEntityFinder finder;
      var args = OnQuerying(query);
      if (args != null) {
        // A handler that sets Query to null is treated the same as a cancel.
        if (args.Cancel || args.Query == null) {
          finder = query.CreateFinder(this);
          finder.Cancelled = true;
          return finder;
        } else {
          finder = args.Query.CreateFinder(this);
        }
      } else {
        finder = query.CreateFinder(this);
      }
      this.CheckParamFetchStrategy(finder.QueryStrategy, isAsync);
      finder.IsAsync = isAsync;
      finder.Execute();
      // Queried is raised here only for sync queries answered without a fetch. Fetching paths
      // raise it themselves, and async queries raise it in AsyncFetchCompleted.
      if (!finder.IsAsync && !finder.WasFetched) {
        this.OnQueried(EntityQueriedEventArgs.ToSyncEventArgs(finder));
      }

      return finder;
    }

    internal IEntityServerContract EntityServer {
      get { return _entityServerProxy; }
    }

    /// <summary>
    /// Does nothing when AuthorizedThreadId is null. Otherwise any other managed thread is
    /// rejected. Async phases that run in the background are not checked, because they do not come
    /// through here.
    /// </summary>
    private void SafeThreadingCheck() {
      if (this.AuthorizedThreadId != null) {
        if (Thread.CurrentThread.ManagedThreadId != this.AuthorizedThreadId) {
          string msg = "An EntityManager can only execute on a single thread. This EntityManager is authorized to execute on the thread with id=’{0}’; ";
          msg += "the requested operation came from the thread with Id=‘{1}’.\n\n";
          msg += "Consider calling the EntityManager’s asynchronous methods; they work safely on background threads managed by DevForce. \n\n";
          msg += "You may have to disable this cross-thread checking for specific reasons such as automated testing. ";
          msg += "Please review our documentation on multi-threading issues and the EntityManager.AuthorizedThreadId property.";
          msg = string.Format(msg, this.AuthorizedThreadId.Value, Thread.CurrentThread.ManagedThreadId);
          throw new InvalidOperationException(msg);
        }
      }
    }

    #region SyncExecute* related methods

    /// <summary>
    /// Tries a direct cast first, then the element-type conversion, and finally a lazy
    /// Cast&lt;T&gt;, which throws only when enumerated.
    /// </summary>
    internal static IEnumerable<T> CastResults<T>(IEntityFinder finder) {
      var results = finder.Result as IEnumerable<T>;
      if (results == null) {
        var eResults = EntityManager.GetEnumerableResults(finder);
        results = eResults as IEnumerable<T>;
        if (results == null) {
          results = eResults.Cast<T>();
        }
      }
      return results;
    }

    /// <summary>
    /// A non-enumerable result gives an empty sequence. Results already of the element type are
    /// returned as they are. Groupings are rewrapped as DataSourceResultGroup, and anything else
    /// goes through a custom conversion, item by item.
    /// </summary>
    internal static IEnumerable GetEnumerableResults(IEntityFinder finder) {
      var results = finder.Result as IEnumerable;
      if (results == null) {
        return Enumerable.Empty<Object>();
      }
      Type returnType = finder.Query.ElementType;
      if (TypeFns.GetElementType(results.GetType()) == returnType) {
        return results;
      } else if (TypeFns.IsGroupingType(returnType)) {
        var genArgs = TypeFns.GetGroupingInterface(returnType).GetGenericArguments();
        return results.Cast<IEnumerable>().Select(itemGroup => CreateGroup(itemGroup, genArgs));
      } else {
        return results.Cast<Object>().Select(item => AnonymousFns.CustomConvert(item, returnType));
      }
    }

    /// <summary>
    /// Key is read by reflection, because the grouping's concrete generic type is known only at
    /// runtime.
    /// </summary>
    private static IDataSourceResultGroup CreateGroup(IEnumerable itemGroup, Type[] genArgs) {
      var resultGroup = (IDataSourceResultGroup)TypeFns.ConstructGenericInstance(typeof(DataSourceResultGroup<,>), genArgs);
      PropertyInfo keyProp = itemGroup.GetType().GetProperty("Key");
      var key = MemberInfoFns.FastPropertyGet(itemGroup, keyProp);
      resultGroup.Initialize(key, itemGroup);
      return resultGroup;
    }

    #endregion

    #region HandleEntityServerException and PrepareEntityServerException related methods

    /// <summary>
    /// Overload for async operations. It never throws; a handled error is flagged on the operation
    /// so that the async pipeline does not raise it again.
    /// </summary>
    private void HandleEntityServerException(BaseOperation op, bool tryToHandle, PersistenceOperation persistenceOp) {
      if (this.HandleEntityServerException(op.Error, tryToHandle, persistenceOp, false)) {
        op.MarkErrorAsHandled();
      }
    }

    /// <summary>
    /// Central error path. A connection failure disconnects the proxy and leaves the state at
    /// ConnectionError rather than Disconnected, so that IsConnectedOrPending and
    /// ShouldTryImplicitLogin both treat the manager as offline. The EntityServerError event can
    /// mark the error handled; otherwise the wrapped exception is thrown, unless throwOnError is
    /// false, in which case false is returned.
    /// </summary>
    private bool HandleEntityServerException(Exception ex, bool tryToHandle, PersistenceOperation operation, bool throwOnError = true) {
      EntityServerException sEx = PrepareEntityServerException(ex, operation);
      if (sEx.FailureType == PersistenceFailure.Connection) {
        this.Disconnect();
        // Disconnect sets the state to Disconnected, so ConnectionError has to be assigned after
        // that call, not before it.
        this._connectionState = ConnectionState.ConnectionError;
      }
      // The event is raised only when tryToHandle is true, so callers that pass false skip user
      // handlers entirely and go straight to throw or return.
      if ((tryToHandle && EntityServerError != null)) {
        var args = new EntityServerErrorEventArgs(sEx);
        EventsHelper.Fire(this.EntityServerError, new object[] { this, args });
        if (args.Handled) {
          return true;
        }
      }
      if (throwOnError) throw sEx;
      return false;
    }

    private EntityServerException PrepareEntityServerException(Exception pException, PersistenceOperation pOperation) {
      var sEx = EntityServerException.Wrap(pException);
      sEx.OperationType = pOperation;
      return sEx;
    }

    #endregion

    /// <summary>
    /// Every async request goes through here. When the manager is connected (or its connection is
    /// pending) but has no session, and no authentication manager can link a session, a login with
    /// a null credential runs first and the request runs only after that login succeeds. If the
    /// login fails and the caller gave a callback, the login error is marked handled and passed to
    /// that callback as the request's error. Otherwise nothing more is done for the request.
    /// </summary>
    private void DoAsyncRequest<TArgs>(AsyncProcessor<TArgs> processor) where TArgs : IHasAsyncEventArgs {
      if (this.ShouldTryImplicitLogin) {
        // The implicit login is routed through DoAsyncAction as well, so it waits behind a pending
        // connect just like any other request.
        this.DoAsyncAction(() =>
          LoginAsync((ILoginCredential)null, new Action<LoginOperation>(cb => {
            if (cb.HasError) {
              if (processor.UserCallback != null) {
                cb.MarkErrorAsHandled();
                processor.AsyncArgs.Error = cb.Error;
                processor.UserCallback(processor.Args);
              }
            } else {
              // The original processor runs from inside the login callback, so the request is sent
              // only once a session bundle exists.
              processor.Execute();
            }
          })));
      } else {
        DoAsyncAction(() => {
          processor.Execute();
        });
      }
    }

    /// <summary>
    /// Order of attempts: an existing session, then linking to another manager through an
    /// authentication manager, then a login with a null credential.
    /// </summary>
    private void CheckLogin(bool shouldHandle) {
      if (this.IsLoggedIn) {
        return;
      }
      if (!TryLinkForAuthentication()) {
        this.LoginCore(() => this.EntityServer.Login(null), shouldHandle);
      }
    }
    /// <summary>
    /// Any exception from the authentication manager counts as "not linked", and the caller falls
    /// back to a login.
    /// </summary>
    private bool TryLinkForAuthentication() {
      if (this.AuthenticationManager == null) {
        return false;
      }
      try {
        return this.AuthenticationManager.LinkAuthentication(this);
      } catch {
        return false;
      }
    }

    /// <summary>
    /// The provider is probed only on first access, even when none is found, so a provider
    /// registered later is never picked up by this instance.
    /// </summary>
    IAuthenticationManager AuthenticationManager {
      get {
        if (this._probeAM) {  //probes for impl only once
          this._probeAM = false;
          var compositionHost = CompositionHost.Instance;
          CompositionContext compContext = CompositionContext;
          IAuthenticationProvider provider =
            compositionHost.GetExportedInstance<IAuthenticationProvider>(true, ImportCardinality.ZeroOrOne, CreationPolicy.Any, compContext);
          if (provider != null) {
            _authenticationManager = provider.GetAuthenticationManager();
          }
        }
        return this._authenticationManager;
      }
    }

    /// <summary>
    /// On Silverlight, sync queries may use only CacheOnly or Optimized. Elsewhere, a disconnected
    /// manager rejects DataSourceOnly and DataSourceThenCache. Other strategies, including
    /// Optimized and DataSourceAndCache, pass this check when disconnected.
    /// </summary>
    private void CheckParamFetchStrategy(QueryStrategy strategy, bool isAsync) {
      if (FensaFenConfig.IsSilverlight) {
        if (!isAsync) {
          if (strategy.FetchStrategy != FetchStrategy.CacheOnly &&
              strategy.FetchStrategy != FetchStrategy.Optimized) {
            throw new InvalidOperationException("Cannot use a DataSource fetch strategy with ExecuteQuery in Silverlight, because this method is synchronous.");
          }
        }
      } else {
        if (!this.IsConnected) {
          if (strategy.FetchStrategy == FetchStrategy.DataSourceOnly ||
              strategy.FetchStrategy == FetchStrategy.DataSourceThenCache) {
            throw new InvalidOperationException("DataSource fetch strategies are not allowed when disconnected.");
          }
        }
      } 
    }

    /// <summary>
    /// Only checks that a comma is present. For example, "A.B, Asm" passes and "A.B" fails. The
    /// assembly name itself is not checked.
    /// </summary>
    private static bool IsAssemblyQualifiedTypeName(string pTypeName) {
      // eg Stock.Service.EmployeeService, Stock.Service
      string[] parts = pTypeName.Split(',');
      if (parts.Length < 2) {
        return false;
      } else {
        return true;
      }
    }

    #region private and internal members

    /// <summary>
    /// During construction the resolver does not yet exist when Clear runs, so generator reset is
    /// skipped.
    /// </summary>
    private void ResetIdGenerators() {
      // note: we don't want to reset idgens at construction time, thus the null check
      if (this.DataSourceResolver != null) {
        foreach (var idGen in this.DataSourceResolver.IdGenerators) {
          idGen.Reset();
        }
      }
    }

    static bool __defaultManagerIsInvalid = false;
    static object __lockObject = new object();

    /// <summary>
    /// Removes all <see cref="EntityManagerCreated"/> handlers and the default manager.
    /// </summary>
    public static void InternalFullReset () {
      // Static reset. It also clears every subscriber of EntityManagerCreated.
      EntityManagerCreated = null;
      __defaultManager = null;
    }

    internal SessionBundle SessionBundle { get { return _sessionBundle; } }
    internal HashSet<UniqueId> TempIds { get { return _tempIds; } }

    /// <summary>
    /// Sets IsLoadingEntity for a scope. On dispose, queued events fire first and the previous flag
    /// is restored after them, so nested blocks keep the outer state.
    /// </summary>
    internal class LoadingBlock : IDisposable {
      EntityManager _entityManager;
      bool _wasLoadingEntity;
      public LoadingBlock (EntityManager entityManager) {
        this._entityManager = entityManager;
        this._wasLoadingEntity = _entityManager.IsLoadingEntity;
        entityManager.IsLoadingEntity = true;
      }
      
      public void Dispose () {
        _entityManager.FireQueuedEvents();
        _entityManager.IsLoadingEntity = _wasLoadingEntity;
      }
    }

    internal EntityManager.LoadingBlock CreateIsLoadingBlock () {
      return new EntityManager.LoadingBlock(this);
    }
    #endregion

    /// <summary>
    /// Pending lasts only while ConnectCoreAsync is running, and requests made during it are
    /// queued. ConnectionError is set after a connection failure.
    /// </summary>
    enum ConnectionState {
      Pending,
      ConnectionError,
      Connected,
      Disconnected
    }
    #endregion
  }
}
