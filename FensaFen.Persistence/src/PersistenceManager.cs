using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using System.Globalization;

using System.Text;
using System.ComponentModel;
using System.Collections.Specialized;
using System.IO;
using System.Reflection;

using SubscriberCompany = Garvinex.NHEntities.DB.SubscriberCompany;
using FensaFen.Util;
using FensaFen.Verification;

using Log = log4net.ILog;
using LogManager = log4net.LogManager;

namespace FensaFen.Persistence {
  public class PersistenceManager {

    static List<IPostSaveFactory> _postSaveFactories = new List<IPostSaveFactory>();
    
    public static void RegisterPostSaveProcessor(IPostSaveFactory pPostSaveFactory) {
      _postSaveFactories.Add(pPostSaveFactory);
    }

    public static void ClearPostSaveProcessors() {
      _postSaveFactories.Clear();
    }

    #region Constructors

    private static readonly Log Log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

    /// <summary>
    /// Convenience constructor that forwards to the 
    /// complete constructor.
    /// Forwards values true, null, and UseDefaultService as the values for 
    /// pShouldConnect, pDataSourceExtension, and pPersistenceServiceOption 
    /// respectively.
    /// </summary>
    public PersistenceManager()
      : this(true, null, PersistenceServiceOption.UseDefaultService) {

    }

    /// <summary>
    /// Convenience constructor that forwards to the 
    /// complete constructor.
    /// Forwards values null and UseDefaultService as the values for 
    /// pDataSourceExtension and pPersistenceServiceOption 
    /// respectively.
    /// </summary>
    public PersistenceManager(bool pShouldConnect)
      : this(pShouldConnect, null, PersistenceServiceOption.UseDefaultService) {

    }

    /// <summary>
    /// Convenience constructor that forwards to the 
    /// complete constructor.
    /// Forwards value UseDefaultService as the value for
    /// pPersistenceServiceOption.
    /// </summary>
    public PersistenceManager(bool pShouldConnect, string pDataSourceExtension)
      : this(pShouldConnect, pDataSourceExtension, PersistenceServiceOption.UseDefaultService) {

    }

    #region Member Variables
    static object msLockObject = new object();

    QueryCache mQueryCache = new QueryCache();
    HybridDictionary mAsyncOpMap = new HybridDictionary();

    private FensaFen.Util.Set<EntityColumn> mIdEntityColumns;
    private DataSet mDataSet;
    private Checkpoint mCheckpoint;
    private bool mRollbackInProgress;
    private PersistenceServiceOption mPersistenceServiceOption;
    private DataSourceResolver mDataSourceResolver;
    private String mDataSourceExtension;
    private IPersistenceServer mPersistenceServerProxy;
    private bool mConstraintsEnforced;
    private bool mIsConnected;
    private SaveOptions mDefaultSaveOptions;
    private static PersistenceManager msDefaultManager;
    private QueryStrategy mDefaultQueryStrategy;
    private SessionBundle mSessionBundle;
    private Type mPrevEntityType;
    private EntityTable mPrevEntityTable;
    private Dictionary<Type, EntityTable> mEntityMap = new Dictionary<Type, EntityTable>();
    private Dictionary<Type, Entity> mNullEntityMap = new Dictionary<Type, Entity>(50);
    private bool mIsClient;
    private List<EntityRelationLink> mPublishRelationList;
    private UniqueIdMap mMappedTempIds;
    private CultureInfo mTargetLocale;
    private Boolean mCaseSensitive;

    private VerifierEngine mVerifierEngine;
    private Object mTag;

    #endregion

    /// <summary>
    /// Constructor for non engine based uses of PersistenceManager
    /// </summary>
    /// <param name="pShouldConnect">Connect now or later</param>
    /// <param name="pDataSourceExtension">Extension to resolve with</param>
    /// <param name="pPersistenceServiceOption">Service / RemoteService</param>
    public PersistenceManager(bool pShouldConnect, string pDataSourceExtension, PersistenceServiceOption pPersistenceServiceOption) {

      // Client manager. A failure during setup is logged and rethrown as FensaFenException with the
      // cause attached.
      try {
        mIsClient = true;
        mDataSourceExtension = (pDataSourceExtension == null) ? string.Empty : pDataSourceExtension;
        mPersistenceServiceOption = pPersistenceServiceOption;
        mDataSourceResolver = new DataSourceResolver(pDataSourceExtension);
        mDefaultQueryStrategy = null;
        mDefaultSaveOptions = null;
        mPersistenceServerProxy = PersistenceServerProxy.CreateInstance(this);

        OnPersistenceManagerCreated(new PersistenceManagerCreatedEventArgs(this));

        // Clear creates the DataSet the first time, so DataSet-based members work only after this
        // point.
        Clear();
      } catch (Exception e) {
        PersistenceManager.Log.Warn(e);
        throw new FensaFenException("Unable to initialize PersistenceManager\n"
            + e.Message, e);
      }

      // This is executed after the client creation process
      // passes without error before checking the configuration file
      FensaFenConfig.AssertNonDefaultVersion();
      FensaFenConfig lConfig = FensaFenConfig.Instance;
      // Remote mode without a base URL fails here, before any connection attempt.
      if (UsesRemotePersistenceService && String.IsNullOrEmpty(lConfig.Remoting.RemoteBaseUrl)) {
        throw new FensaFenException
          ("The <remoting><remoteBaseUrl> node of the FensaFen.ibconfig " +
              "file must be specified when <remotePersistenceEnabled> is set to true");
      }
      mIsConnected = false;
      if (pShouldConnect) {
        Connect();
      }
      // Assign Default manager if it has not been created yet.
      if (PersistenceManager.msDefaultManager != null) return;
      lock (msLockObject) {
        if (PersistenceManager.msDefaultManager == null) {
          PersistenceManager.msDefaultManager = this;
        }
      }
    }

    /// <summary>
    /// Constructor that copies state from an existing PersistenceManager.
    /// </summary>
    /// <param name="pPersistenceManager">Instance to clone state from</param>
    public PersistenceManager(PersistenceManager pPersistenceManager) : this(pPersistenceManager, pPersistenceManager.IsConnected, pPersistenceManager.DataSourceExtension, pPersistenceManager.PersistenceServiceOption) {
    }

    /// <summary>
    /// Constructor that copies state from an existing PersistenceManager.
    /// </summary>
    /// <param name="pPersistenceManager">Instance to clone state from</param>
    /// <param name="pShouldConnect">Connect now or later</param>
    /// <param name="pDataSourceExtension">Extension to resolve with</param>
    /// <param name="pPersistenceServiceOption">Service / RemoteService</param>
    public PersistenceManager(PersistenceManager pPersistenceManager, bool pShouldConnect, string pDataSourceExtension, PersistenceServiceOption pPersistenceServiceOption) {
      if (pPersistenceManager == null) {
        throw new System.ArgumentNullException("pPersistenceManager ");
      }
      try {
        mIsClient = true;
        mDataSourceExtension = pDataSourceExtension;
        mPersistenceServiceOption = pPersistenceServiceOption;
        mDataSourceResolver = new DataSourceResolver(mDataSourceExtension);
        // Session, strategy, save options and verifier are shared with the source manager by
        // reference; cached data is not copied.
        mSessionBundle = pPersistenceManager.mSessionBundle;
        mDefaultQueryStrategy = pPersistenceManager.mDefaultQueryStrategy;
        mDefaultSaveOptions = pPersistenceManager.mDefaultSaveOptions;
        mVerifierEngine = pPersistenceManager.mVerifierEngine;
        mPersistenceServerProxy = PersistenceServerProxy.CreateInstance(this);

        OnPersistenceManagerCreated(new PersistenceManagerCreatedEventArgs(this));

        Clear();
      } catch (Exception e) {
        PersistenceManager.Log.Warn(e);
        throw new FensaFenException("Unable to initialize PersistenceManager\n"
            + e.Message, e);
      }
      mIsConnected = false;
      if (pShouldConnect) {
        Connect();
      }
    }

    /// <summary>
    /// Server-side only constructor, used to wrap a local DataService for server-side queries.
    /// Only used by FensaFen's actual persistence providers.
    /// </summary>
    public PersistenceManager(IPersistenceServer pServer,
        SessionBundle pSessionBundle,
        DataSourceResolver pDataSourceResolver,
        DataSet pEntityDataSet) {

      // Server-side manager wrapping a local service. It starts connected and takes its tables
      // from the given DataSet, and it never becomes the default manager.
      mIsClient = false;

      Clear();

      if (pEntityDataSet != null) {
        // IterIsolate is used because AddTable removes each table from the DataSet being iterated.
        foreach (EntityTable et in new IterIsolate(pEntityDataSet.Tables)) {
          AddTable(et);
        }
      }
      mPersistenceServerProxy = pServer;
      mSessionBundle = pSessionBundle;
      mDataSourceExtension = pDataSourceResolver.DataSourceExtensionName;
      mDataSourceResolver = pDataSourceResolver;

      mIsConnected = true;
      AttachDataSet(mDataSet);

      OnPersistenceManagerCreated(new PersistenceManagerCreatedEventArgs(this));
    }

    #endregion Constructors

    #region Properties

    /// <summary>
    /// Gets or sets the default PersistenceManager. If none exists yet, one is created.
    /// </summary>
    /// <exception cref="System.ArgumentNullException">Thrown if the value specified for
    /// the set operation is null</exception>
    public static PersistenceManager DefaultManager {
      // The fast path skips the lock. The second check under the lock keeps two threads from both
      // creating a default.
      get {
        if (msDefaultManager != null) {
          return msDefaultManager;
        }
        lock (msLockObject) {
          if (msDefaultManager == null) {
            msDefaultManager = new PersistenceManager();
          }
          return msDefaultManager;
        }
      }
      set {
        if (value == null) {
          throw new System.ArgumentNullException("value");
        }
        lock (msLockObject) {
          msDefaultManager = value;
        }
      }
    }

    /// <summary>
    /// Get or set default verifier engine to be associated with this 
    /// PersistenceManager.
    /// </summary>
    /// <exception cref="System.ArgumentNullException">Thrown if the value specified for
    /// the set operation is null</exception>
    public VerifierEngine VerifierEngine {
      get {
        if (mVerifierEngine == null) {
          mVerifierEngine = new VerifierEngine();
        }
        return mVerifierEngine;
      }
      set {
        if (value == null) {
          throw new System.ArgumentNullException("value");
        }
        mVerifierEngine = value;
      }
    }
    /// <summary>
    /// Get  DataSourceExtension for this PersistenceManager.
    /// </summary> 
    public String DataSourceExtension {
      get {
        return mDataSourceExtension;
      }
    }
    /// <summary>
    /// Gets the <see cref="PersistenceServiceOption" /> for this PersistenceManager.
    ///  Can be UseDefaultService, UseLocalService, or UseRemoteService.
    /// </summary> 
    public PersistenceServiceOption PersistenceServiceOption {
      get {
        return mPersistenceServiceOption;
      }
    }

    /// <summary>
    ///  Returns true if remote service has been selected as 
    ///  either: <see cref="PersistenceServiceOption.UseRemoteService" /> or 
    ///  If <see cref="PersistenceServiceOption.UseDefaultService" /> and Config RemotePersistenceEnabled
    ///  has been selected.
    /// </summary>
    public Boolean UsesRemotePersistenceService {
      get {
        // UseDefaultService reads the config on each call, so a config change is seen immediately.
        return (mPersistenceServiceOption == PersistenceServiceOption.UseRemoteService || (mPersistenceServiceOption == PersistenceServiceOption.UseDefaultService && FensaFenConfig.Instance.Remoting.RemotePersistenceEnabled));
      }
    }

    /// <summary>
    /// Returns true if this PersistenceManager is logged in.
    /// </summary>
    public bool IsLoggedIn {
      get {
        return (mSessionBundle != null && mSessionBundle.IsAuthenticated);
      }
    }

    /// <summary>
    /// Gets or sets how saves should be performed. This is the default save options. This default
    /// can be overridden when calling SaveChanges.
    /// </summary>
    public SaveOptions DefaultSaveOptions {
      get {
        if (mDefaultSaveOptions == null) {
          mDefaultSaveOptions = new SaveOptions();
        }
        return mDefaultSaveOptions;
      }
      set {
        if (value == null) {
          throw new System.ArgumentNullException("value");
        }
        mDefaultSaveOptions = value;
      }
    }

    /// <summary>
    /// Gets or sets the fetch strategy and cache search strategy that are used automatically 
    /// for all queries that do not explicitly specify a query strategy.
    /// </summary>
    public QueryStrategy DefaultQueryStrategy {
      get {
        if (mDefaultQueryStrategy == null) {
          mDefaultQueryStrategy = QueryStrategy.CacheThenDataSource;
        }
        return mDefaultQueryStrategy;
      }
      set {
        mDefaultQueryStrategy = value;
      }
    }

    /// <summary>
    /// Returns true if a checkpoint has been taken.
    /// </summary>
    public bool IsCheckpointing {
      get {
        // False during a rollback, so changes made by the rollback are not recorded into a
        // checkpoint.
        return mCheckpoint != null && (!mRollbackInProgress);
      }
    }

    internal Checkpoint CurrentCheckpoint {
      get { return mCheckpoint; }
    }

    /// <summary>
    /// Returns true if this PersistenceManager is connected.
    /// </summary>
    public bool IsConnected {
      get {
        return mIsConnected;
      }
    }

    /// <summary>
    /// Gets the DataSet that this PersistenceManager uses to store its entities.
    /// </summary>
    public DataSet DataSet {
      get {
        return mDataSet;
      }
    }

    /// <summary>
    /// Gets the DataSourceResolver that this PersistenceManager uses to resolve entities to their DataSource.
    /// </summary>
    public DataSourceResolver DataSourceResolver {
      get {
        return mDataSourceResolver;
      }
    }

    /// <summary>
    /// If this property is <c>true</c> the PersistenceManager will enforce referential 
    /// integrity - i.e. it will ensure that all parent/child entities are in sync at all
    /// times by performing various fixup logic as changes occur.
    /// </summary>
    public bool EnforceConstraints {
      get { return mDataSet.EnforceConstraints; }
      set {
        if (mDataSet.EnforceConstraints != value) {
          mDataSet.EnforceConstraints = value;
        }
      }
    }

    /// <summary>
    /// Returns true if this PersistenceManager is a client-side PersistenceManager.
    /// </summary>
    public bool IsClient {
      get { return mIsClient; }
    }

    /// <summary>
    /// Gets the QueryCache associated with this PersistenceManager.
    /// </summary>
    public QueryCache QueryCache {
      get { return mQueryCache; }
    }

    /// <summary>
    /// Gets or sets the Locale for this PersistenceManager. This property is analogous to the
    /// Locale property on a DataSet, DataTable, or DataColumn.
    /// </summary>
    public CultureInfo Locale {
      get { return mTargetLocale; }
      set {
        // May be set only once; the DataSet locale follows it.
        if (mTargetLocale == null) {
          mTargetLocale = value;
          if (!Object.Equals(mDataSet.Locale, mTargetLocale)) {
            mDataSet.Locale = mTargetLocale;
          }
        } else {
          throw new FensaFen.Util.FensaFenException("Locale property can only be set once");
        }
      }
    }
    /// <summary>
    /// Gets or sets whether string comparisons in the DataSet and its tables are case sensitive.
    /// </summary>
    public Boolean CaseSensitive {
      get { return mCaseSensitive; }
      set {
        mCaseSensitive = value;
        this.DataSet.CaseSensitive = mCaseSensitive;
        // Existing tables are updated here; tables added later copy the setting in AddTable.
        foreach (DataTable dt in this.DataSet.Tables) {
          dt.CaseSensitive = mCaseSensitive;
        }
      }
    }

    /// <summary>
    /// Use this tag to store information that is linked to this PersistenceManager instance.
    /// </summary>
    public Object Tag {
      get {
        return mTag;
      }
      set {
        mTag = value;
      }
    }
    #endregion

    #region Events
    public static event EventHandler<PersistenceManagerCreatedEventArgs> PersistenceManagerCreated;

    public event EventHandler<EntityFetchingEventArgs> Fetching;

    public event EventHandler<EntityFetchedEventArgs> Fetched;

    public event EventHandler<EntitySavingEventArgs> Saving;

    public event EventHandler<GetEntitiesCompletedEventArgs> GetEntitiesCompleted;

    public event EventHandler<EntitySavedEventArgs> Saved;

    public event EventHandler<InvokeServerMethodCompletedEventArgs> InvokeServerMethodCompleted;

    public event EventHandler<PersistenceServerErrorEventArgs> PersistenceServerError;
    #endregion

    #region EntitySet methods

    /// <summary>
    /// Gets an empty EntitySet for this PersistenceManager.
    /// </summary>
    /// <returns>A new EntitySet instance</returns>
    public EntitySet GetEntitySet() {
      AuthHelper.Instance.FailIfNotAuthorized(AuthorizationRight.Disconnected);
      return new EntitySet(this);
    }

    /// <summary>
    /// Gets an EntitySet for the given DataRow collection
    /// </summary>
    /// <param name="pDataRows">Inputs to EntitySet</param>
    /// <returns>A new EntitySet instance</returns>
    public EntitySet GetEntitySet(IEnumerable pDataRows) {
      AuthHelper.Instance.FailIfNotAuthorized(AuthorizationRight.Disconnected);
      return new EntitySet(this, pDataRows);
    }

    /// <summary>
    /// Save this PersistenceManager's EntitySet to a local file. This is known as "detaching"
    /// or "disconnecting" an EntitySet.
    /// </summary>
    /// <param name="pFileName">Filename to save to. Use ".gz" to compress.</param>
    public void SaveEntitySet(string pFileName) {
      GetEntitySet().Save(pFileName);
    }

    /// <summary>
    /// Save a subset of the DataRows in this PersistenceManager's EntitySet to a local file. 
    /// This is known as "detaching" or "disconnecting" an EntitySet.
    /// </summary>
    /// <param name="pDataRows">Entities to save</param>
    /// <param name="pFileName">Filename to save to. Use ".gz" to compress.</param>
    public void SaveEntitySet(IEnumerable pDataRows, string pFileName) {
      GetEntitySet(pDataRows).Save(pFileName);
    }

    /// <summary>
    /// Save this PersistenceManager's EntitySet to the given stream. This is known as 
    /// "detaching" or "disconnecting" an EntitySet. N.B. No gzip compression
    /// is done when using this method
    /// </summary>
    /// <param name="pStream">Stream to write to</param>
    /// <param name="pCloseOnExit">True to close stream once finished writing</param>
    public void SaveEntitySet(Stream pStream, bool pCloseOnExit) {
      GetEntitySet().Save(pStream, pCloseOnExit);
    }

    /// <summary>
    /// Save a subset of the DataRows in this PersistenceManager's EntitySet to the given
    /// stream. This is known as 
    /// "detaching" or "disconnecting" an EntitySet. N.B. No gzip compression
    /// is done when using this method
    /// </summary>
    /// <param name="pStream">Stream to write to</param>
    /// <param name="pCloseOnExit">True to close stream once finished writing</param>
    /// <param name="pDataRows">Entities to save</param>
    public void SaveEntitySet(IEnumerable pDataRows, Stream pStream, bool pCloseOnExit) {
      GetEntitySet(pDataRows).Save(pStream, pCloseOnExit);
    }

    /// <summary>
    /// Load this PersistenceManager's EntitySet from an EntitySet instance. This is known 
    /// as "reconnection" or "attaching".
    /// Defaults to Merge strategy of Normal
    /// </summary>
    /// <param name="pEntitySet">EntitySet to merge</param>
    public void RestoreEntitySet(EntitySet pEntitySet) {
      pEntitySet.Merge(this, RestoreStrategy.Normal);
    }

    /// <summary>
    /// Load this PersistenceManager's EntitySet from an EntitySet instance. This is known 
    /// as "reconnection" or "attaching".
    /// </summary>
    /// <param name="pEntitySet">EntitySet to merge</param>
    /// <param name="pStrategy">How to merge changed rows</param>
    public void RestoreEntitySet(EntitySet pEntitySet, RestoreStrategy pStrategy) {
      pEntitySet.Merge(this, pStrategy);
    }

    /// <summary>
    /// Load this PersistenceManager's EntitySet from a local file. This is known as 
    /// "reconnection" or "attaching".
    /// Defaults to Merge strategy of Normal
    /// </summary>
    /// <param name="pFileName">Filename to read from. No need to specify ".gz" to uncompress.</param>
    public void RestoreEntitySet(string pFileName) {
      EntitySet.Load(pFileName).Merge(this, RestoreStrategy.Normal);
    }

    /// <summary>
    /// Load this PersistenceManager's EntitySet from a local file. This is known as 
    /// "reconnection" or "attaching".
    /// </summary>
    /// <param name="pFileName">Filename to read from. No need to specify ".gz" to uncompress.</param>
    /// <param name="pStrategy">How to merge changed rows</param>
    public void RestoreEntitySet(string pFileName, RestoreStrategy pStrategy) {
      EntitySet.Load(pFileName).Merge(this, pStrategy);
    }

    /// <summary>
    /// Load this PersistenceManager's EntitySet from the given stream. This is known as 
    /// "reconnection" or "attaching". N.B No gzip un-compression is done when using this
    /// method.
    /// </summary>
    /// <param name="pStream">stream to read from</param>
    /// <param name="pStrategy">How to merge changed rows</param>
    /// <param name="pCloseOnExit">True to close stream once finished reading</param>
    public void RestoreEntitySet(Stream pStream, RestoreStrategy pStrategy, bool pCloseOnExit) {
      EntitySet.Load(pStream, pCloseOnExit).Merge(this, pStrategy);
    }
    #endregion EntitySet methods

    #region Login/Logout methods

    /// <summary>
    /// Logs this PersistenceManager in. The credential must implement <see cref="FensaFen.Util.ILoginCredential"/>.
    /// 
    /// A <see cref="FailedLoginSecurityException"/> is thrown if the user does not have sufficient 
    /// permission to access the server or if the credentials could not be found.
    /// </summary>
    /// <param name="pCredential">User's login credentials</param>
    /// <returns>Contains the sessionId for the user and a related list of roles for the user</returns>
    public SessionBundle Login(ILoginCredential pCredential) {
      try {
        return DoLogin(pCredential);
      } catch (Exception e) {
        PersistenceManager.Log.Warn(e);
        HandlePersistenceServerException(e, true, PersistenceOperation.Login);
        return null;
      }
    }


    public List<SubscriberCompany> GetUserCompanyList(SessionBundle pSessionBundle) {
      try {
        return PersistenceServer.GetUserCompanyList(pSessionBundle);
      } catch (Exception e) {
        PersistenceManager.Log.Warn(e);
        HandlePersistenceServerException(e, true, PersistenceOperation.Other);
        return null;
      }
    }


    public void SetSubscriberCompanyId(Guid pSubscriberCompanyId) {
      PersistenceServer.SetSubscriberCompanyId(mSessionBundle, pSubscriberCompanyId);
    }

    /// <summary>
    /// Login needs a connection; the returned session is kept for every later server call.
    /// </summary>
    private SessionBundle DoLogin(ILoginCredential pCredential) {
      if (!IsConnected) {
        throw new System.InvalidOperationException("Call Connect() before doing a Login.");
      }
      mSessionBundle = PersistenceServer.Login(pCredential);
      return mSessionBundle;
    }

    /// <summary>
    /// Log this PersistenceManager out.
    /// </summary>
    public void Logout() {
      // Without a session there is nothing to log out on the server.
      if (IsLoggedIn) {
        PersistenceServer.Logout(mSessionBundle);
        mSessionBundle = null;
      }
    }

    /// <summary>
    /// Associate the provided SessionBundle with this PersistenceManager
    /// so that it can be used to authenticate this session with the 
    /// persistence server.
    /// </summary>
    /// <param name="pSessionBundle">SessionBundle returned from 'Login'</param>
    public void SetSessionBundle(SessionBundle pSessionBundle) {
      mSessionBundle = pSessionBundle;
    }
    #endregion Login/Logout methods

    #region DataSet methods

    /// <summary>
    /// Save all changes that have been made to entities in this PersistenceManager.
    /// This is known as "Persisting" the changes into the underlying data source.
    /// </summary>
    /// <returns>Information about what failed and what succeeded during the save operation</returns>
    /// <exception cref="FensaFen.Persistence.PersistenceManagerSaveException">Thrown on any save related error that
    /// occurs on the server.</exception>
    /// <exception cref="System.Exception">Thrown if a non-persistence error occurs
    /// during processing on the server. The exception may originate from a custom PersistenceProvider
    /// Save implementation.</exception> 
    public SaveResult SaveChanges() {
      return SaveChanges(null, DefaultSaveOptions);
    }

    /// <summary>
    /// Save all changes that have been made to entities in this PersistenceManager.
    /// This is known as "Persisting" the changes into the underlying data source.
    /// This overload allows you to specify save options for this save operation only. 
    /// Save options passed into this method override the default save options for this PersistenceManager.
    /// </summary>
    /// <param name="pSaveOptions">The save options to use for this operation only. If null is passed, save options
    /// from DefaultSaveOptions are used.</param>
    /// <returns>Information about what failed and what succeeded during the save operation</returns>
    /// <exception cref="FensaFen.Persistence.PersistenceManagerSaveException">Thrown on any save related error that
    /// occurs on the server.</exception>
    /// <exception cref="System.Exception">Thrown if a non-persistence error occurs
    /// during processing on the server. The exception may originate from a custom PersistenceProvider
    /// Save implementation.</exception>
    public SaveResult SaveChanges(SaveOptions pSaveOptions) {
      return SaveChanges(null, (pSaveOptions == null) ? DefaultSaveOptions : pSaveOptions);
    }

    /// <summary>
    /// Save changes to entities in this PersistenceManager that are in the specified collection.
    /// This is known as "Persisting" the changes into the underlying data source.
    /// </summary>
    /// <param name="pDataRows">The collection of entities to save - this collection my contain non-FensaFen entities.</param>
    /// <returns>Information about what failed and what succeeded during the save operation</returns>
    /// <exception cref="FensaFen.Persistence.PersistenceManagerSaveException">Thrown on any save related error that
    /// occurs on the server.</exception>
    /// <exception cref="System.Exception">Thrown if a non-persistence error occurs
    /// during processing on the server. The exception may originate from a custom PersistenceProvider
    /// Save implementation.</exception>
    public SaveResult SaveChanges(IEnumerable pDataRows) {
      return SaveChanges(pDataRows, this.DefaultSaveOptions);
    }

    /// <summary>
    /// Save changes to entities in this PersistenceManager that are in the specified collection.
    /// This is known as "Persisting" the changes into the underlying data source.
    /// This overload allows you to specify save options for this save operation only.Save options passed into this method override
    /// the default save options for this PersistenceManager.
    /// </summary>
    /// <param name="pDataRows">The collection of entities to save - this collection my contain non-FensaFen entities.</param>
    /// <param name="pSaveOptions">The save options to use for this operation only. If null is passed, save options
    /// from DefaultSaveOptions are used.</param>
    /// <returns>Information about what failed and what succeeded during the save operation</returns>
    /// <exception cref="FensaFen.Persistence.PersistenceManagerSaveException">Thrown on any save related error that
    /// occurs on the server.</exception>
    /// <exception cref="System.Exception">Thrown if a non-persistence error occurs
    /// during processing on the server. The exception may originate from a custom PersistenceProvider
    /// Save implementation.</exception>
    public SaveResult SaveChanges(IEnumerable pDataRows, SaveOptions pSaveOptions) {
      return DoSaveDataSet(pDataRows, (pSaveOptions == null) ? DefaultSaveOptions : pSaveOptions);
    }

    /// <summary>
    /// Reject changes to all entities in this PersistenceManager. This operation causes all 
    /// added entities to no longer be managed by this PersistenceManager, all deleted, modified, and unchanged 
    /// entities to be refreshed in memory with their original value, if they are still managed by this PersistenceManager.
    /// </summary>
    public void RejectChanges() {
      DataSet.RejectChanges();
    }

    /// <summary>
    /// Determines if there are any unsaved changes made to any entity managed by this PersistenceManager.
    /// </summary>
    /// <returns><c>true</c> if any unsaved changes are present</returns>
    public bool HasChanges() {
      return this.mDataSet.HasChanges();
    }

    /// <summary>
    /// Builds the string of unsaved changes made to any entity managed by this PersistenceManager.
    /// </summary>
    /// <returns>String of unsaved changes</returns>
    public string getDataSetChanges() {
      StringBuilder logStr = new StringBuilder();
      foreach (DataTable dtb in mDataSet.Tables) {
        DataTable changesA = dtb.GetChanges(DataRowState.Added);
        if (changesA != null) {
          logStr.AppendLine(String.Format("Table {0} had {1} rows added", dtb.TableName, changesA.Rows.Count));
        }

        DataTable changesM = dtb.GetChanges(DataRowState.Modified);
        if (changesM != null) {
          logStr.AppendLine(String.Format("Table {0} had {1} rows changed", dtb.TableName, changesM.Rows.Count));
        }

        DataTable changesD = dtb.GetChanges(DataRowState.Deleted);
        if (changesD != null) {
          logStr.AppendLine(String.Format("Table {0} had {1} rows removed", dtb.TableName, changesD.Rows.Count));
        }
      }
      return logStr.ToString();
    }

    #endregion

    protected static void OnPersistenceManagerCreated(PersistenceManagerCreatedEventArgs pArgs) {
      if (PersistenceManagerCreated != null) {
        PersistenceManagerCreated(null, pArgs);
      }
    }

    #region Clear methods
    /// <summary>
    /// Removes all data in this PersistenceManager. DataTables are recreated upon their next use.
    /// </summary>
    public void Clear() {
      // Keeps the same DataSet instance so that references to it stay valid. The type-to-table map
      // and null entities are rebuilt, since they pointed at the removed tables.
      lock (this) {
        if (mDataSet != null) {
          mDataSet.Clear();
          mDataSet.Relations.Clear();
          mDataSet.Tables.Clear();
        } else {
          mDataSet = new DataSet();
          AttachDataSet(mDataSet);
        }
        mIdEntityColumns = new Set<EntityColumn>();
        mDataSet.EnforceConstraints = true;
        mMappedTempIds = new UniqueIdMap();
        // Temp id state is reset together with the data, since no cached row holds those ids any
        // more.
        ResetIdGenerators();
        mQueryCache = new QueryCache();
        mEntityMap = new Dictionary<Type, EntityTable>();
        mPrevEntityType = null;
        mPrevEntityTable = null;
        mNullEntityMap = new Dictionary<Type, Entity>(50);
        ClearCheckpoints();
      }
    }
    #endregion Clear methods

    #region Fetch/Find methods

    /// <summary>
    /// Gets an Entity from this PersistenceManager with the given PrimaryKey.
    /// </summary>
    /// <param name="pPrimaryKey">The PrimaryKey that identifies the entity</param>
    public Entity GetEntity(PrimaryKey pPrimaryKey) {
      return GetEntity(pPrimaryKey, DefaultQueryStrategy);
    }

    /// <summary>
    /// Gets an Entity from this PersistenceManager with the given PrimaryKey
    /// using the specified fetch strategy.
    /// </summary>
    /// <param name="pPrimaryKey">The PrimaryKey that identifies the entity</param>
    /// <param name="pQueryStrategy">The FetchStrategy and CacheSearchStrategy
    /// to be used to fetch the entity</param>
    public Entity GetEntity(PrimaryKey pPrimaryKey, QueryStrategy pQueryStrategy) {
      CheckParamFetchStrategy(pQueryStrategy);
      if (pQueryStrategy.FetchStrategy == FetchStrategy.CacheOnly) {
        return FindEntity(pPrimaryKey);
      }
      if (pQueryStrategy.FetchStrategy == FetchStrategy.CacheThenDataSource) {
        Entity e = FindEntity(pPrimaryKey);
        // A missing row is fetched only when its key has not been fetched before, so a key known
        // to be absent does not cause a server call each time.
        if (!e.IsNullEntity || AlreadyFetched(pPrimaryKey)) {
          return e;
        }
      }
      // A type that cannot be queried by key falls back to the cache.
      if (!EntityTypeInfo.GetByType(pPrimaryKey.EntityType, DataSourceExtension).CanQueryByPrimaryKey) {
        // Ignore data source strategy since type can't be queried by PK
        return FindEntity(pPrimaryKey);
      }
      return Fetch(pPrimaryKey, pQueryStrategy);
    }

    /// <summary>
    /// Gets an Entity from this PersistenceManager with the given PrimaryKey.
    /// </summary>
    /// <typeparam name="T">A type derived from Entity to return</typeparam>
    /// <param name="pPrimaryKey">The PrimaryKey that identifies the entity</param>
    public T GetEntity<T>(PrimaryKey pPrimaryKey) where T : Entity {
      return this.GetEntity<T>(pPrimaryKey, DefaultQueryStrategy);
    }

    /// <summary>
    /// Gets an Entity from this PersistenceManager with the given PrimaryKey
    /// using the specified fetch strategy.
    /// </summary>
    /// <typeparam name="T">A type derived from Entity to return</typeparam>
    /// <param name="pPrimaryKey">The PrimaryKey that identifies the entity</param>
    /// <param name="pQueryStrategy">The FetchStrategy and CacheSearchStrategy
    /// to be used to fetch the entity</param>
    public T GetEntity<T>(PrimaryKey pPrimaryKey, QueryStrategy pQueryStrategy) where T : Entity {
      if (!typeof(T).IsAssignableFrom(pPrimaryKey.EntityType)) {
        throw new ArgumentException("PrimaryKey.EntityType is not of the correct type");
      }
      return (T)GetEntity(pPrimaryKey, pQueryStrategy);
    }

    /// <summary>
    /// Gets an Entity from this PersistenceManager using the specified EntityQuery
    /// using the QueryStrategy defined by the
    /// EntityQuery or by the PersistenceManager if no query strategy was explicitly set on
    /// the query.
    /// </summary>
    /// <param name="pEntityQuery">EntityQuery that describes which Entity to get</param>
    public Entity GetEntity(IEntityQuery pEntityQuery) {
      QueryStrategy lQueryStrategy = pEntityQuery.QueryStrategy ?? DefaultQueryStrategy;
      return GetEntity(pEntityQuery, lQueryStrategy);
    }

    /// <summary>
    /// Gets an Entity from this PersistenceManager using the specified EntityQuery
    /// using the QueryStrategy defined by the
    /// EntityQuery or by the PersistenceManager if no query strategy was explicitly set on
    /// the query.
    /// </summary>
    /// <typeparam name="T">A type derived from Entity to return</typeparam>
    /// <param name="pEntityQuery">EntityQuery that describes which Entity to get</param>
    public T GetEntity<T>(IEntityQuery pEntityQuery) where T : Entity {
      QueryStrategy lQueryStrategy = pEntityQuery.QueryStrategy ?? DefaultQueryStrategy;
      return GetEntity<T>(pEntityQuery, lQueryStrategy);
    }

    /// <summary>
    /// Gets an Entity from this PersistenceManager using the specified EntityQuery
    /// in combination with the specified QueryStrategy.
    /// </summary>
    /// <param name="pEntityQuery">EntityQuery that describes which Entity to get</param>
    /// <param name="pQueryStrategy">The FetchStrategy and CacheSearchStrategy
    /// to be used to get the entity</param>
    public Entity GetEntity(IEntityQuery pEntityQuery, QueryStrategy pQueryStrategy) {
      if (pEntityQuery.EntityType.IsAbstract) {
        throw new ArgumentException("GetEntity does not currently support querying for abstract entity types");
      }
      CheckParamFetchStrategy(pQueryStrategy);

      if (pQueryStrategy.FetchStrategy == FetchStrategy.CacheOnly) {
        return FindEntity(pEntityQuery, pQueryStrategy);
      }
      return XGetEntities(pEntityQuery, pQueryStrategy, new WorkState(pEntityQuery.EntityType)).GetFirst(this);
    }

    /// <summary>
    /// Gets an Entity from this PersistenceManager using the specified EntityQuery
    /// in combination with the specified QueryStrategy.
    /// </summary>
    /// <typeparam name="T">A type derived from Entity to return</typeparam>
    /// <param name="pEntityQuery">EntityQuery that describes which Entity to get</param>
    /// <param name="pQueryStrategy">The FetchStrategy and CacheSearchStrategy
    /// to be used to get the entity</param>
    public T GetEntity<T>(IEntityQuery pEntityQuery, QueryStrategy pQueryStrategy) where T : Entity {
      if (!typeof(T).IsAssignableFrom(pEntityQuery.EntityType)) {
        throw new ArgumentException("EntityQuery.EntityType is not of the correct type");
      }
      return (T)GetEntity(pEntityQuery, pQueryStrategy);
    }

    /// <summary>
    /// Gets the Entities from this PersistenceManager with the given PrimaryKeys.
    /// </summary>
    /// <param name="pPrimaryKeys">The PrimaryKeys that identifies the entities</param>
    public Entity[] GetEntities(PrimaryKey[] pPrimaryKeys) {
      return GetEntities(pPrimaryKeys, DefaultQueryStrategy);
    }

    /// <summary>
    /// Gets the Entities from this PersistenceManager with the given PrimaryKeys.
    /// </summary>
    /// <typeparam name="T">A type derived from Entity</typeparam>
    /// <param name="pPkList">The PrimaryKey list that identifies the entities</param>
    public EntityList<T> GetEntities<T>(PrimaryKeyList pPkList) where T : Entity {
      return GetEntities<T>(pPkList, DefaultQueryStrategy);
    }

    /// <summary>
    /// Gets the Entities from this PersistenceManager with the given PrimaryKeys
    /// using the specified fetch strategy.
    /// </summary>
    /// <param name="pPrimaryKeys">The PrimaryKeys that identifies the entities</param>
    /// <param name="pQueryStrategy">The FetchStrategy and CacheSearchStrategy
    /// to be used to get the entities</param>
    public Entity[] GetEntities(PrimaryKey[] pPrimaryKeys, QueryStrategy pQueryStrategy) {
      CheckParamFetchStrategy(pQueryStrategy);
      PrimaryKeyList lPkList = new PrimaryKeyList(pPrimaryKeys);
      return XGetEntities(lPkList, pQueryStrategy,
          new WorkState(lPkList.EntityType)).GetEntityArray();
    }

    /// <summary>
    /// Gets the Entities from this PersistenceManager with the given PrimaryKeys
    /// using the specified fetch strategy.
    /// </summary>
    /// <typeparam name="T">A type derived from Entity</typeparam>
    /// <param name="pPkList">The PrimaryKey list that identifies the entities</param>
    /// <param name="pQueryStrategy">The FetchStrategy and CacheSearchStrategy
    /// to be used to get the entities</param>
    public EntityList<T> GetEntities<T>(PrimaryKeyList pPkList, QueryStrategy pQueryStrategy) where T : Entity {
      if (!typeof(T).IsAssignableFrom(pPkList.EntityType)) {
        throw new ArgumentException("PrimaryKeyList.EntityType is not of the correct type");
      }
      CheckParamFetchStrategy(pQueryStrategy);
      return XGetEntities(pPkList, pQueryStrategy,
          new WorkState<T>()).ReturnEntities<T>();
    }


    /// <summary>
    /// Gets all of the Entities in this PersistenceManager of the
    /// specified type.
    /// </summary>
    /// <param name="pEntityType">The type of Entity to query for</param>
    public Entity[] GetEntities(Type pEntityType) {
      return GetEntities(pEntityType, DefaultQueryStrategy);
    }

    /// <summary>
    /// Gets all of the Entities in this PersistenceManager of the
    /// specified type.
    /// </summary>
    /// <typeparam name="T">The type of Entity to query for</typeparam>
    public EntityList<T> GetEntities<T>() where T : Entity {
      return GetEntities<T>(DefaultQueryStrategy);
    }

    /// <summary>
    /// Gets Entities from this PersistenceManager that match the
    /// specified EntityQuery using the specified fetch strategy.
    /// </summary>
    /// <param name="pEntityType">The EntityType to query</param>
    /// <param name="pQueryStrategy">The FetchStrategy and CacheSearchStrategy
    /// to be used to get the entities</param>
    public Entity[] GetEntities(Type pEntityType, QueryStrategy pQueryStrategy) {
      IEntityQuery lQuery = new EntityQuery(pEntityType);
      return GetEntities(lQuery, pQueryStrategy);
    }

    /// <summary>
    /// Gets all of the Entities in this PersistenceManager of the
    /// specified type using the specified fetch strategy.
    /// </summary>
    /// <typeparam name="T">The type of Entity to query for</typeparam>
    /// <param name="pQueryStrategy">The FetchStrategy and CacheSearchStrategy
    /// to be used to get the entities</param>
    public EntityList<T> GetEntities<T>(QueryStrategy pQueryStrategy) where T : Entity {
      IEntityQuery lQuery = new EntityQuery(typeof(T));
      return GetEntities<T>(lQuery, pQueryStrategy);
    }

    /// <summary>
    /// Gets Entities from this PersistenceManager that match the
    /// specified EntityQuery using the QueryStrategy defined by the
    /// EntityQuery or by the PersistenceManager if no query strategy was explicitly set on
    /// the query.
    /// </summary>
    /// <param name="pEntityQuery">The EntityQuery that defines which Entities to get</param>
    public Entity[] GetEntities(IEntityQuery pEntityQuery) {
      QueryStrategy lQueryStrategy = pEntityQuery.QueryStrategy ?? DefaultQueryStrategy;
      return GetEntities(pEntityQuery, lQueryStrategy);
    }

    /// <summary>
    /// Gets Entities from this PersistenceManager that match the
    /// specified EntityQuery using the QueryStrategy defined by the
    /// EntityQuery or by the PersistenceManager if no query strategy was explicitly set on
    /// the query.
    /// </summary>
    /// <typeparam name="T">The expected Entity type for the query return values</typeparam>
    /// <param name="pEntityQuery">The EntityQuery that defines which Entities to get</param>
    public EntityList<T> GetEntities<T>(IEntityQuery pEntityQuery) where T : Entity {
      QueryStrategy lQueryStrategy = pEntityQuery.QueryStrategy ?? DefaultQueryStrategy;
      return GetEntities<T>(pEntityQuery, lQueryStrategy);
    }

    /// <summary>
    /// Gets Entities from this PersistenceManager that match the
    /// specified EntityQuery using the specified fetch strategy.
    /// </summary>
    /// <param name="pEntityQuery">The EntityQuery that defines which Entities to get</param>
    /// <param name="pQueryStrategy">The FetchStrategy and CacheSearchStrategy
    /// to be used to get the entities</param>
    public Entity[] GetEntities(IEntityQuery pEntityQuery, QueryStrategy pQueryStrategy) {
      if (pEntityQuery == null) {
        throw new System.ArgumentNullException("pEntityQuery");
      } else if (pEntityQuery.EntityType.IsAbstract) {
        throw new ArgumentException("GetEntities does not currently support querying for abstract entity types");
      }
      CheckParamFetchStrategy(pQueryStrategy);

      return XGetEntities(pEntityQuery, pQueryStrategy, new WorkState(pEntityQuery.EntityType)).GetEntityArray();
    }

    /// <summary>
    /// Gets Entities from this PersistenceManager that match the
    /// specified EntityQuery using the specified fetch strategy.
    /// </summary>
    /// <typeparam name="T">The expected Entity type for the query return values</typeparam>
    /// <param name="pEntityQuery">The EntityQuery that defines which Entities to get</param>
    /// <param name="pQueryStrategy">The FetchStrategy and CacheSearchStrategy
    /// to be used to get the entities</param>
    public EntityList<T> GetEntities<T>(IEntityQuery pEntityQuery, QueryStrategy pQueryStrategy) where T : Entity {
      if (!typeof(T).IsAssignableFrom(pEntityQuery.EntityType)) {
        throw new ArgumentException("EntityQuery.EntityType is not of the correct type");
      }
      if (pEntityQuery.EntityType.IsAbstract) {
        throw new ArgumentException("GetEntities does not currently support querying for abstract entity types");
      }
      CheckParamFetchStrategy(pQueryStrategy);
      return XGetEntities(pEntityQuery, pQueryStrategy, new WorkState<T>()).ReturnEntities<T>();
    }

    /// <summary>
    /// Returns the Entities from this PersistenceManager that match the
    /// specified DataRowState.
    /// </summary>
    /// <param name="pEntityType">The type of entity to query</param>
    /// <param name="pDataRowState">The DataRowState to filter on</param>
    public Entity[] GetEntities(Type pEntityType, DataRowState pDataRowState) {
      if (pEntityType.IsAbstract) {
        throw new ArgumentException("GetEntities does not currently support querying for abstract entity types");
      }
      return XFindEntities(pEntityType, pDataRowState,
          new WorkState(pEntityType)).GetEntityArray();
    }

    /// <summary>
    /// Returns the Entities from this PersistenceManager that match the
    /// specified DataRowState.
    /// </summary>
    /// <typeparam name="T">The type of entity to query.</typeparam>
    /// <param name="pDataRowState">The DataRowState to filter on</param>
    public EntityList<T> GetEntities<T>(DataRowState pDataRowState) where T : Entity {
      if (typeof(T).IsAbstract) {
        throw new ArgumentException("GetEntities does not currently support querying for abstract entity types");
      }
      var workState = new WorkState<T>();
      // Deleted rows are kept because the caller may ask for them explicitly.
      workState.EntityList.ShouldRemoveDeletedEntities = false;
      XFindEntities(typeof(T), pDataRowState, workState);
      return workState.ReturnEntities<T>();
    }

    /// <summary>
    /// Returns the Entities from this PersistenceManager that match the
    /// specified DataRowState.
    /// </summary>
    /// <param name="pDataRowState">
    /// The <see cref="System.Data.DataRowState">DataRowState</see> to filter on
    /// </param>
    public Entity[] GetEntities(DataRowState pDataRowState) {

      List<Entity> lList = new List<Entity>();
      foreach (DataTable dt in mDataSet.Tables) {
        foreach (DataRow dr in dt.Rows) {
          // Bitwise test, so pDataRowState can combine several states.
          if ((dr.RowState & pDataRowState) > 0) {
            lList.Add(dr as Entity);
          }
        }
      }
      return lList.ToArray();
    }

    /// <summary>
    /// Retrieves an EntityList from this PersistenceManager that contains an entity graph builds
    /// by applying the supplied EntitySpan collection to the supplied roots.
    /// </summary>
    /// <param name="pEntityRoots">The roots of the graph.</param>
    /// <param name="pEntitySpans">The EntitySpan collection used by the call to RelatedOfType.</param>
    /// <param name="pRowState">The collection will only contain entities of this row state.</param>
    /// <returns>An EntityList of Entities belonging to the entity graph.</returns>
    public EntityList<Entity> GetEntityGraph(IEnumerable<Entity> pEntityRoots,
        IEnumerable<EntitySpan> pEntitySpans,
        DataRowState pRowState) {
      if (pEntityRoots == null) {
        throw new ArgumentNullException("pEntityRoots");
      }
      if (pEntitySpans == null) {
        throw new ArgumentNullException("pEntitySpans");
      }
      // Every span must start from the type of at least one root; otherwise it could never be
      // applied.
      foreach (EntitySpan span in pEntitySpans) {
        bool exists = false;
        Type spanType = span.FromType;
        foreach (Entity e in pEntityRoots) {
          if (e.GetType() == spanType) {
            exists = true;
            break;
          }
        }
        if (!exists) {
          throw new ArgumentException("The type in an EntitySpan does not have a matching type in one of the pEntityRoots.");
        }
      }

      var entityList = new EntityList<Entity>();
      // Deleted rows are kept when the filter includes Deleted; by default the list would drop
      // them.
      if (IncludesDeletedRowState(pRowState)) {
        entityList.ShouldRemoveDeletedEntities = false;
      }

      foreach (Entity root in pEntityRoots) {
        AddRootToEntityGraph(root, pRowState, entityList);
        foreach (EntitySpan span in pEntitySpans) {
          if (root.GetType() == span.FromType) {
            AddRelatedToEntityGraph(root, span, pRowState, entityList);
          }
        }
      }

      return entityList;
    }

    private bool IncludesDeletedRowState(DataRowState pRowState) {
      return ((pRowState & DataRowState.Deleted) == DataRowState.Deleted);
    }

    private void AddRootToEntityGraph(Entity pRoot,
        DataRowState pRowState,
        EntityList<Entity> pEntityGraph) {
      if (pEntityGraph.Contains(pRoot)) {
        return; // already added - likely repeating an outer loop
      }
      String tableName = pRoot.Table.TableName;
      if (!DataSet.Tables.Contains(tableName)) {
        return; // no table listed, so exit
      }
      foreach (var dr in DataSet.Tables[tableName].Rows) {
        Entity e = dr as Entity;
        // Matches when the row state is one of the bits in pRowState.
        if (e == pRoot && e.RowState == (e.RowState & pRowState)) {
          pEntityGraph.Add(e);
        }
      }
    }

    private void AddRelatedToEntityGraph(Entity pRoot,
        EntitySpan pSpan,
        DataRowState pRowState,
        EntityList<Entity> pEntityGraph) {
      ArrayList lastRelated = new ArrayList();
      bool includeDeleted = IncludesDeletedRowState(pRowState);
      bool first = true;
      // Each link starts from the entities the previous link found. An empty step stops the chain,
      // since nothing further can be reached.
      foreach (var link in pSpan.EntityRelationLinks) {
        if (first) {
          lastRelated.AddRange(FindRelated(new Entity[] { pRoot },
              link, includeDeleted));
          FilterAndAddToEntityGraph(lastRelated, pRowState, pEntityGraph);
          first = false;
        } else {
          var related = FindRelated(lastRelated, link, includeDeleted);
          if (related == null || related.Count == 0) {
            break;
          }
          lastRelated.Clear();
          lastRelated.AddRange(related);
          FilterAndAddToEntityGraph(lastRelated, pRowState, pEntityGraph);
        }
      }
    }

    private void FilterAndAddToEntityGraph(ArrayList pRelatedEntities,
        DataRowState pRowState,
        EntityList<Entity> pEntityGraph) {
      foreach (var obj in pRelatedEntities) {
        Entity e = obj as Entity;
        // Entities already in the graph are skipped, so cycles and shared rows are added once.
        if (!pEntityGraph.Contains(e) && (e.RowState == (e.RowState & pRowState))) {
          pEntityGraph.Add(e);
        }
      }
    }

    #region Asynchronous methods

    /// <summary>
    /// Asynchronously gets Entities from this PersistenceManager that match the
    /// specified EntityQuery using the specified query strategy. This method
    /// returns immediately to the caller. The supplied token
    /// may be passed to CancelAsync to terminate the work.
    /// </summary>
    public void GetEntitiesAsync(IEntityQuery pEntityQuery,
        QueryStrategy pQueryStrategy,
        object pUserState) {
      GetEntitiesAsync(pEntityQuery, pQueryStrategy, pUserState, 0);
    }

    /// <summary>
    /// Asynchronously gets Entities from this PersistenceManager that match the
    /// specified EntityQuery using the specified query strategy. This method
    /// returns immediately to the caller. The supplied token
    /// may be passed to CancelAsync to terminate the work.
    /// </summary>
    /// <remarks>
    /// This method will raise the completed event on the calling thread
    /// if this method was started in a single-threaded environment, otherwise
    /// it will raise the completed event on a worker thread. The 
    /// pTimerInterval parameter may be used to specify an interval in
    /// milliseconds at which to query the persistence service for results.
    /// This may be valuable if you are waiting for other changes to the
    /// persistence store to complete before beginning the query.</remarks>
    public void GetEntitiesAsync(IEntityQuery pEntityQuery,
        QueryStrategy pQueryStrategy,
        object pUserState,
        int pTimerInterval) {
      AuthHelper.Instance.FailIfNotAuthorized(AuthorizationRight.Asynch);
      if (pEntityQuery.EntityType.IsAbstract) {
        throw new ArgumentException("GetEntities does not currently support querying for abstract entity types");
      }
      CheckParamFetchStrategy(pQueryStrategy);

      // A fresh Guid is used as a unique token when the caller gives none; that token is needed to
      // cancel.
      if (pUserState == null) {
        pUserState = Guid.NewGuid();
      }

      WorkState workState = XGetEntities(pEntityQuery, pQueryStrategy,
          new WorkState(pEntityQuery.EntityType, pUserState, pTimerInterval));
      FireCompletedIfNeeded(workState);
    }

    /// <summary>
    /// Asynchronously gets Entities of a given type from this PersistenceManager that match the
    /// specified EntityQuery using the specified query strategy. This method
    /// returns immediately to the caller. The supplied token
    /// may be passed to CancelAsync to terminate the work.
    /// </summary>
    public void GetEntitiesAsync<T>(IEntityQuery pEntityQuery,
        QueryStrategy pQueryStrategy,
        object pUserState) where T : Entity {
      GetEntitiesAsync<T>(pEntityQuery, pQueryStrategy, pUserState, 0);
    }

    /// <summary>
    /// Asynchronously gets Entities of a given type from this PersistenceManager that match the
    /// specified EntityQuery using the specified query strategy. This method
    /// returns immediately to the caller. The supplied token
    /// may be passed to CancelAsync to terminate the work.
    /// </summary>
    /// <remarks>
    /// This method will raise the completed event on the calling thread
    /// if this method was started in a single-threaded environment, otherwise
    /// it will raise the completed event on a worker thread. The 
    /// pTimerInterval parameter may be used to specify an interval in
    /// milliseconds at which to query the persistence service for results.
    /// This may be valuable if you are waiting for other changes to the
    /// persistence store to complete before beginning the query.</remarks>
    public void GetEntitiesAsync<T>(IEntityQuery pEntityQuery,
        QueryStrategy pQueryStrategy,
        object pUserState,
        int pTimerInterval) where T : Entity {
      AuthHelper.Instance.FailIfNotAuthorized(AuthorizationRight.Asynch);
      if (!typeof(T).IsAssignableFrom(pEntityQuery.EntityType)) {
        throw new ArgumentException("EntityQuery.EntityType is not of the correct type");
      }
      if (pEntityQuery.EntityType.IsAbstract) {
        throw new ArgumentException("GetEntities does not currently support querying for abstract entity types");
      }
      CheckParamFetchStrategy(pQueryStrategy);

      if (pUserState == null) {
        pUserState = Guid.NewGuid();
      }

      WorkState workState = XGetEntities(pEntityQuery, pQueryStrategy,
          new WorkState<T>(pUserState, pTimerInterval));
      FireCompletedIfNeeded(workState);
    }

    /// <summary>
    /// Cancels the asynchronous work associated with the 
    /// supplied token.
    /// </summary>
    /// <param name="pUserState">The token that was handed to the 
    /// series GetXXXAsync calls.</param>
    public void CancelAsync(object pUserState) {
      if (pUserState == null) {
        throw new ArgumentNullException("UserState is required");
      }
      AsyncWorkState lWorkState;
      AsyncOperation lOp;
      // Clearing AsyncOperation under the lock claims the completion, so the worker will see the
      // cancel and not post its own result.
      lock (mAsyncOpMap.SyncRoot) {
        lWorkState = mAsyncOpMap[pUserState] as AsyncWorkState;
        if (lWorkState == null) {
          return;
        }
        lOp = lWorkState.AsyncOperation;
        if (lOp == null) {
          return;
        }
        lWorkState.AsyncOperation = null;
      }
      // Fetch and server-method work states complete through different callbacks.
      if (typeof(WorkState).IsAssignableFrom(lWorkState.GetType())) {
        FetchCompletedState lFetchCompletedState
            = new FetchCompletedState(null, null, true, lOp);
        SendOrPostCallback lCallBack
            = new SendOrPostCallback(AsyncFetchCompleted);
        lOp.PostOperationCompleted(lCallBack, lFetchCompletedState);
      } else if (lWorkState is InvokeServerMethodState) {
        SendOrPostCallback lCallBack
            = new SendOrPostCallback(AsyncInvokeServerCompleted);
        InvokeServerMethodState lState
            = lWorkState as InvokeServerMethodState;
        lState.Canceled = true;
        lOp.PostOperationCompleted(lCallBack, lState);
      }
    }

    /// <summary>
    /// Delegate used to run an asynchronous fetch on a worker thread
    /// </summary>
    /// <param name="pWorkState">State of the fetch</param>
    private delegate void AsyncFetchWorkerDelegate(WorkState pWorkState);

    /// <summary>
    /// Process Async Fetch
    /// </summary>
    /// <param name="pWorkState">State of the fetch</param>
    private void AsyncFetchWorker(WorkState pWorkState) {
      // Runs on a thread-pool thread. The AsyncOperation posts the result back to the
      // synchronization context of the thread that started the request.
      AsyncOperation lOp = pWorkState.AsyncOperation;
      IEntityQuery lQuery = pWorkState.EntityFinder.ServerEntityQuery;
      lQuery = DynamicEntityQuery.Adapt(lQuery);
      // Sleep before attempting fetch if timer interval was set
      if (pWorkState.TimerInterval > 0) {
        Thread.Sleep(pWorkState.TimerInterval);
        // A cancel during the sleep clears AsyncOperation under this lock, so the check here stops
        // the fetch before it reaches the server.
        lock (mAsyncOpMap.SyncRoot) {
          if (pWorkState.AsyncOperation == null) {
            // Async call was Canceled - bail out
            return;
          }
        }
      }

      DataSet lFetchedDataSet = null;
      Exception lException = null;
      try {
        lFetchedDataSet = this.PersistenceServer.Fetch(mSessionBundle, lQuery).ToEntityDataSet();
      } catch (Exception e) {
        PersistenceManager.Log.Warn(e);
        lException = PreparePersistenceServerException(e, PersistenceOperation.Get);
      }

      // Only one of the worker and CancelAsync may post completion for a token. Whichever clears
      // AsyncOperation first under the lock wins; the other returns.
      lock (mAsyncOpMap.SyncRoot) {
        WorkState lState = mAsyncOpMap[pWorkState.AsyncToken] as WorkState;
        if (lState == null || lState.AsyncOperation == null) {
          // Async call was Canceled - bail out
          return;
        }
        lState.AsyncOperation = null;
      }
      FetchCompletedState lFetchCompletedState
          = new FetchCompletedState(lFetchedDataSet, lException, false, lOp);
      SendOrPostCallback lCallback
          = new SendOrPostCallback(this.AsyncFetchCompleted);

      lOp.PostOperationCompleted(lCallback, lFetchCompletedState);
    }

    /// <summary>
    /// Registers the asynchronous operation and starts the fetch on a worker thread
    /// </summary>
    /// <param name="pWorkState"></param>
    internal void XFetchDataSetAsync(WorkState pWorkState) {
      // Registers the token before starting the worker, so CancelAsync can find it at once. A
      // token that is still active is rejected.
      AuthHelper.Instance.FailIfNotAuthorized(AuthorizationRight.Asynch);
      object lAsyncToken = pWorkState.AsyncToken;
      AsyncOperation lOp = AsyncOperationManager.CreateOperation(lAsyncToken);
      lock (mAsyncOpMap.SyncRoot) {
        pWorkState.AsyncOperation = lOp;
        if (mAsyncOpMap.Contains(lAsyncToken)) {
          throw new System.ArgumentException("AsyncToken parameter must be unique",
              "pAsyncToken");
        } else {
          mAsyncOpMap[lAsyncToken] = pWorkState;
        }
      }

      pWorkState.AsyncWasExecuted = true;
      AsyncFetchWorkerDelegate lDelegate = new AsyncFetchWorkerDelegate(AsyncFetchWorker);
      // Thread pool thread, not our UI thread
      lDelegate.BeginInvoke(pWorkState, null, null);
    }

    internal class FetchCompletedState {
      public DataSet FetchedDataSet;
      public AsyncOperation AsyncOp;
      public Exception Exception;
      public bool Canceled;
      public FetchCompletedState(DataSet pFetchedDataSet,
          Exception pException, bool pCanceled, AsyncOperation pAsyncOp) {
        FetchedDataSet = pFetchedDataSet;
        Exception = pException;
        Canceled = pCanceled;
        AsyncOp = pAsyncOp;
      }
    }

    /// <summary>
    /// Delegate method is async callback to fetch entities call 
    /// </summary>
    /// <param name="pFetchState"></param>
    private void AsyncFetchCompleted(Object pFetchState) {

      FetchCompletedState lState = pFetchState as FetchCompletedState;

      object lAsyncToken = lState.AsyncOp.UserSuppliedState;
      WorkState lWorkState;
      lock (mAsyncOpMap.SyncRoot) {
        lWorkState = mAsyncOpMap[lAsyncToken] as WorkState;
        mAsyncOpMap.Remove(lAsyncToken);
      }

      // The completion should arrive on the thread that started the request. Arriving on another
      // thread means there is no synchronizing context, which is reported as an error on the
      // event.
      if (lWorkState.CreatedOnThreadId != Thread.CurrentThread.ManagedThreadId) {
        string lMessage
            = "xxxAsync methods can only be called from applications "
                + "running in a SynchronizationContext that supports "
                + "thread synchronization. This means, in general, "
                + "applications running in a WinForms or ASP.NET environment. "
                + " Console or WindowsService applications must use "
                + "BeginInvoke and EndInvoke mechanisms instead";
        lState.Exception = new FensaFenException(lMessage);
      }

      GetEntitiesCompletedEventArgs lArgs;
      // Fetched data is merged only on success and only on the completing thread, so the cache is
      // never changed from a worker thread.
      if (lState.Exception == null && !lState.Canceled) {
        ProcessFetchedDataSet(lState.FetchedDataSet, lWorkState);
        lArgs = new GetEntitiesCompletedEventArgs(lWorkState.ReturnEntities(), lWorkState.TimerInterval, null, false, lAsyncToken);
      } else {
        lArgs = new GetEntitiesCompletedEventArgs(null, 0,
            lState.Exception, lState.Canceled, lAsyncToken);
      }
      OnGetEntitiesCompleted(lArgs);

      // Go back to querying database if timer interval was set.
      if (lArgs.TimerInterval > 0) {
        lWorkState.TimerInterval = lArgs.TimerInterval;
        lWorkState.Reset();
        XFetchDataSetAsync(lWorkState);
      }
    }

    /// <summary>
    /// Fire completed event if no async operation should be executed
    /// </summary>
    /// <param name="pWorkState"></param>
    private void FireCompletedIfNeeded(WorkState pWorkState) {
      // Synchronous paths, such as a cache hit, never start async work, so the completed event is
      // raised here, before GetEntitiesAsync returns.
      if (!pWorkState.AsyncWasExecuted) {
        GetEntitiesCompletedEventArgs lArgs;
        lArgs = new GetEntitiesCompletedEventArgs(pWorkState.ReturnEntities(),
            pWorkState.TimerInterval, null, false, pWorkState.AsyncToken);
        OnGetEntitiesCompleted(lArgs);
      }
    }
    #endregion

    /// <summary>
    /// Applies a fetched DataSet to the cache and fills the work state with the results. A null
    /// DataSet, returned after a handled server error, leaves the cache and results unchanged.
    /// </summary>
    private void ProcessFetchedDataSet(DataSet pFetchedDataSet, WorkState pWorkState) {
      if (pFetchedDataSet == null) {
        return;
      }
      //Syncronizes schema
      foreach(DataTable f in pFetchedDataSet.Tables)
      {
        // Dynamic tables get their schema from the server, so the local table is replaced when
        // missing or when it has no primary key yet; without a key the later Rows.Find calls in
        // the merge could not work.
        if (f is DynamicEntityTable) {
          var localDst = (EntityTable)this.DataSet.Tables[f.TableName];
          if (localDst == null) {
            AddTable((EntityTable)f.Clone());
          } else if (localDst.PrimaryKey.Length == 0) {
            this.DataSet.Tables.Remove(localDst);
            AddTable((EntityTable)f.Clone());
          }
        }
      }

      IEntityFinder lEntityFinder = pWorkState.EntityFinder;
      // Enum-like types are always fetched in full (see ServerEntityQuery), so the whole type is
      // marked fetched rather than the single query.
      if (typeof(IEntityEnum).IsAssignableFrom(lEntityFinder.EntityType)) {
        QueryCache.Add(lEntityFinder.EntityType);
      } else {
        lEntityFinder.MarkFetched(QueryCache);
      }
      EntityQuery lEq = lEntityFinder.EntityQuery as EntityQuery;
      if (lEq != null) {
        lEq.ProcessFetchResult(this, pFetchedDataSet);
      }

      FixupCacheCallback lFixupCallback;
      FixupCacheAndUpdateResultsCallback lFixupAndUpdateCallback;

      lFixupCallback = FixupCacheForQuery;
      lFixupAndUpdateCallback = FixupCacheForQueryAndUpdateResults;


      // Queries by primary key list use different cache fixup rules from ordinary queries.
      if (lEntityFinder is PkEntityFinder) {
        lFixupCallback = FixupCacheForPkList;
        lFixupAndUpdateCallback = FixupCacheForPkListAndUpdateResults;
      } 

      // Three merge paths. DataSourceOnly, or a query with no local evaluation, returns what came
      // back from the server; ExcludesQueryResult returns server rows plus locally added rows;
      // otherwise the local query is rerun over the merged cache and its result is returned.
      if (lEntityFinder.QueryStrategy.FetchStrategy == FetchStrategy.DataSourceOnly
          || (lEntityFinder.FindRowsResultMode == FindRowsResultMode.None)) {
        MergeAndReturnDataSourceOnly(lEntityFinder,
            pFetchedDataSet, lFixupCallback, pWorkState);
      } else if ((lEntityFinder.FindRowsResultMode & FindRowsResultMode.ExcludesQueryResult) != 0) {
        MergeAndReturnUsingBoth(lEntityFinder,
                    pFetchedDataSet, lFixupCallback, pWorkState);
      } else {
        MergeAndReturnUsingCache(lEntityFinder,
                    pFetchedDataSet, lFixupAndUpdateCallback, pWorkState);
      }


      // Set for relation fetches, where several source entities can lead to the same related row.
      if (pWorkState.ShouldRemoveDuplicates) {
        pWorkState.RemoveDuplicates();
      }
    }


    /// <summary>
    /// Two-argument overload always merges with pPreserveRowState false, so fetched rows land in
    /// the cache with whatever state LoadDataRow gives them rather than the source row's state.
    /// </summary>
    private List<Entity> Merge(DataSet pFetchedDataSet, MergeStrategy pMergeStrategy) {
      return Merge(pFetchedDataSet, pMergeStrategy, false);
    }

    /// <summary>
    /// Merges every table of the fetched DataSet into this manager's tables and returns the
    /// entities touched while change tracking was on. A failure in one table goes to
    /// HandlePersistenceServerException, which rethrows unless a PersistenceServerError handler
    /// marks it handled; in that case the loop moves on to the next table.
    /// </summary>
    internal List<Entity> Merge(DataSet pFetchedDataSet,
        MergeStrategy pMergeStrategy, bool pPreserveRowState) {
      List<Entity> preserveRowStateList = new List<Entity>();
      foreach (EntityTable sourceEt in pFetchedDataSet.Tables) {
        EntityTable lTargetEt = GetTable(sourceEt.RowType);
        try {
          // BeginTrackChanges must be paired with EndTrackChanges in the finally, otherwise the
          // table would keep collecting into a list that has already been returned.
          lTargetEt.BeginTrackChanges(preserveRowStateList);
          MergeSourceRows(lTargetEt, sourceEt, pMergeStrategy, pPreserveRowState);

        } catch (Exception e) {
          PersistenceManager.Log.Warn(e);
          HandlePersistenceServerException(e, true,
              PersistenceOperation.Get);
        } finally {
          lTargetEt.EndTrackChanges();
        }
      }
      return preserveRowStateList;
    }

    private void MergeSourceRows(EntityTable pTargetTable,
        EntityTable pSourceTable, MergeStrategy pMergeStrategy,
        bool pPreserveSourceRowState) {

      try {

        // Runs before the target table is read: it copies the target's primary key onto the source
        // table so Rows.Find works, and on first use merges the source schema into the target.
        InitializeSourceAndTargetTable(pSourceTable);

        DataTable targetTable = mDataSet.Tables[pSourceTable.TableName];
        // Empty target table means nothing local can conflict, so a plain DataSet.Merge takes the
        // fast path and skips per-row strategy handling.
        if (targetTable.Rows.Count == 0) {
          mDataSet.Merge(pSourceTable);
          return;
        }

        DataColumn[] deletePks = null;
        // Deleted rows are no longer reachable through Rows.Find, so they are collected separately
        // to match incoming keys against their original values.
        DataTable deleteTable = targetTable.GetChanges(DataRowState.Deleted);
        if (deleteTable != null) {
          deletePks = deleteTable.PrimaryKey;
        }

        string concurrencyColName = pSourceTable.TableMappingInfo.ConcurrencyColumnName;
        bool hasConcurrency = !String.IsNullOrEmpty(concurrencyColName);
        if (hasConcurrency) {
          // The concurrency column is named in data-source terms; the table mapping turns it into
          // the DataSet column name used for the comparison below.
          concurrencyColName = pSourceTable.TableMapping.ColumnMappings[concurrencyColName].DataSetColumn;
        }
        foreach (DataRow sourceRow in pSourceTable.Rows) {
          DataRow targetRow = null;
          object[] sourceValues;
          if (sourceRow.RowState != DataRowState.Deleted) {
            sourceValues = sourceRow.ItemArray;
          } else {
            // A deleted row has no current values, so values are read from the Original version.
            // The array has one entry per column, so every column is copied.
            sourceValues = new object[pSourceTable.Columns.Count];
            for (int i = 0; i < sourceValues.Length; i++) {
              sourceValues[i] = sourceRow[i, DataRowVersion.Original];
            }
          }
          // OverwriteChanges replaces local values unconditionally, including pending edits.
          if (pMergeStrategy == MergeStrategy.OverwriteChanges) {
            targetRow = targetTable.LoadDataRow(sourceValues, LoadOption.OverwriteChanges);
            if (pPreserveSourceRowState) {
              FixupMergeRowState(sourceRow, targetRow);
            }

          } else {
            object[] pkValues = GetPrimaryKeyValues(sourceRow);
            targetRow = targetTable.Rows.Find(pkValues);

            // Dealing with cross table deletes changing new primary keys 
            if (targetRow == null && deleteTable != null) {
              targetRow = FindDeletedRow(deleteTable, deletePks, pkValues);
            }

            if (targetRow == null) {
              targetRow = targetTable.LoadDataRow(sourceValues, LoadOption.OverwriteChanges);
              if (pPreserveSourceRowState) {
                FixupMergeRowState(sourceRow, targetRow);
              }

            } else if (targetRow.RowState == DataRowState.Unchanged) {
              // An unchanged local row whose concurrency value equals the unchanged source row is
              // current already; it is only recorded as touched, avoiding a reload that would
              // raise change events.
              if (hasConcurrency
                  && sourceRow.RowState == DataRowState.Unchanged
                  && targetRow[concurrencyColName,
                      DataRowVersion.Current].Equals(sourceRow[concurrencyColName,
                          DataRowVersion.Current])) {
                pTargetTable.AddToTrackChangesList(targetRow);
              } else {
                targetRow = targetTable.LoadDataRow(sourceValues, LoadOption.OverwriteChanges);
              }
              if (pPreserveSourceRowState) {
                FixupMergeRowState(sourceRow, targetRow);
              }

            } else if (hasConcurrency) { // check for concurrency violation

              switch (pMergeStrategy) {
                case
                    MergeStrategy.PreserveChangesUnlessOriginalObsolete:
                  targetRow = targetTable.LoadDataRow(sourceValues, LoadOption.OverwriteChanges);
                  if (pPreserveSourceRowState) {
                    FixupMergeRowState(sourceRow, targetRow);
                  }
                  break;
                case
                    MergeStrategy.PreserveChangesUpdateOriginal:
                  targetTable.LoadDataRow(sourceValues, LoadOption.PreserveChanges);
                  break;
              }

            }
          }
        }
      } catch (Exception e) {
        PersistenceManager.Log.Error(
            string.Format("PersistenceManager failed merging. Target:{0} Source:{1}, Strategy:{2}",
                pTargetTable.TableName, pSourceTable, pMergeStrategy), e);
        // Rethrown after logging so the caller in Merge can route it through
        // HandlePersistenceServerException.
        throw;
      }
    }

    /// <summary>
    /// LoadDataRow with OverwriteChanges leaves the row Unchanged; this copies the source row state
    /// back so Added, Deleted and Modified rows are still saved. Unchanged and Detached need no
    /// action.
    /// </summary>
    private static void FixupMergeRowState(DataRow pSourceRow, DataRow pTargetRow) {
      switch (pSourceRow.RowState) {
        case DataRowState.Added:
          pTargetRow.SetAdded();
          break;
        case DataRowState.Deleted:
          pTargetRow.Delete();
          break;
        case DataRowState.Modified:
          pTargetRow.SetModified();
          break;
      }
    }

    private static DataRow FindDeletedRow(DataTable pDeletedTable,
        DataColumn[] pDeletedPkColumns, object[] pPkValues) {
      // Deal with cross table deletes
      foreach (DataRow dr in pDeletedTable.Rows) {
        if (AreRowsSimilar(dr, pDeletedPkColumns, pPkValues)) {
          return dr;
        }
      }
      return null;
    }

    /// <summary>
    /// Compares a row's key values, original ones when the row is deleted, with the given values
    /// position by position; a null stored value never matches.
    /// </summary>
    private static bool AreRowsSimilar(DataRow pRow,
        DataColumn[] pPkColumns, object[] pPkValues) {
      // Returns true if the primarykeys are similar, false if not
      //
      object[] values = GetColumnValues(pRow, pPkColumns);
      for (int i = 0; i < pPkColumns.Length; i++) {
        // Any null values returns false
        //
        if (values[i] == null) {
          return false;
        }
        // Any values not equal returns false
        //
        if (!values[i].Equals(pPkValues[i])) {
          return false;
        }
      }
      return true;
    }

    private static object[] GetColumnValues(DataRow pDataRow, DataColumn[] pColumns) {

      DataRowVersion drv = (pDataRow.RowState == DataRowState.Deleted)
          ? DataRowVersion.Original : DataRowVersion.Current;
      object[] values = new object[pColumns.Length];
      for (int i = 0; i < pColumns.Length; i++) {
        values[i] = pDataRow[pColumns[i], drv];
      }
      return values;
    }

    /// <summary>
    /// Returns only the rows the server sent for the target type. If the query can also run locally
    /// without subqueries, cached rows matching it but absent from the server result are passed to
    /// the fixup callback, which can remove them.
    /// </summary>
    private void MergeAndReturnDataSourceOnly(IEntityFinder pEntityFinder,
        DataSet pFetchedDataSet,
        FixupCacheCallback pFixupCallback,
        WorkState pWorkState) {
      EntityTable targetET = GetTable(
          pEntityFinder.EntityType);
      DataTable fetchedDt = pFetchedDataSet.Tables[targetET.TableName];
      MergeStrategy lMergeStrategy = pEntityFinder.QueryStrategy.MergeStrategy;
      var preserveRowStateList = Merge(pFetchedDataSet, lMergeStrategy);
      foreach (Entity lEntity in preserveRowStateList) {
        if (lEntity.Table == targetET) {
          pWorkState.Add(lEntity);
        }
      }

      if ((pEntityFinder.FindRowsResultMode != FindRowsResultMode.None)
          && ((pEntityFinder.FindRowsResultMode
              & FindRowsResultMode.InvolvesSubqueries) == 0)) {
        ICollection completeSet = pEntityFinder.FindRows();

        // An empty local match set gives nothing to diff, so the diff and fixup are skipped.
        if (completeSet.Count > 0) {
          Dictionary<PrimaryKey, Entity> lNotFetchedMap
              = EntitiesDiff(completeSet, fetchedDt.Rows);
          pFixupCallback(lNotFetchedMap, lMergeStrategy);
        }
      }
      OnFetched(new EntityFetchedEventArgs(pEntityFinder.EntityQuery,
          preserveRowStateList));
    }

    /// <summary>
    /// Reruns the query over the merged cache so that local edits are visible in the result. When
    /// subqueries are involved the local match is not reliable enough to drop rows, so an empty
    /// not-fetched map is used and nothing is removed.
    /// </summary>
    private WorkState MergeAndReturnUsingCache(IEntityFinder pEntityFinder,
        DataSet pFetchedDataSet,
        FixupCacheAndUpdateResultsCallback pFixupCallback,
        WorkState pWorkState) {
      EntityTable targetET
          = GetTable(pEntityFinder.EntityType);
      DataTable fetchedDt = pFetchedDataSet.Tables[targetET.TableName];
      MergeStrategy lMergeStrategy = pEntityFinder.QueryStrategy.MergeStrategy;
      var preserveRowStateList = Merge(pFetchedDataSet, lMergeStrategy);
      ICollection completeSet = pEntityFinder.FindRows();
      Dictionary<PrimaryKey, Entity> lNotFetchedMap
          = ((pEntityFinder.FindRowsResultMode & FindRowsResultMode.InvolvesSubqueries) > 0)
              ? new Dictionary<PrimaryKey, Entity>()
              : EntitiesDiff(completeSet, fetchedDt.Rows);
      pFixupCallback(lNotFetchedMap, lMergeStrategy, completeSet, pWorkState);
      OnFetched(new EntityFetchedEventArgs(pEntityFinder.EntityQuery,
          preserveRowStateList));
      return pWorkState;
    }

    /// <summary>
    /// Returns server rows plus locally added rows that match the query, because a server query
    /// cannot see unsaved additions.
    /// </summary>
    private WorkState MergeAndReturnUsingBoth(IEntityFinder pEntityFinder,
        DataSet pFetchedDataSet,
        FixupCacheCallback pFixupCallback,
        WorkState pWorkState) {
      EntityTable targetET
          = GetTable(pEntityFinder.EntityType);
      DataTable fetchedDt = pFetchedDataSet.Tables[targetET.TableName];
      MergeStrategy lMergeStrategy = pEntityFinder.QueryStrategy.MergeStrategy;
      var preserveRowStateList = Merge(pFetchedDataSet, lMergeStrategy);
      foreach (Entity lEntity in preserveRowStateList) {
        if (lEntity.Table == targetET) {
          pWorkState.Add(lEntity);
        }
      }

      if (pEntityFinder.FindRowsResultMode != FindRowsResultMode.None) {
        ICollection completeSet = pEntityFinder.FindRows();

        if (completeSet.Count > 0) {
          // This is only a diff of the Added rows
          if ((pEntityFinder.FindRowsResultMode
              & FindRowsResultMode.InvolvesSubqueries) == 0) {
            Dictionary<PrimaryKey, Entity> lNotFetchedMap
                = EntitiesDiff(completeSet, fetchedDt.Rows);
            pFixupCallback(lNotFetchedMap, lMergeStrategy);
          }

          foreach (Entity e in completeSet) {
            if (e.RowState == DataRowState.Added) {
              pWorkState.Add(e);
            }
          }
        }
      }
      OnFetched(new EntityFetchedEventArgs(pEntityFinder.EntityQuery,
          preserveRowStateList));
      return pWorkState;
    }

    private delegate void FixupCacheCallback(Dictionary<PrimaryKey, Entity> pNotFetchedMap,
        MergeStrategy pMergeStrategy);

    private delegate void FixupCacheAndUpdateResultsCallback(Dictionary<PrimaryKey, Entity> pNotFetchedMap,
        MergeStrategy pMergeStrategy, ICollection pFoundEntities, WorkState pWorkState);

    /// <summary>
    /// A cached row that matches the query locally but was not returned by the server no longer
    /// matches on the data source; it is dropped only when it has no pending edits.
    /// </summary>
    private void FixupCacheForQuery(Dictionary<PrimaryKey, Entity> pNotFetchedMap,
        MergeStrategy pMergeStrategy) {
      foreach (Entity e in pNotFetchedMap.Values) {
        if (e.RowState == DataRowState.Unchanged) {
          e.RemoveFromManager();
        }
      }
    }

    /// <summary>
    /// Same fixup as FixupCacheForQuery, but it also builds the result list from the local matches
    /// that remain. With nothing to remove, every match is added at once.
    /// </summary>
    private void FixupCacheForQueryAndUpdateResults(Dictionary<PrimaryKey, Entity> pNotFetchedMap,
        MergeStrategy pMergeStrategy, ICollection pFoundEntities, WorkState pWorkState) {
      if (pNotFetchedMap.Count > 0) {
        foreach (Entity e in pFoundEntities) {
          if (e.RowState == DataRowState.Unchanged && pNotFetchedMap.ContainsKey(e.PrimaryKey)) {
            e.RemoveFromManager();
          } else {
            pWorkState.Add(e);
          }
        }
      } else { // bulk add
        pWorkState.AddRange(pFoundEntities);
      }
    }

    /// <summary>
    /// A key that was asked for but not returned no longer exists on the data source. How its
    /// cached copy is handled depends on the merge strategy; rows with pending edits are kept under
    /// the preserve strategies.
    /// </summary>
    private void FixupCacheForPkList(Dictionary<PrimaryKey, Entity> pNotFetchedMap,
        MergeStrategy pMergeStrategy) {
      foreach (Entity e in pNotFetchedMap.Values) {
        switch (pMergeStrategy) {
          case MergeStrategy.PreserveChanges:
            if (e.RowState == DataRowState.Unchanged) {
              e.RemoveFromManager();
            }
            break;

          case MergeStrategy.PreserveChangesUpdateOriginal:
            if (e.RowState == DataRowState.Unchanged) {
              e.RemoveFromManager();
            } else if (e.RowState == DataRowState.Modified
                && !e.PrimaryKeyHasChanged) {
              // For PreserveChangesUpdateOriginal a modified row whose server copy is gone is
              // turned into an added row, so the next save inserts it instead of updating a
              // missing record. A changed key is excluded because its original key still refers to
              // the old record.
              e.AcceptChanges();
              e.SetAdded();
            }
            break;

          default:
            // OverwriteChanges and the remaining strategies drop every row except new ones and
            // rows with a changed key, discarding local edits.
            if (e.RowState != DataRowState.Added && !e.PrimaryKeyHasChanged) {
              e.RemoveFromManager();
            }
            break;
        }
      }
    }

    /// <summary>
    /// Per-key version of FixupCacheForPkList that also builds the result list: found entities that
    /// are not in the not-fetched map are not added in this branch.
    /// </summary>
    private void FixupCacheForPkListAndUpdateResults(Dictionary<PrimaryKey, Entity> pNotFetchedMap,
        MergeStrategy pMergeStrategy, ICollection pFoundEntities, WorkState pWorkState) {
      if (pNotFetchedMap.Count > 0) {
        foreach (Entity e in pFoundEntities) {
          if (pNotFetchedMap.ContainsKey(e.PrimaryKey)) {
            switch (pMergeStrategy) {
              case MergeStrategy.PreserveChanges:
                if (e.RowState == DataRowState.Unchanged) {
                  e.RemoveFromManager();
                } else {
                  pWorkState.Add(e);
                }
                break;

              case MergeStrategy.PreserveChangesUpdateOriginal:
                if (e.RowState == DataRowState.Unchanged) {
                  e.RemoveFromManager();
                } else {
                  pWorkState.Add(e);
                  if (e.RowState == DataRowState.Modified && !e.PrimaryKeyHasChanged) {
                    e.AcceptChanges();
                    e.SetAdded();
                  }
                }
                break;

              default:
                if (e.RowState != DataRowState.Added && !e.PrimaryKeyHasChanged) {
                  e.RemoveFromManager();
                } else {
                  pWorkState.Add(e);
                }
                break;
            }
          }
        }
      } else { // bulk add
        pWorkState.AddRange(pFoundEntities);
      }
    }


    /// <summary>
    /// Returns the difference between two lists of Entities.
    /// </summary>
    /// <param name="pFoundList">List to diff with</param>
    /// <param name="pFetchedList">List to diff against</param>
    /// <returns>Entities that exist only in first list</returns>
    private static Dictionary<PrimaryKey, Entity> EntitiesDiff(ICollection pFoundList,
        ICollection pFetchedList) {
      Dictionary<PrimaryKey, Entity> lNotFetchedMap
          = new Dictionary<PrimaryKey, Entity>();
      if (pFoundList.Count == 0) {
        return lNotFetchedMap;
      }

      foreach (Entity lNotFetched in pFoundList) {
        // With constraints on, keys are unique, so Add cannot collide. With constraints off,
        // duplicate keys can occur and the ContainsKey test keeps only the first one.
        if (lNotFetched.PersistenceManager.EnforceConstraints
            || !lNotFetchedMap.ContainsKey(lNotFetched.PrimaryKey)) {
          lNotFetchedMap.Add(lNotFetched.PrimaryKey, lNotFetched);
        }
      }

      foreach (Entity lFetched in pFetchedList) {
        lNotFetchedMap.Remove(lFetched.PrimaryKey);
      }
      return lNotFetchedMap;
    }

    /// <summary>
    /// A disconnected manager reports everything as fetched, so CacheThenDataSource never reaches
    /// the server while offline.
    /// </summary>
    private bool AlreadyFetched(Entity pEntity, EntityRelationLink pLink) {
      if (!IsConnected) {
        return true;
      }
      // Null entities have no real key to follow relations from.
      if (pEntity.IsNullEntity) {
        return true;
      }
      return QueryCache.Contains(new RelationQuery(pEntity.PrimaryKey, pLink));
    }

    private bool AlreadyFetched(IEntityQuery pEntityQuery) {
      if (!IsConnected) {
        return true;
      }
      return QueryCache.Contains(pEntityQuery);
    }

    private bool AlreadyFetched(PrimaryKey pPrimaryKey) {
      if (!IsConnected) {
        return true;
      }
      return QueryCache.Contains(pPrimaryKey);
    }

    private static object[] GetPrimaryKeyValues(DataRow pDataRow) {
      DataColumn[] pkDcs = pDataRow.Table.PrimaryKey;
      object[] pkValues = new object[pkDcs.Length];
      for (int i = 0; i < pkDcs.Length; i++) {
        pkValues[i] = GetPrimaryKeyValue(pDataRow, pkDcs[i]);
      }
      return pkValues;
    }

    /// <summary>
    /// A deleted row has no current version, so its key is read from Original.
    /// </summary>
    private static object GetPrimaryKeyValue(DataRow pDataRow, DataColumn pDataColumn) {
      if (pDataRow.RowState == DataRowState.Deleted) {
        return pDataRow[pDataColumn.ColumnName, DataRowVersion.Original];
      } else {
        return pDataRow[pDataColumn.ColumnName];
      }
    }

    /// <summary>
    /// Gives the incoming table the same key columns, by name, as the local table; Rows.Find and
    /// LoadDataRow in MergeSourceRows depend on this.
    /// </summary>
    private void InitializeSourceAndTargetTable(EntityTable pSourceTable) {
      EntityTable targetTable = GetTable(pSourceTable.RowType);
      DataColumn[] dcs = new DataColumn[targetTable.PrimaryKey.Length];
      for (int i = 0; i < dcs.Length; i++) {
        dcs[i] = pSourceTable.Columns[targetTable.PrimaryKey[i].ColumnName];
      }
      pSourceTable.PrimaryKey = dcs;
      // The first fetch into a table whose schema is not initialized yet merges in the server
      // schema once; later fetches skip it.
      if (!targetTable.IsSchemaInitialized) {
        targetTable.Merge(pSourceTable.Clone());
        targetTable.IsSchemaInitialized = true;
      }
    }

    /// <summary>
    /// Makes sure both tables exist before looking up the relation, and creates the DataRelation
    /// from the entity relation on first use.
    /// </summary>
    private DataRelation ResolveEntityRelation(EntityRelation pEntityRelation) {
      GetTable(pEntityRelation.ChildType);
      GetTable(pEntityRelation.ParentType);
      DataRelation lEntityRelation = mDataSet.Relations[pEntityRelation.RelationName];
      if (lEntityRelation == null) {
        lEntityRelation = pEntityRelation.ToDataRelation(mDataSet);
      }
      return lEntityRelation;
    }


    #endregion

    #region Fetch/Find methods - legacy code

    /// <summary>
    /// Returns the child EntityList for the given parent and
    /// EntityRelation using the default QueryStrategy. Throws an
    /// error if the supplied parent is not related to the child
    /// EntityType specified by the EntityRelation.
    /// </summary>
    /// <param name="pEntity">The parent entity</param>
    /// <param name="pEntityRelation">The relationship to the child 
    /// entity or entities</param>
    public Entity GetChild(Entity pEntity, EntityRelation pEntityRelation) {
      return GetChild(pEntity, pEntityRelation, DefaultQueryStrategy);
    }

    /// <summary>
    /// Returns the child EntityList for the given parent and
    /// EntityRelation. Throws an error if the supplied 
    /// parent is not related to the child EntityType specified by
    /// the EntityRelation.
    /// </summary>
    /// <param name="pEntity">The parent entity</param>
    /// <param name="pEntityRelation">The relationship to the child 
    /// entity or entities</param>
    /// <param name="pQueryStrategy">The FetchStrategy and CacheSearchStrategy
    /// to be used to get the entity</param>
    public Entity GetChild(Entity pEntity, EntityRelation pEntityRelation, QueryStrategy pQueryStrategy) {

      CheckParam(pEntityRelation.ParentType, pEntity);
      CheckParamFetchStrategy(pQueryStrategy);
      if (pEntity.IsNullEntity) {
        return GetNullEntity(pEntityRelation.ChildType);
      }
      return XGetRelated(new Entity[] { pEntity },
          pEntityRelation.ToChild, pQueryStrategy,
          new WorkState(pEntityRelation.ChildType)).GetFirst(this);
    }

    /// <summary>
    /// Returns the child EntityList for the given parent and
    /// EntityRelation using the default QueryStrategy. Throws an
    /// error if the supplied parent is not related to the child
    /// EntityType specified by the EntityRelation.
    /// </summary>
    /// <typeparam name="T">The child EntityType</typeparam>
    /// <param name="pEntity">The parent entity</param>
    /// <param name="pEntityRelation">The relationship to the child 
    /// entity or entities</param>
    public T GetChild<T>(Entity pEntity, EntityRelation pEntityRelation) where T : Entity {
      return GetChild<T>(pEntity, pEntityRelation, DefaultQueryStrategy);
    }

    /// <summary>
    /// Returns the child EntityList for the given parent and
    /// EntityRelation. Throws an error if the supplied 
    /// parent is not related to the child EntityType specified by
    /// the EntityRelation.
    /// </summary>
    /// <typeparam name="T">The child EntityType</typeparam>
    /// <param name="pEntity">The parent entity</param>
    /// <param name="pEntityRelation">The relationship to the child 
    /// entity or entities</param>
    /// <param name="pQueryStrategy">The FetchStrategy and CacheSearchStrategy
    /// to be used to get the entity</param>
    public T GetChild<T>(Entity pEntity, EntityRelation pEntityRelation, QueryStrategy pQueryStrategy) where T : Entity {
      if (!typeof(T).IsAssignableFrom(pEntityRelation.ChildType)) {
        throw new ArgumentException("EntityRelation.ChildType does not match return type");
      }
      return (T)GetChild(pEntity, pEntityRelation, pQueryStrategy);
    }

    /// <summary>
    /// Returns the parent EntityList for the given child and
    /// EntityRelation using the default QueryStrategy. Throws an
    /// error if the supplied child is not related to the parent
    /// EntityType specified by the EntityRelation.
    /// </summary>
    /// <param name="pEntity">The child entity</param>
    /// <param name="pEntityRelation">The relationship to the parent 
    /// entity or entities</param>
    public Entity GetParent(Entity pEntity, EntityRelation pEntityRelation) {
      return GetParent(pEntity, pEntityRelation, DefaultQueryStrategy);
    }

    /// <summary>
    /// Returns the parent EntityList for the given child and
    /// EntityRelation. Throws an error if the supplied 
    /// child is not related to the parent EntityType specified by
    /// the EntityRelation.
    /// </summary>
    /// <param name="pEntity">The child entity</param>
    /// <param name="pEntityRelation">The relationship to the parent 
    /// entity or entities</param>
    /// <param name="pQueryStrategy">The FetchStrategy and CacheSearchStrategy
    /// to be used to get the entity</param>
    public Entity GetParent(Entity pEntity, EntityRelation pEntityRelation, QueryStrategy pQueryStrategy) {

      CheckParam(pEntityRelation.ChildType, pEntity);
      CheckParamFetchStrategy(pQueryStrategy);
      if (pEntity.IsNullEntity) {
        return GetNullEntity(pEntityRelation.ParentType);
      }
      return XGetRelated(new Entity[] { pEntity },
          pEntityRelation.ToParent, pQueryStrategy,
          new WorkState(pEntityRelation.ParentType)).GetFirst(this);
    }

    /// <summary>
    /// Returns the parent EntityList for the given child and
    /// EntityRelation using the default QueryStrategy. Throws an
    /// error if the supplied child is not related to the parent
    /// EntityType specified by the EntityRelation.
    /// </summary>
    /// <typeparam name="T">The parent EntityType</typeparam>
    /// <param name="pEntity">The child entity</param>
    /// <param name="pEntityRelation">The relationship to the parent 
    /// entity or entities</param>
    public T GetParent<T>(Entity pEntity, EntityRelation pEntityRelation) where T : Entity {
      return GetParent<T>(pEntity, pEntityRelation, DefaultQueryStrategy);
    }

    /// <summary>
    /// Returns the parent EntityList for the given child and
    /// EntityRelation. Throws an error if the supplied 
    /// child is not related to the parent EntityType specified by
    /// the EntityRelation.
    /// </summary>
    /// <typeparam name="T">The parent EntityType</typeparam>
    /// <param name="pEntity">The child entity</param>
    /// <param name="pEntityRelation">The relationship to the parent 
    /// entity or entities</param>
    /// <param name="pQueryStrategy">The FetchStrategy and CacheSearchStrategy
    /// to be used to get the entity</param>
    public T GetParent<T>(Entity pEntity, EntityRelation pEntityRelation, QueryStrategy pQueryStrategy) where T : Entity {
      if (!typeof(T).IsAssignableFrom(pEntityRelation.ParentType)) {
        throw new ArgumentException("EntityRelation.ParentType does not match return type");
      }
      return (T)GetParent(pEntity, pEntityRelation, pQueryStrategy);
    }

    /// <summary>
    /// Returns an array of child Entities for the given parent entity
    /// and EntityRelation using the default QueryStrategy. Throws an
    /// error if the supplied parent is not related to the child
    /// EntityType specified by the EntityRelation.
    /// </summary>
    /// <param name="pEntity">The parent entity</param>
    /// <param name="pEntityRelation">The relationship to the child 
    /// entity or entities</param>
    public Entity[] GetChildren(Entity pEntity, EntityRelation pEntityRelation) {
      return GetChildren(pEntity, pEntityRelation, DefaultQueryStrategy);
    }

    /// <summary>
    /// Returns an array of child Entities for the given parent entity
    /// and EntityRelation. Throws an error if the supplied 
    /// parent is not related to the child EntityType specified by
    /// the EntityRelation.
    /// </summary>
    /// <param name="pEntity">The parent entity</param>
    /// <param name="pEntityRelation">The relationship to the child 
    /// entity or entities</param>
    /// <param name="pQueryStrategy">The FetchStrategy and CacheSearchStrategy
    /// to be used to get the entities</param>
    public Entity[] GetChildren(Entity pEntity, EntityRelation pEntityRelation, QueryStrategy pQueryStrategy) {

      CheckParam(pEntityRelation.ParentType, pEntity);
      CheckParamFetchStrategy(pQueryStrategy);
      return XGetRelated(new Entity[] { pEntity },
          pEntityRelation.ToChild, pQueryStrategy,
          new WorkState(pEntityRelation.ChildType)).GetEntityArray();
    }

    /// <summary>
    /// Returns a ManagedEntityList of child Entities for the given
    /// parent entity and EntityRelation using the default QueryStrategy.
    /// Throws an error if the supplied parent is not related to the
    /// child EntityType specified by the EntityRelation.
    /// </summary>
    /// <typeparam name="T">The child EntityType</typeparam>
    /// <param name="pEntity">The parent entity</param>
    /// <param name="pEntityRelation">The relationship to the child 
    /// entity or entities</param>
    /// <param name="pReturnsManagedList">Specifies whether the returned list is managed or not</param>
    public EntityList<T> GetChildren<T>(Entity pEntity, EntityRelation pEntityRelation, bool pReturnsManagedList) where T : Entity {
      return GetChildren<T>(pEntity, pEntityRelation, DefaultQueryStrategy, pReturnsManagedList);
    }

    /// <summary>
    /// Returns an EntityList of child Entities for the given parent entity
    /// and EntityRelation. Throws an error if the supplied 
    /// parent is not related to the child EntityType specified by
    /// the EntityRelation.
    /// </summary>
    /// <typeparam name="T">The child EntityType</typeparam>
    /// <param name="pEntity">The parent entity</param>
    /// <param name="pEntityRelation">The relationship to the child 
    /// entity or entities</param>
    /// <param name="pQueryStrategy">The FetchStrategy and CacheSearchStrategy
    /// to be used to get the entities</param>
    /// <param name="pReturnsManagedList">Specifies whether the returned list is managed or not</param>
    public EntityList<T> GetChildren<T>(Entity pEntity, EntityRelation pEntityRelation, QueryStrategy pQueryStrategy, bool pReturnsManagedList) where T : Entity {
      CheckParam(pEntityRelation.ParentType, pEntity);
      CheckParamFetchStrategy(pQueryStrategy);
      WorkState<T> workState = (WorkState<T>)XGetRelated(new Entity[] { pEntity },
          pEntityRelation.ToChild, pQueryStrategy, new WorkState<T>());

      if (pReturnsManagedList) {
        workState.EntityList.InitializeRelationConstraint(pEntity, pEntityRelation, false);
      }
      return workState.ReturnEntities<T>();
    }

    /// <summary>
    /// Returns an array of child Entities for the given collection of
    /// parent Entities and an EntityRelation. Throws an error if the 
    /// supplied parents are not related to the child EntityType specified by
    /// the EntityRelation.
    /// </summary>
    /// <param name="pEntities">The parent entities</param>
    /// <param name="pEntityRelation">The relationship to the child 
    /// entity or entities</param>
    /// <param name="pQueryStrategy">The FetchStrategy and CacheSearchStrategy
    /// to be used to get the entities</param>
    public Entity[] GetChildren(ICollection pEntities, EntityRelation pEntityRelation, QueryStrategy pQueryStrategy) {
      CheckParam(pEntityRelation.ParentType, pEntities);
      CheckParamFetchStrategy(pQueryStrategy);
      return XGetRelated(pEntities,
          pEntityRelation.ToChild, pQueryStrategy,
          new WorkState(pEntityRelation.ChildType)).GetEntityArray();
    }

    /// <summary>
    /// Returns an EntityList of child Entities for the given collection
    /// of parent Entities and an EntityRelation using the default 
    /// QueryStrategy. Throws an error if the 
    /// supplied parents are not related to the child EntityType specified
    /// by the EntityRelation.
    /// </summary>
    /// <typeparam name="T">The child EntityType</typeparam>
    /// <param name="pEntities">The parent entities</param>
    /// <param name="pEntityRelation">The relationship to the child 
    /// entity or entities</param>
    /// <param name="pQueryStrategy">The FetchStrategy and CacheSearchStrategy
    /// to be used to get the entities</param>
    public EntityList<T> GetChildren<T>(ICollection pEntities, EntityRelation pEntityRelation,
        QueryStrategy pQueryStrategy) where T : Entity {
      CheckParam(pEntityRelation.ParentType, pEntities);
      CheckParamFetchStrategy(pQueryStrategy);
      return XGetRelated(pEntities,
          pEntityRelation.ToChild, pQueryStrategy,
          new WorkState<T>()).ReturnEntities<T>();
    }

    /// <summary>
    /// Returns an array of parent Entities for the given collection of
    /// child Entities and an EntityRelation. Throws an error if the 
    /// supplied children are not related to the parent EntityType specified by
    /// the EntityRelation.
    /// </summary>
    /// <param name="pEntities">The child entities</param>
    /// <param name="pEntityRelation">The relationship to the parent 
    /// entity or entities</param>
    /// <param name="pQueryStrategy">The FetchStrategy and CacheSearchStrategy
    /// to be used to get the entities</param>
    public Entity[] GetParents(ICollection pEntities, EntityRelation pEntityRelation, QueryStrategy pQueryStrategy) {

      CheckParam(pEntityRelation.ChildType, pEntities);
      CheckParamFetchStrategy(pQueryStrategy);
      return XGetRelated(pEntities,
          pEntityRelation.ToParent, pQueryStrategy,
          new WorkState(pEntityRelation.ParentType)).GetEntityArray();
    }

    /// <summary>
    /// Returns an EntityList of parent Entities for the given collection
    /// of child Entities and an EntityRelation using the default 
    /// QueryStrategy. Throws an error if the 
    /// supplied children are not related to the parent EntityType specified
    /// by the EntityRelation.
    /// </summary>
    /// <typeparam name="T">The parent EntityType</typeparam>
    /// <param name="pEntities">The child entities</param>
    /// <param name="pEntityRelation">The relationship to the parent 
    /// entity or entities</param>
    /// <param name="pQueryStrategy">The FetchStrategy and CacheSearchStrategy
    /// to be used to get the entities</param>
    public EntityList<T> GetParents<T>(ICollection pEntities, EntityRelation pEntityRelation,
        QueryStrategy pQueryStrategy) where T : Entity {
      CheckParam(pEntityRelation.ChildType, pEntities);
      CheckParamFetchStrategy(pQueryStrategy);
      return XGetRelated(pEntities,
          pEntityRelation.ToParent, pQueryStrategy,
          new WorkState<T>()).ReturnEntities<T>();
    }

    /// <summary>
    /// Returns true if the two entities are related through the given EntityRelation.
    /// </summary>
    /// <param name="pParentEntity">The parent entity</param>
    /// <param name="pChildEntity">The child entity</param>
    /// <param name="pEntityRelation">The relationship to check</param>
    public bool AreRelated(Entity pParentEntity, Entity pChildEntity, EntityRelation pEntityRelation) {
      object[] lParentValues = pParentEntity.GetColumnValues(pEntityRelation.ParentColumns);
      object[] lChildValues = pChildEntity.GetColumnValues(pEntityRelation.ChildColumns);
      return CollectionFns.Equals((ICollection)lParentValues, (ICollection)lChildValues);
    }

    /// <summary>
    /// Gets the null entity for the given entity type.
    /// </summary>
    /// <param name="pEntityType">An entity type that inherits from <see cref="Entity"/></param>
    public Entity GetNullEntity(Type pEntityType) {
      if (!typeof(Entity).IsAssignableFrom(pEntityType)) {
        throw new ArgumentException("The entityType argument must derive from FensaFen.Persistence.Entity");
      }
      Entity lNullEntity;
      if (mNullEntityMap.TryGetValue(pEntityType, out lNullEntity)) {
        return lNullEntity;
      }
      // Built once per type and cached until Clear. NewRow creates the row without adding it to
      // the table, so it is never saved.
      lNullEntity = (Entity)GetTable(pEntityType).NewRow();
      // Non-nullable columns are filled with zero-like defaults so the null entity can be read
      // without DBNull errors. Other column types are left at their table defaults.
      DefaultNullEntityRequiredFields(lNullEntity);
      lNullEntity.UpdateNullEntity();
      lNullEntity.SetNullEntity();
      mNullEntityMap[pEntityType] = lNullEntity;
      return lNullEntity;
    }

    /// <summary>
    /// Gets the null entity for the given entity type.
    /// </summary>
    /// <typeparam name="T">An entity type that inherits from <see cref="Entity"/></typeparam>
    public T GetNullEntity<T>() where T : Entity {
      return (T)GetNullEntity(typeof(T));
    }

    private static void DefaultNullEntityRequiredFields(Entity pEntity) {
      foreach (DataColumn lDc in pEntity.Table.Columns) {
        if (!lDc.AllowDBNull) {
          Type lType = lDc.DataType;
          if (lType == typeof(int)) {
            pEntity[lDc] = 0;
          } else if (lType == typeof(long)) {
            pEntity[lDc] = 0L;
          } else if (lType == typeof(short)) {
            pEntity[lDc] = (short)0;
          } else if (lType == typeof(byte)) {
            pEntity[lDc] = (byte)0;
          } else if (lType == typeof(DateTime)) {
            pEntity[lDc] = DateTime.MinValue;
          } else if (lType == typeof(string)) {
            pEntity[lDc] = string.Empty;
          } else if (lType == typeof(decimal)) {
            pEntity[lDc] = 0.0m;
          } else if (lType == typeof(bool)) {
            pEntity[lDc] = false;
          } else if (lType == typeof(byte[])) {
            pEntity[lDc] = new byte[0];
          } else if (lType == typeof(float)) {
            pEntity[lDc] = 0f;
          } else if (lType == typeof(double)) {
            pEntity[lDc] = 0d;
          } else if (lType == typeof(Guid)) {
            pEntity[lDc] = Guid.Empty;
          }
        }
      }
    }
    #endregion

    #region RefetchEntity

    /// <summary>
    /// Refetches the entity from its data source using OverwriteChanges
    /// as the merge strategy.
    /// </summary>
    /// <param name="pEntity">Entity to refetch</param>
    public void RefetchEntity(Entity pEntity) {
      this.RefetchEntity(pEntity, MergeStrategy.OverwriteChanges);
    }

    /// <summary>
    /// Refetches the entity from its data source using the specified merge strategy.
    /// </summary>
    /// <param name="pEntity">Entity to refetch</param>
    /// <param name="pMergeStrategy">The merge strategy to use while 
    /// updating the entity</param>
    public void RefetchEntity(Entity pEntity, MergeStrategy pMergeStrategy) {
      switch (pMergeStrategy) {
        case MergeStrategy.OverwriteChanges:
        case MergeStrategy.PreserveChangesUpdateOriginal:
        case MergeStrategy.PreserveChangesUnlessOriginalObsolete:
          break;
        default:
          throw new ArgumentOutOfRangeException("pMergeStrategy",
              "Invalid MergeStrategy for this operation");
      }

      // A detached entity has no cached key to refetch. An entity still marked deleted after the
      // refetch is dropped from the cache.
      if (pEntity.RowState != DataRowState.Detached) {
        PrimaryKeyList lPkList = PrimaryKeyList.FromEntity(pEntity);
        this.RefetchEntities(lPkList, pMergeStrategy);
        if (pEntity.RowState == DataRowState.Deleted) {
          pEntity.RemoveFromManager();
        }
      }
    }
    #endregion

    #region Refetch methods

    /// <summary>
    /// Refetches the Entities from their data source using the
    /// specified merge strategy.
    /// </summary>
    /// <typeparam name="T">The Entity type</typeparam>
    /// <param name="pEntities">The entities to 
    /// refetch</param>
    /// <param name="pMergeStrategy">The merge strategy to use while 
    /// updating the entities</param>
    public void RefetchEntities<T>(IEnumerable<T> pEntities, MergeStrategy pMergeStrategy) where T : Entity {
      if (typeof(T).IsAbstract) {
        // The collection may contain Entities from multiple tables - partition and refetch for each table
        foreach (IEnumerable lEntities in CollectionFns.PartitionByType(pEntities)) {
          PrimaryKeyList lPkList = PrimaryKeyList.FromEntities(lEntities);
          this.RefetchEntities(lPkList, pMergeStrategy);
        }
      } else {
        PrimaryKeyList lPkList = PrimaryKeyList.FromEntities(pEntities);
        this.RefetchEntities(lPkList, pMergeStrategy);
      }
      // Rows the refetch left deleted are removed from the manager so they are not sent as deletes
      // on the next save.
      foreach (var lEntity in pEntities) {
        if (lEntity.RowState == DataRowState.Deleted) {
          lEntity.RemoveFromManager();
        }
      }
    }

    /// <summary>
    /// Refetches the Entities specified by the PrimaryKeyList using the 
    /// specified merge strategy.
    /// </summary>
    /// <param name="pPkList">The PrimaryKeyList specifies which entities 
    /// to refetch</param>
    /// <param name="pMergeStrategy">The merge strategy to use while 
    /// updating the entities</param>
    public void RefetchEntities(PrimaryKeyList pPkList, MergeStrategy pMergeStrategy) {
      // Nothing to refetch; also skips the server round trip.
      if (pPkList.Count == 0) {
        return;
      }
      if (!EntityTypeInfo.GetByType(pPkList.EntityType, DataSourceExtension).CanQueryByPrimaryKey) {
        throw new ArgumentException("Refetch does not currently support this type:" + pPkList.EntityType.FullName);
      }
      QueryStrategy lQueryStrategy
          = new QueryStrategy(FetchStrategy.DataSourceOnly, pMergeStrategy);
      XFetch(pPkList, lQueryStrategy, new WorkState(pPkList.EntityType));
    }

    /// <summary>
    /// Refetches the Entities from this PersistenceManager that match
    /// the DataRowState
    /// </summary>
    /// <param name="pDataRowState">The DataRowState to filter on</param>
    /// <param name="pMergeStrategy">The merge strategy to use while 
    /// updating the entities</param>
    public void RefetchEntities(DataRowState pDataRowState, MergeStrategy pMergeStrategy) {
      // One list reused per table, because RefetchEntities expects keys of a single entity type.
      var entities = new List<Entity>();
      foreach (EntityTable et in mDataSet.Tables) {
        entities.Clear();
        foreach (Entity e in et.Rows) {
          if ((e.RowState & pDataRowState) > 0) {
            entities.Add(e);
          }
        }
        if (entities.Count > 0) {
          this.RefetchEntities(entities, pMergeStrategy);
        }
      }
    }

    #endregion

    #region Checkpoint methods

    /// <summary>
    /// Starts a new checkpoint which can subsequently be rolled back.
    /// </summary>
    /// <returns>Current depth of checkpoints</returns>
    public int BeginCheckpoint() {
      // Checkpoints nest: each new one is a child of the current one, and the returned depth
      // counts that nesting.
      AuthHelper.Instance.FailIfNotAuthorized(AuthorizationRight.Checkpointing);
      if (mCheckpoint == null) {
        mCheckpoint = new Checkpoint(this);
      } else {
        mCheckpoint = mCheckpoint.AddCheckpoint();
      }
      return mCheckpoint.GetDepth();
    }

    /// <summary>
    /// Gets the depth of checkpointing currently being performed.
    /// </summary>
    /// <returns>Current checkpoint depth</returns>
    public int GetCheckpointDepth() {
      if (mCheckpoint == null) {
        return 0;
      } else {
        return mCheckpoint.GetDepth();
      }
    }

    /// <summary>
    /// Clears all levels of checkpointing without rolling back. Call this 
    /// method to indicate that no rollback is required.
    /// </summary>
    public void ClearCheckpoints() {
      // Walks up to the root and releases the whole chain without rolling back.
      while (mCheckpoint != null) {
        mCheckpoint = mCheckpoint.ParentCheckpoint;
      }
      mCheckpoint = null;
    }

    /// <summary>
    /// Rolls back the last checkpoint taken.
    /// </summary>
    /// <returns>Current depth of checkpoints</returns>
    public int RollbackCheckpoint() {
      return RollbackCheckpoint(1);
    }

    /// <summary>
    /// Rolls back the checkpoints.
    /// </summary>
    /// <param name="pCount">Number of checkpoints to rollback</param>
    /// <returns>Current depth of checkpoints</returns>
    public int RollbackCheckpoint(int pCount) {
      // Rolls back pCount levels, innermost first. IsCheckpointing is false while
      // mRollbackInProgress is set, so changes made during the rollback are not recorded into a
      // checkpoint. If pCount exceeds the depth, the loop stops at the root and returns 0.
      if (!IsCheckpointing) {
        throw new System.InvalidOperationException("This PersistenceManager is not currently checkpointing");
      }
      try {
        mRollbackInProgress = true;
        while (pCount > 0) {
          mCheckpoint.Rollback(this);
          pCount--;
          mCheckpoint = mCheckpoint.ParentCheckpoint;
          if (mCheckpoint == null) {
            // When no active checkpoints exist, we can't check depth
            // return immediately
            return 0;
          }
        }
      } finally {
        mRollbackInProgress = false;
      }
      return mCheckpoint.GetDepth();
    }

    /// <summary>
    /// Roll back all checkpoints currently in progress.
    /// </summary>
    public void RollbackCheckpoints() {
      // With no checkpoints the depth is 0, so the call below throws InvalidOperationException
      // because nothing is checkpointing.
      RollbackCheckpoint(GetCheckpointDepth());
    }

    #endregion Checkpoint methods

    #region AddEntity
    /// <summary>
    /// Create a new entity of the given type and gives it a temp PK based on 
    /// the PkGenerator for this type (if any).
    /// </summary>
    /// <param name="pEntityType">An entity type that inherits from <see cref="FensaFen.Persistence.Entity"/></param>
    public Entity CreateEntity(Type pEntityType) {
      if (!typeof(Entity).IsAssignableFrom(pEntityType)) {
        throw new ArgumentOutOfRangeException("pEntityType",
            "CreateEntity can only create entities that derive from FensaFen.Persistence.Entity");
      }
      Entity lEntity = GetTable(pEntityType).NewRow() as Entity;
      return lEntity;
    }

    /// <summary>
    /// Create a new entity of the given type and gives it a temp PK based on 
    /// the PkGenerator for this type (if any).
    /// </summary>
    /// <typeparam name="T">An entity type that inherits from <see cref="FensaFen.Persistence.Entity"/></typeparam>
    public T CreateEntity<T>() where T : Entity {
      Entity lEntity = GetTable(typeof(T)).NewRow() as Entity;
      return lEntity as T;
    }

    /// <summary>
    /// Adds an entity to this PersistenceManager.
    /// </summary>
    /// <param name="pEntity"></param>
    public void AddEntity(Entity pEntity) {
      pEntity.Table.Rows.Add(pEntity);
    }

    /// <summary>
    /// Adds a collection of entities to this PersistenceManager.
    /// </summary>
    /// <param name="pEntities"></param>
    public void AddEntities(IEnumerable pEntities) {
      foreach (Entity e in pEntities) {
        AddEntity(e);
      }
    }
    #endregion AddEntity

    #region RemoveEntity
    /// <summary>
    /// Removes the supplied entity from this PersistenceManager.
    /// </summary>
    /// <param name="pEntity">Entity to remove</param>
    public void RemoveEntity(Entity pEntity) {
      this.RemoveEntity(pEntity, false);
    }

    /// <summary>
    /// Removes the supplied entity from this PersistenceManager.
    /// </summary>
    /// <param name="pEntity">Entity to remove</param>
    /// <param name="pClearQueryCache"><c>true</c> clears this PersistenceManager's
    /// query cache</param>
    public void RemoveEntity(Entity pEntity, bool pClearQueryCache) {
      // Removing the row detaches it without marking it deleted, so a save does not delete it on
      // the data source.
      pEntity.Table.Rows.Remove(pEntity);
      if (pClearQueryCache) {
        QueryCache.Clear();
      }
    }

    /// <summary>
    /// Removes the supplied entities from this PersistenceManager.
    /// </summary>
    /// <param name="pEntities">A collection of entities to remove</param>
    public void RemoveEntities(IEnumerable pEntities) {
      RemoveEntities(pEntities, false);
    }

    /// <summary>
    /// Removes the supplied entities from this PersistenceManager.
    /// </summary>
    /// <param name="pEntities">A collection of entities to remove</param>
    /// <param name="pClearQueryCache"><c>true</c> clears this PersistenceManager's
    /// query cache</param>
    public void RemoveEntities(IEnumerable pEntities, bool pClearQueryCache) {
      // must rely on remove triggering list updates
      foreach (Entity e in new IterIsolate(pEntities)) {
        e.Table.Rows.Remove(e);
      }
      if (pClearQueryCache) {
        QueryCache.Clear();
      }
    }

    /// <summary>
    /// Removes the entities from this PersistenceManager that match 
    /// the specified Type and DataRowState and clears the query cache.
    /// </summary>
    /// <param name="pEntityType">The entity type to filter by</param>
    /// <param name="pDataRowState">A column will be included if it is in one
    /// of the specified versions</param>
    public void RemoveEntities(Type pEntityType, DataRowState pDataRowState) {
      EntityTable lTable = GetTable(pEntityType);
      // must rely on remove triggering list updates
      foreach (DataRow dr in new IterIsolate(lTable.Rows)) {
        if ((dr.RowState & pDataRowState) > 0) {
          lTable.Rows.Remove(dr);
        }
      }
      QueryCache.Clear();
    }

    /// <summary>
    /// Removes all of the entities from this PersistenceManager that match the specified DataRowState.
    /// </summary>
    /// <param name="pDataRowState">A bit mask that contains one or more members
    /// of <see cref="System.Data.DataRowState" />.</param>
    public void RemoveEntities(DataRowState pDataRowState) {
      foreach (DataTable dt in mDataSet.Tables) {
        foreach (DataRow dr in new IterIsolate(dt.Rows)) {
          if ((dr.RowState & pDataRowState) > 0) {
            dt.Rows.Remove(dr);
          }
        }
      }
      QueryCache.Clear();
    }
    #endregion Remove Entity

    #region Connection methods
    /// <summary>
    /// Connects this PersistenceManager to its persistence server if not already connected.
    /// </summary>
    public void Connect() {
      // The proxy is reconnected before the flag is set, so a failed reconnect leaves the manager
      // disconnected. The failure then goes to PersistenceServerError and is rethrown unless a
      // handler marks it handled.
      if (!mIsConnected) {
        try {
          ((PersistenceServerProxy)PersistenceServer).Reconnect();
          mIsConnected = true;
        } catch (Exception e) {
          PersistenceManager.Log.Warn(e);
          HandlePersistenceServerException(e, true, PersistenceOperation.Connect);
        }
      }
    }

    /// <summary>
    /// Disconnects this PersistenceManager from its persistence server.
    /// </summary>
    public void Disconnect() {
      // The flag is cleared first so that everything after it treats the manager as offline, even
      // if the proxy disconnect throws.
      mIsConnected = false;
      PersistenceServerProxy lProxy = mPersistenceServerProxy as PersistenceServerProxy;
      if (lProxy != null) {
        lProxy.Disconnect();
      }
    }

    /// <summary>
    /// Checks the status of the data source key with the given name.
    /// </summary>
    /// <param name="pDataSourceKeyName">Name of the data source key</param>
    public DataSourceKeyStatus CheckDataSourceKey(string pDataSourceKeyName) {
      if (string.IsNullOrEmpty(pDataSourceKeyName)) {
        return DataSourceKeyStatus.UnableToLocate;
      }
      return PersistenceServer.CheckDataSourceKey(pDataSourceKeyName);
    }

    /// <summary>
    /// Checks the status of the given data source key.
    /// </summary>
    /// <param name="pDataSourceKey">The data source key</param>
    public DataSourceKeyStatus CheckDataSourceKey(IDataSourceKey pDataSourceKey) {
      if (pDataSourceKey == null) {
        return DataSourceKeyStatus.UnableToLocate;
      }
      return CheckDataSourceKey(pDataSourceKey.Name);
    }

    /// <summary>
    /// Gets the data source key for the given entity type.
    /// </summary>
    /// <param name="pEntityType">An entity type that inherits from <see cref="Entity"/></param>
    public IDataSourceKey GetDataSourceKey(Type pEntityType) {
      if (!typeof(Entity).IsAssignableFrom(pEntityType)) {
        throw new ArgumentException("GetDataSourceKey only accepts types that derive from FensaFen.Persistence.Entity");
      }
      return this.DataSourceResolver.GetDataSourceKey(pEntityType);
    }
    #endregion

    #region GetMethods

    #region GetTable

    /// <summary>
    /// Gets the EntityTable for the given type. If the EntityTable 
    /// does not exit, EntityQuery.GetSchemaQuery is executed to initialize the table. 
    /// This table is a record containing entity level data and the EntityColumns for the given type.
    /// </summary>
    /// <param name="pEntityType">An entity type that inherits from <see cref="Entity"/></param>
    public EntityTable GetTable(Type pEntityType) {
      if (!typeof(Entity).IsAssignableFrom(pEntityType)) {
        throw new ArgumentException(string.Format("GetTable requires the entity type to inherit from Entity. {0} does not.", pEntityType));
      }
      EntityTable et = GetTableFromMap(pEntityType);
      if (et != null) {
        return et;
      }
      return CreateTableAndInitialize(pEntityType);
    }
    #endregion GetTable

    #region GetEntityColumns
    /// <summary>
    /// Gets the EntityColumns for the given type
    /// </summary>
    /// <param name="pEntityType">An entity type that inherits from <see cref="Entity"/></param>
    [Obsolete("Use EntityColumn.GetEntityColumns - will be removed after 6/1/2007")]
    public ICollection<EntityColumn> GetEntityColumns(Type pEntityType) {
      return EntityColumn.GetEntityColumns(pEntityType);
    }

    #endregion GetEntityColumns
    #endregion GetMethods

    #region GenerateId methods

    /// <summary>
    /// Generates an id value for the specified Entity and EntityColumn
    /// by asking this PersistenceManager's DataSourceResolver 
    /// for the EntityType's IdGenerator.
    /// </summary>
    /// <param name="pEntity">The Entity for which an id should be generated</param>
    /// <param name="pEntityColumn">The column which identifies which part of
    /// the entity should get an id</param>
    public void GenerateId(Entity pEntity, EntityColumn pEntityColumn) {
      // The column must belong to this exact runtime type, not a base type, because the id
      // generator and table are looked up by the entity's type.
      if (pEntity.GetType() != pEntityColumn.EntityType) {
        string lMsg = string.Format("The EntityType '{0}' for Column '{1}' must be of EntityType '{2}'", pEntityColumn.EntityType, pEntityColumn.ColumnName, pEntity.GetType());
        throw new ArgumentException("pEntityColumn", lMsg);
      }
      // Locked together with MapTempIdsToRealIds so that new temp ids and their registration
      // cannot interleave with a save that maps them.
      lock (this) {
        this.mIdEntityColumns.Add(pEntityColumn);
        IIdGenerator lGenerator = this.DataSourceResolver.GetIdGenerator(pEntity.GetType());
        if (lGenerator is NullIdGenerator) {
          throw new FensaFenException("Unable to locate a valid IdGenerator");
        }
        string lCol = pEntityColumn.ColumnName;
        DataColumn lDcol = pEntity.Table.Columns[lCol];
        // The runtime schema decides autoincrement; a mismatching object-model flag is logged and
        // then overwritten.
        if (lDcol.AutoIncrement != pEntityColumn.IsAutoIncrementing) {
          string logMsg = "EntityColumn: '" + lCol + "' defined via OM has a different IsAutoIncrement setting than that discovered at runtime";
          PersistenceManager.Log.Error(logMsg);
          pEntityColumn.IsAutoIncrementing = lDcol.AutoIncrement;
        }
        // Each new temp id is recorded as unmapped; AllTempIdsMapped later decides from these
        // entries whether the generators can be reset after a save.
        object newPkTempId = pEntity[lCol] = lGenerator.GetNextTempId(pEntityColumn);
        AddToMappedTempIds(new UniqueId(pEntityColumn, newPkTempId));
      }
    }
    #endregion GenerateId methods

    #region ForceIdFixup()
    /// <summary>
    /// Forces fix up to be applied to temp ids before any save activity.
    /// </summary>
    /// <remarks>If it is known ahead of time that temp ids will need to be replaced this may be called as an optimization. For example, 
    /// if an id generator is planning on requiring temp ids in the widest possible context then it can just be called right away to send them on their way.
    /// </remarks>
    public void ForceIdFixup() {
      // Maps every outstanding temp id to a real one now, without saving any rows.
      PrepareSave(BuildChangedList(mDataSet), FixupTempIds.All);
    }
    #endregion
    #region ImportEntities()
    /// <summary>
    /// Import entities in IEnumerable to this PersistenceManager from their own PersistenceManagers using the specified MergeStrategy.
    /// </summary>
    /// <param name="pEntities">Entities that may come from multiple PersistenceManagers</param>
    /// <param name="pMergeStrategy">MergeStrategy that controls how to resolve incoming data with existing in the target PersistenceManager</param>
    public void ImportEntities(IEnumerable pEntities, MergeStrategy pMergeStrategy) {
      var entitiesMap = new Dictionary<PersistenceManager, List<Entity>>();
      foreach (Entity e in pEntities) {
        // Null entities and entities already in this manager are skipped. The rest are grouped by
        // their source manager, because each EntitySet is built from a single manager.
        if (!e.IsNullEntity && !object.Equals(e.PersistenceManager, this)) {
          List<Entity> addedList = null;
          if (entitiesMap.TryGetValue(e.PersistenceManager, out addedList)) {
            addedList.Add(e);
          } else {
            addedList = new List<Entity>();
            addedList.Add(e);
            entitiesMap.Add(e.PersistenceManager, addedList);
          }
        }
      }
      foreach (KeyValuePair<PersistenceManager, List<Entity>> pair in entitiesMap) {
        EntitySet es = new
            EntitySet(pair.Key, pair.Value);
        es.Merge(this, new RestoreStrategy(false, false, pMergeStrategy));
      }
    }
    #endregion
    #region Cache Methods
    /// <summary>
    /// Clears this PersistenceManager's query cache.
    /// </summary>
    [Obsolete("Use QueryCache.Clear()")]
    public void ClearQueryCache() {
      this.QueryCache.Clear();
    }
    #endregion

    #region Registration and Invoke
    /// <summary>
    /// Invokes a method on the FensaFen server. The method must be static/shared
    /// and cannot be overloaded. The arguments must be serializable and the
    /// method must return a serializable object. The method will run on the
    /// server in the same security context as the rest of the server methods.
    /// </summary>
    /// <param name="pDelegate">The method to invoke expressed as a ServerRpcDelegate</param>
    /// <param name="pArgs">Any number of arguments that will be 
    /// passed into the server method</param>
    /// <returns>The object returned by the server method</returns>
    public object InvokeServerMethod(ServerRpcDelegate pDelegate, params object[] pArgs) {
      // Only static methods can be called on the server, because there is no instance there to
      // call them on.
      if (pDelegate.Target != null) {
        throw new System.InvalidOperationException("The ServerRpcDelegate may only refer to static (C#) or shared (VB) methods.  It cannot refer to instance methods.");
      }
      Type lType = pDelegate.Method.DeclaringType;
      string lMethod = pDelegate.Method.Name;
      return InvokeServerMethod(pDelegate.GetType(), lType.AssemblyQualifiedName, lMethod, pArgs);
    }

    /// <summary>
    /// Invokes a method on the FensaFen server. The method must be static/shared,
    /// must accept a PersistenceManager as the first argument and cannot be overloaded.
    /// The additional arguments must be serializable and the
    /// method must return a serializable object. The method will run on the
    /// server in the same security context as the rest of the server methods.
    /// The PersistenceManager that is sent down to the server is a limited
    /// emulation of the client-side PersistenceManager and not all operations 
    /// will be supported.
    /// </summary>
    /// <param name="pDelegate">The method to invoke expressed as a ServerRpcPersistenceDelegate</param>
    /// <param name="pArgs">Any number of arguments that will be 
    /// passed into the server method</param>
    /// <returns>The object returned by the server method</returns>
    public object InvokeServerMethod(ServerRpcPersistenceDelegate pDelegate, params object[] pArgs) {
      if (pDelegate.Target != null) {
        throw new System.InvalidOperationException("The ServerRpcPersistenceDelegate may only refer to static (C#) or shared (VB) methods.  It cannot refer to instance methods.");
      }
      Type lType = pDelegate.Method.DeclaringType;
      string lMethod = pDelegate.Method.Name;
      return InvokeServerMethod(pDelegate.GetType(), lType.AssemblyQualifiedName, lMethod, pArgs);
    }

    /// <summary>
    /// Invokes a method on the FensaFen server. The method must be static/shared
    /// and cannot be overloaded. The arguments must be serializable and the
    /// method must return a serializable object. The method will run on the
    /// server in the same security context as the rest of the server methods.
    /// </summary>
    /// <param name="pTypeName">The assembly qualified type name e.g. 'Demo.Entities.Employee, Demo.Entities'</param>
    /// <param name="pMethodName">The name of the method to execute</param>
    /// <param name="pArgs">Any number of arguments that will be 
    /// passed into the server method</param>
    /// <returns>The object returned by the server method</returns>
    public object InvokeServerMethod(string pTypeName, string pMethodName, params object[] pArgs) {
      if (!IsAssemblyQualifiedTypeName(pTypeName)) {
        throw new ArgumentException("Type name must be an assembly qualified type name.  e.g. 'Demo.Entities.Employee, Demo.Entities'");
      }
      return InvokeServerMethod(null, pTypeName, pMethodName, pArgs);
    }

    /// <summary>
    /// Invokes a method on the FensaFen server. The method must be static/shared,
    /// must accept a PersistenceManager as the first argument and cannot be overloaded.
    /// The additional arguments must be serializable and the
    /// method must return a serializable object. The method will run on the
    /// server in the same security context as the rest of the server methods.
    /// The PersistenceManager that is sent down to the server is a limited
    /// emulation of the client-side PersistenceManager and not all operations 
    /// will be supported.
    /// </summary>
    /// <param name="pDelegate">The method to invoke expressed as a ServerRpcPersistenceDelegate</param>
    /// <param name="pUserState">The UserState may be of any type and is for the caller's use</param>
    /// <param name="pArgs">Any number of arguments that will be 
    /// passed into the server method</param>
    public void InvokeServerMethodAsync(ServerRpcPersistenceDelegate pDelegate,
        object pUserState, params object[] pArgs) {
      if (pDelegate.Target != null) {
        throw new System.InvalidOperationException("The ServerRpcPersistenceDelegate may only refer to static (C#) or shared (VB) methods.  It cannot refer to instance methods.");
      }
      Type lType = pDelegate.Method.DeclaringType;
      string lMethod = pDelegate.Method.Name;
      InvokeServerMethodAsync(pDelegate.GetType(), lType.AssemblyQualifiedName, lMethod, pUserState, pArgs);
    }

    /// <summary>
    /// Invokes a method on the FensaFen server. The method must be static/shared
    /// and cannot be overloaded. The arguments must be serializable and the
    /// method must return a serializable object. The method will run on the
    /// server in the same security context as the rest of the server methods.
    /// </summary>
    /// <param name="pTypeName">The assembly qualified type name e.g. 'Demo.Entities.Employee, Demo.Entities'</param>
    /// <param name="pMethodName">The name of the method to execute</param>
    /// <param name="pUserState">The UserState may be of any type and is for the caller's use</param>
    /// <param name="pArgs">Any number of arguments that will be 
    /// passed into the server method</param>
    public void InvokeServerMethodAsync(string pTypeName,
        string pMethodName, object pUserState, params object[] pArgs) {
      InvokeServerMethodAsync(null, pTypeName, pMethodName,
          pUserState, pArgs);
    }

    /// <summary>
    /// Register the supplied ClientNotifyDelegate to be called when an event happens on the server.
    /// The supplied ServerNotifyDelegate is called immediately to ready the server to notify a client.
    /// 
    /// Multiple events may use a single token to share a callback on the client. Each event should 
    /// provide it's supplied value and reference it in the callback through a cast of the UserToken.
    /// </summary>
    /// <param name="pServerDelegate">Specifies the method to execute on the server. Typically, this method
    /// should register a listener to notify when the event occurs.</param>
    /// <param name="pClientDelegate">Specifies the method to execute on the client when one 
    /// of the registered events occur.</param>
    /// <param name="pUserToken">Supplied to the client delegate for easier callback processing.</param>
    /// <param name="pClientArgs">Optional arguments to pass into the client delegate every time the callback gets
    /// invoked.</param>
    public void RegisterCallback(ServerNotifyDelegate pServerDelegate,
        ClientNotifyDelegate pClientDelegate, object pUserToken, params object[] pClientArgs) {
      AuthHelper.Instance.FailIfNotAuthorized(AuthorizationRight.ServerPush);
      if (pServerDelegate.Target != null) {
        throw new System.InvalidOperationException("The ServerNotifyDelegate may only refer to static (C#) or shared (VB) methods.  It cannot refer to instance methods.");
      }
      Type lType = pServerDelegate.Method.DeclaringType;
      string lMethod = pServerDelegate.Method.Name;
      RegisterCallback(lType.AssemblyQualifiedName, lMethod, pClientDelegate, pUserToken, pClientArgs);
    }

    /// <summary>
    /// Register the supplied ClientNotifyDelegate to be called when an event happens on the server.
    /// The supplied ServerNotifyDelegate is called immediately to ready the server to notify a client.
    /// 
    /// Multiple events may use a single token to share a callback on the client. Each event should 
    /// provide it's supplied value and reference it in the callback through a cast of the UserToken.
    /// </summary>
    /// <param name="pServerTypeName">The type containing the server side method to register</param>
    /// <param name="pServerMethodName">The method to execute on the server. Typically, 
    /// this method should register a listener to notify when the event occurs.</param>
    /// <param name="pClientDelegate">Specifies the method to execute on the client when one 
    /// of the registered events occur.</param>
    /// <param name="pUserToken">Supplied to the client delegate for easier callback processing.</param>
    /// <param name="pClientArgs">Optional arguments to pass into the client delegate every time the callback gets
    /// invoked.</param>
    public void RegisterCallback(string pServerTypeName, string pServerMethodName,
        ClientNotifyDelegate pClientDelegate, object pUserToken, params object[] pClientArgs) {
      AuthHelper.Instance.FailIfNotAuthorized(AuthorizationRight.ServerPush);
      // Server-side managers use a server rather than a proxy, so callbacks are client-only.
      PersistenceServerProxy lProxy = this.PersistenceServer as PersistenceServerProxy;
      if (lProxy == null) {
        throw new NotSupportedException("RegisterCallback cannot be called from server code");
      }
      lProxy.RegisterCallback(mSessionBundle, pServerTypeName, pServerMethodName,
          pClientDelegate, pUserToken, pClientArgs);
    }

    /// <summary>
    /// Call unregister on the supplied callback instance.
    /// </summary>
    public void CancelCallback(object pUserToken) {
      PersistenceServerProxy lProxy = this.PersistenceServer as PersistenceServerProxy;
      if (lProxy == null) {
        throw new NotSupportedException("CancelCallback cannot be called from server code");
      }
      lProxy.CancelCallback(pUserToken);
    }
    #endregion Registration and Invoke

    #region Internal members
#pragma warning disable 1591
    private IPersistenceServer PersistenceServer {
      get {
        return mPersistenceServerProxy;
      }
    }

    /// <summary>
    /// Set of ids collected during CreateEntity and
    /// used during SaveChanges.
    /// </summary>
    internal FensaFen.Util.Set<EntityColumn> IdEntityColumns {
      get { return mIdEntityColumns; }
    }

    internal List<EntityRelationLink> PublishRelationList {
      get {
        if (null == mPublishRelationList) {
          mPublishRelationList = new List<EntityRelationLink>();
        }
        return mPublishRelationList;
      }
    }

    /// <summary>
    /// Keeps only the id columns whose entity table is present in the given DataSet.
    /// </summary>
    internal Set<EntityColumn> FilterColumns(Set<EntityColumn> pEntityColumns, DataSet pDataSet) {
      var lSet = new Set<EntityColumn>();
      foreach (EntityColumn lEntityColumn in pEntityColumns) {
        if (pDataSet.Tables.Contains(EntityTable.GetTableName(lEntityColumn.EntityType))) {
          lSet.Add(lEntityColumn);
        }
      }
      return lSet;
    }

    /// <summary>
    /// Gives an autoincrement key column a temp id unless its current value already counts as one
    /// to the type's generator.
    /// </summary>
    internal void CheckForPkIdentityColumn(Entity pEntity) {
      foreach (DataColumn lDc in pEntity.Table.PrimaryKey) {
        if (lDc.AutoIncrement) {
          var lEc = new EntityColumn(pEntity.GetType(),lDc.ColumnName,
              lDc.DataType, lDc.AllowDBNull, true, true, DataSourceAccessType.ReadWrite);
          var lUniqueId = new UniqueId(lEc, pEntity[lDc]);
          if (!this.DataSourceResolver.GetIdGenerator(pEntity.GetType()).IsTempId(lUniqueId)) {
            GenerateId(pEntity, lEc);
          }

        }
      }
    }

    internal string ConvertPrimaryKeyToSortOrder(DataColumn[] pPrimaryKeyColumns) {
      StringBuilder lStringBuilder = new StringBuilder();
      foreach (DataColumn lDc in pPrimaryKeyColumns) {
        if (lStringBuilder.Length != 0) {
          lStringBuilder.Append(", ");
        }
        lStringBuilder.Append(lDc.ColumnName);
      }
      return lStringBuilder.ToString();
    }

    /// <summary>
    /// Updates the mapped flag only for temp ids already being tracked; unknown keys are ignored.
    /// </summary>
    internal void MarkTempIdAsMapped(Entity pEntity, bool pIsMapped) {
      foreach (DataColumn lDc in pEntity.Table.PrimaryKey) {
        UniqueId lUniqueId = new UniqueId(new EntityColumn(pEntity.GetType(),
            lDc.ColumnName, lDc.DataType, lDc.AllowDBNull, true, true, DataSourceAccessType.ReadWrite), pEntity[lDc]);
        IIdGenerator lIdGen = this.DataSourceResolver.GetIdGenerator(pEntity.GetType());
        if (mMappedTempIds.ContainsKey(lUniqueId)) {
          mMappedTempIds[lUniqueId] = pIsMapped;
        }
      }
    }
#pragma warning restore 1591

    protected virtual bool OnFetching(EntityFetchingEventArgs pArgs) {
      if (Fetching != null) {
        Fetching(this, pArgs);
      }
      return (pArgs.Cancel == false);
    }

    protected virtual void OnFetched(EntityFetchedEventArgs pArgs) {
      if (Fetched != null) {
        Fetched(this, pArgs);
      }
    }

    protected virtual bool OnSaving(EntitySavingEventArgs pArgs) {
      if (Saving != null) {
        Saving(this, pArgs);
      }
      return (pArgs.Cancel == false);
    }

    protected virtual void OnSaved(EntitySavedEventArgs pArgs) {
      if (Saved != null) {
        Saved(this, pArgs);
      }
    }

    protected virtual void OnGetEntitiesCompleted(GetEntitiesCompletedEventArgs pArgs) {
      if (GetEntitiesCompleted != null) {
        GetEntitiesCompleted(this, pArgs);
      }
    }

    protected virtual void OnServerMethodCompleted(InvokeServerMethodCompletedEventArgs pArgs) {
      if (InvokeServerMethodCompleted != null) {
        InvokeServerMethodCompleted(this, pArgs);
      }
    }

    internal IList FindChildren(ICollection pParentEntities, EntityRelation pEntityRelation) {
      ArrayList lResult = new ArrayList();
      DataRelation lDataRelation = ResolveEntityRelation(pEntityRelation);
      foreach (Entity lEntity in pParentEntities) {
        lResult.AddRange(lEntity.GetChildRows(lDataRelation));
      }
      return lResult;
    }

    internal IList FindParents(ICollection pChildEntities, EntityRelation pEntityRelation) {
      ArrayList lResult = new ArrayList();
      DataRelation lDataRelation = ResolveEntityRelation(pEntityRelation);
      foreach (Entity lEntity in pChildEntities) {
        lResult.AddRange(lEntity.GetParentRows(lDataRelation));
      }
      return lResult;
    }

    private IList FindRelated(ICollection pEntities, EntityRelationLink pEntityRelationLink, bool pIncludeDeleted) {
      if (pEntityRelationLink.QueryDirection == QueryDirection.ChildQuery) {
        return FindChildren(pEntities, pEntityRelationLink.EntityRelation, pIncludeDeleted);
      }
      return FindParents(pEntities, pEntityRelationLink.EntityRelation, pIncludeDeleted);
    }

    /// <summary>
    /// Deleted parents have no current version, so their children are looked up through the
    /// Original version.
    /// </summary>
    private IList FindChildren(ICollection pParentEntities, EntityRelation pEntityRelation, bool pIncludeDeleted) {
      ArrayList lResult = new ArrayList();
      DataRelation lDataRelation = ResolveEntityRelation(pEntityRelation);
      foreach (Entity lEntity in pParentEntities) {
        if (lEntity.RowState == DataRowState.Deleted) {
          lResult.AddRange(lEntity.GetChildRows(lDataRelation, DataRowVersion.Original));
        } else {
          lResult.AddRange(lEntity.GetChildRows(lDataRelation));
        }
        if (pIncludeDeleted) {
          lResult.AddRange(GetDeletedChildren(lEntity, pEntityRelation));
        }
      }
      return lResult;
    }

    private IList FindParents(ICollection pChildEntities, EntityRelation pEntityRelation, bool pIncludeDeleted) {
      ArrayList lResult = new ArrayList();
      DataRelation lDataRelation = ResolveEntityRelation(pEntityRelation);
      foreach (Entity lEntity in pChildEntities) {
        if (lEntity.RowState == DataRowState.Deleted) {
          lResult.AddRange(lEntity.GetParentRows(lDataRelation, DataRowVersion.Original));
        } else {
          lResult.AddRange(lEntity.GetParentRows(lDataRelation));
        }
        if (pIncludeDeleted) {
          lResult.AddRange(GetDeletedParents(lEntity, pEntityRelation));
        }
      }
      return lResult;
    }

    /// <summary>
    /// DataRow.GetChildRows skips deleted children, so they are searched through a view filtered to
    /// deleted rows. Only the first relation column is matched, so a composite key is matched by
    /// its first column alone.
    /// </summary>
    private IList GetDeletedChildren(Entity pParent, EntityRelation pEntityRelation) {
      ArrayList lResult = new ArrayList();
      DataRelation lDataRelation = ResolveEntityRelation(pEntityRelation);
      DataTable lTable = pParent.Table;
      if (pParent != null && lTable != null) {
        foreach (DataRowView lRowView in new DataView(lTable)) {
          DataView lChildView = lRowView.CreateChildView(lDataRelation);
          if (lChildView != null) {
            lChildView.RowStateFilter = DataViewRowState.Deleted;
            lChildView.Sort = ConvertPrimaryKeyToSortOrder(lDataRelation.ChildColumns);
            DataColumn lParentColumn = lDataRelation.ParentColumns[0];
            foreach (DataRowView lFound in lChildView.FindRows(GetPrimaryKeyValue(pParent, lParentColumn))) {
              lResult.Add(lFound.Row);
            }
          }
        }
      }
      return lResult;
    }

    private IList GetDeletedParents(Entity pChild, EntityRelation pEntityRelation) {
      ArrayList lResult = new ArrayList();
      DataRelation lDataRelation = ResolveEntityRelation(pEntityRelation);
      DataTable lTable = pChild.Table;
      if (pChild != null && lTable != null) {
        foreach (DataRowView lRowView in new DataView(lTable)) {
          DataView lParentView = new DataView(lDataRelation.ParentTable);
          if (lParentView != null) {
            lParentView.RowStateFilter = DataViewRowState.Deleted;
            lParentView.Sort = ConvertPrimaryKeyToSortOrder(lDataRelation.ParentColumns);
            DataColumn lChildColumn = lDataRelation.ChildColumns[0];
            foreach (DataRowView lFound in lParentView.FindRows(GetPrimaryKeyValue(pChild, lChildColumn))) {
              lResult.Add(lFound.Row);
            }
          }
        }
      }
      return lResult;
    }

    #endregion

    #region Private members

    #region Entity Fetch by Query methods

    internal interface IEntityFinder {
      Type EntityType { get; }
      QueryStrategy QueryStrategy { get; }
      IEntityQuery EntityQuery { get; }
      IEntityQuery ServerEntityQuery { get; }
      FindRowsResultMode FindRowsResultMode { get; }
      ICollection FindRows();
      void MarkFetched(QueryCache pQueryCache);
    }

    internal abstract class EntityFinder : IEntityFinder {
      protected PersistenceManager mPm;
      protected IEntityQuery mQuery;
      protected IEntityQuery mServerQuery;
      protected QueryStrategy mQueryStrategy;

      public abstract Type EntityType { get; }
      public QueryStrategy QueryStrategy { get { return mQueryStrategy; } }
      public IEntityQuery EntityQuery { get { return mQuery; } }
      public abstract FindRowsResultMode FindRowsResultMode { get;}
      /// <summary>
      /// Enum-like types are fetched in full the first time even under a filter, so later lookups
      /// can be answered from cache.
      /// </summary>
      public virtual IEntityQuery ServerEntityQuery {
        get {
          if (mServerQuery == null) {
            if (mQueryStrategy.FetchStrategy != FetchStrategy.DataSourceOnly
                && typeof(IEntityEnum).IsAssignableFrom(EntityType)) {
              mServerQuery = new EntityQuery(EntityType);
            } else {
              mServerQuery = mQuery;
            }
          }
          return mServerQuery;
        }
      }
      public abstract ICollection FindRows();
      public abstract void MarkFetched(QueryCache pQueryCache);

      public EntityFinder(PersistenceManager pPm, QueryStrategy pQueryStrategy) {
        mPm = pPm;
        mQueryStrategy = pQueryStrategy;
      }

      protected void UpdateInternalQueryStrategy() {
        EntityQuery lEq = mQuery as EntityQuery;
        if (lEq != null) {
          lEq.InternalQueryStrategy = mQueryStrategy;
        }
      }
    }

    /// <summary>
    /// Finder for an IEntityQuery. The server query may be a clone of the caller's query with its
    /// ordering changed.
    /// </summary>
    internal class QueryEntityFinder : EntityFinder {
      public override IEntityQuery ServerEntityQuery {
        get {
          if (mServerQuery != null) {
            return mServerQuery;
          }
          mServerQuery = mQuery;
          if (mQueryStrategy.FetchStrategy == FetchStrategy.DataSourceOnly) {
            return mServerQuery;
          }
          if (typeof(IEntityEnum).IsAssignableFrom(EntityType)) {
            mServerQuery = new EntityQuery(EntityType);
            return mServerQuery;
          }
          EntityQuery lEntityQuery = mQuery as EntityQuery;
          if (lEntityQuery == null) {
            return mServerQuery;
          }

          lEntityQuery = (EntityQuery)lEntityQuery.Clone();
          // Without Top, server ordering does not change which rows come back, and the results are
          // reordered locally anyway. With Top, ordering decides which rows are returned, so key
          // columns are added as tie-breakers to keep the cut-off stable.
          if (lEntityQuery.Top == 0) {
            lEntityQuery.ClearOrderBy();
          } else {
            IList<EntityOrderBy> lClientOrdering = lEntityQuery.GetOrderByClauses();
            List<System.Data.DataColumn> lPkCols = new List<DataColumn>(EntityTypeInfo.GetPrototypeTable(EntityType).PrimaryKey);
            foreach (DataColumn lPkCol in new IterIsolate(lPkCols)) {
              foreach (EntityOrderBy lClientOrder in lClientOrdering) {
                if (lClientOrder.ColumnName == lPkCol.ColumnName) {
                  lPkCols.Remove(lPkCol);
                }
              }
            }
            if (lPkCols.Count > 0) {
              foreach (DataColumn lPkCol in lPkCols) {
                lEntityQuery.AddOrderBy(
                    new EntityOrderBy(lPkCol.ColumnName, ListSortDirection.Ascending));
              }
            }
          }
          mServerQuery = lEntityQuery;
          return mServerQuery;
        }
      }

      public override Type EntityType {
        get {
          return mQuery.EntityType;
        }
      }

      public override FindRowsResultMode FindRowsResultMode {
        get {
          return mQuery.FindRowsResultMode;
        }
      }

      public QueryEntityFinder(PersistenceManager pPm,
          IEntityQuery pQuery, QueryStrategy pQueryStrategy) : base(pPm, pQueryStrategy) {
        // A query that cannot be evaluated against the cache is forced to DataSourceOnly, keeping
        // its transaction settings.
        if (pQuery.FindRowsResultMode == FindRowsResultMode.None) {     
          mQueryStrategy = new QueryStrategy(
              QueryStrategy.DataSourceOnly, pQueryStrategy.TransactionSettings);
        }
        mQuery = pQuery;
        UpdateInternalQueryStrategy();
      }
      public override ICollection FindRows() {
        return mQuery.FindRows(mPm);
      }
      public override void MarkFetched(QueryCache pQueryCache) {
        EntityQuery lServerQuery = mServerQuery as EntityQuery;
        if (lServerQuery != null && lServerQuery.IsQueryCacheable) {
          // A query with no restrictions returns the whole type, so the type itself is marked
          // fetched. A query with spans also brought related rows and is cached on its own as
          // well.
          if (lServerQuery.HasNoRestrictions) {
            pQueryCache.Add(lServerQuery.EntityType);
          }
          if (!lServerQuery.HasNoRestrictions || lServerQuery.ContainsSpans) {
            pQueryCache.Add(lServerQuery);
          }
        }

      }
    }

    /// <summary>
    /// Finder for a list of primary keys; it builds an equivalent key query for the server and
    /// always supports local evaluation.
    /// </summary>
    internal class PkEntityFinder : EntityFinder {
      private PrimaryKeyList mPkList;

      public PrimaryKeyList PrimaryKeyList { get { return mPkList; } }

      public override Type EntityType {
        get {
          return mPkList.EntityType;
        }
      }

      public override FindRowsResultMode FindRowsResultMode {
        get {
          return FindRowsResultMode.Implemented;
        }
      }

      public PkEntityFinder(PersistenceManager pPm,
      PrimaryKeyList pPkList, QueryStrategy pQueryStrategy) : base(pPm, pQueryStrategy) {
        mPkList = pPkList;
        DataColumn[] lPkColumns = pPm.GetTable(pPkList.EntityType).PrimaryKey;
        mQuery = EntityQueryBuilder.BuildQuery(lPkColumns, pPkList);
        UpdateInternalQueryStrategy();
      }
      public override ICollection FindRows() {
        WorkState lWorkState = new WorkState(EntityType);
        return mPm.XFindEntities(mPkList, lWorkState).ReturnEntities();
      }
      public override void MarkFetched(QueryCache pQueryCache) {
        pQueryCache.Add(mPkList);
      }
    }

    /// <summary>
    /// Finder for entities related through one relation link. Its local result involves subqueries,
    /// so cached rows are never removed on the strength of a missing server row.
    /// </summary>
    internal class RelationEntityFinder : EntityFinder {
      private ICollection mEntities;
      private EntityRelationLink mRelationLink;

      public ICollection Entities { get { return mEntities; } }
      public EntityRelationLink EntityRelationLink { get { return mRelationLink; } }

      public override Type EntityType {
        get {
          return mRelationLink.ToType;
        }
      }

      public override FindRowsResultMode FindRowsResultMode {
        get {
          return FindRowsResultMode.Implemented | FindRowsResultMode.InvolvesSubqueries;
        }
      }

      public RelationEntityFinder(PersistenceManager pPm,
          ICollection pEntities, EntityRelationLink pRelationLink,
          QueryStrategy pQueryStrategy) : base(pPm, pQueryStrategy) {
        mEntities = pEntities;
        mRelationLink = pRelationLink;
        // Null when the source entities give no values for the link; XFetch then returns without
        // calling the server.
        mQuery = BuildRelatedQuery(pEntities, pRelationLink.ToColumns, pRelationLink.FromColumns);
        UpdateInternalQueryStrategy();
      }
      public override ICollection FindRows() {
        WorkState lWorkState = new WorkState(EntityType);
        return mPm.XFindEntities(mEntities, mRelationLink, lWorkState).ReturnEntities();
      }
      public override void MarkFetched(QueryCache pQueryCache) {
        foreach (Entity lEntity in mEntities) {
          pQueryCache.Add(new RelationQuery(lEntity.PrimaryKey, mRelationLink));
        }
      }
    }
    #endregion

    #region EntityList find

    #region Generic XGetEntities
    /// <summary>
    /// A dynamic type is given its server schema before the first query, because its columns are
    /// unknown until then.
    /// </summary>
    private WorkState XGetEntities(IEntityQuery pEntityQuery,
        QueryStrategy pQueryStrategy, WorkState pWorkState) {
      if (typeof(DynamicEntity).IsAssignableFrom(pEntityQuery.EntityType)
          && !GetTable(pEntityQuery.EntityType).IsSchemaInitialized
          && EntityTypeInfo.GetByType(pEntityQuery.EntityType,
              DataSourceExtension).CanQueryForSchema) {

        InitializeSchema(pEntityQuery.EntityType);

      }
      EntityQuery lEq = pEntityQuery as EntityQuery;
      if (lEq != null) {
        lEq.UpdateUnderlyingTypes(DataSourceExtension);
        lEq.InternalQueryStrategy = pQueryStrategy;
      }

      if (pQueryStrategy.FetchStrategy == FetchStrategy.CacheOnly) {
        return XFindEntities(pEntityQuery, pWorkState);
      }
      if (pQueryStrategy.FetchStrategy == FetchStrategy.CacheThenDataSource) {
        // CacheThenDataSource only asks the server when this exact query is not in the query
        // cache; otherwise it answers from cache.
        if (AlreadyFetched(pEntityQuery)) {
          return XFindEntities(pEntityQuery, pWorkState);
        }
      }

      return XFetch(pEntityQuery, pQueryStrategy, pWorkState);
    }

    private WorkState XGetEntities(PrimaryKeyList pPkList,
        QueryStrategy pQueryStrategy, WorkState pWorkState) {
      if (pPkList.Count == 0) {
        return pWorkState;
      }

      // Types that cannot be queried by key are limited to the cache, whatever strategy was asked
      // for.
      if (!EntityTypeInfo.GetByType(pPkList.EntityType,
          DataSourceExtension).CanQueryByPrimaryKey) {
        pQueryStrategy = new QueryStrategy(QueryStrategy.CacheOnly,
            pQueryStrategy.CacheSearchStrategy);
      }

      if (pQueryStrategy.FetchStrategy == FetchStrategy.CacheOnly) {
        return XFindEntities(pPkList, pWorkState);
      }

      if (pQueryStrategy.FetchStrategy == FetchStrategy.DataSourceOnly
          || pQueryStrategy.FetchStrategy == FetchStrategy.DataSourceThenCache) {
        return XFetch(pPkList, pQueryStrategy, pWorkState);
      } else {
        // CacheThenDataSource: keys found in cache are returned directly. Only keys that are
        // missing and not yet fetched are sent to the server, so a key known to be absent is not
        // asked for again.
        PrimaryKeyList lPkList = new PrimaryKeyList(pPkList.EntityType);

        foreach (PrimaryKey lPk in pPkList) {
          Entity lEntity = FindEntity(lPk);
          if (lEntity.IsNullEntity) {
            if (!AlreadyFetched(lPk)) {
              lPkList.Add(lPk);
            }
          } else {
            pWorkState.Add(lEntity);
          }
        }
        if (lPkList.Count > 0) {
          XFetch(lPkList, pQueryStrategy, pWorkState);
        }
      }
      return pWorkState;
    }

    private WorkState XGetRelated(ICollection pEntities, EntityRelationLink pRelationLink,
        QueryStrategy pQueryStrategy, WorkState pWorkState) {
      if (pEntities.Count == 0) {
        return pWorkState;
      }

      if (!EntityTypeInfo.GetByType(pRelationLink.ToType,
          DataSourceExtension).CanQueryByPrimaryKey) {
        pQueryStrategy = new QueryStrategy(QueryStrategy.CacheOnly,
            pQueryStrategy.CacheSearchStrategy);
      }

      // Several source entities can share related rows, so duplicates are removed from every
      // relation result.
      pWorkState.ShouldRemoveDuplicates = true;

      if (pQueryStrategy.FetchStrategy == FetchStrategy.CacheOnly) {
        return XFindEntities(pEntities, pRelationLink, pWorkState);
      } else if (ArePrimaryKeyColumns(pRelationLink.ToColumns)) {
        PrimaryKeyList lPkList
            = BuildPrimaryKeys(pRelationLink.ToType,
                pEntities, pRelationLink.FromColumns);
        return XGetEntities(lPkList, pQueryStrategy, pWorkState);
      } else if (pQueryStrategy.FetchStrategy == FetchStrategy.CacheThenDataSource) {
        IList lEntities = new List<Entity>();
        foreach (Entity lEntity in pEntities) {
          if (!AlreadyFetched(lEntity, pRelationLink)) {
            lEntities.Add(lEntity);
          }
        }
        if (lEntities.Count > 0) {
          // Cached related rows are collected for all source entities first; the server is then
          // asked only about entities whose relation has not been fetched.
          XFindEntities(pEntities, pRelationLink, pWorkState);
          return XFetch(lEntities, pRelationLink, pQueryStrategy, pWorkState);
        } else {
          return XFindEntities(pEntities, pRelationLink, pWorkState);
        }
      } else {
        return XFetch(pEntities, pRelationLink, pQueryStrategy, pWorkState);
      }
    }

    /// <summary>
    /// True only when the columns are the target type's primary key columns in the same order; a
    /// different order counts as no match.
    /// </summary>
    private bool ArePrimaryKeyColumns(EntityColumn[] pEntityColumns) {
      Type lType = pEntityColumns[0].EntityType;
      DataColumn[] PkColumns = GetTable(lType).PrimaryKey;
      if (pEntityColumns.Length != PkColumns.Length) {
        return false;
      }
      for (int lIndex = 0; lIndex < PkColumns.Length; lIndex++) {
        if (PkColumns[lIndex].ColumnName != pEntityColumns[lIndex].ColumnName) {
          return false;
        }
      }
      return true;
    }
    #endregion

    #region Helpers
    private static PrimaryKeyList BuildPrimaryKeys(Type pEntityType,
        IEnumerable pEntities, EntityColumn[] pValueColumns) {
      PrimaryKeyList lPkList = new PrimaryKeyList(pEntityType);
      foreach (object pk in Entity.GetColumnValues(pEntities,pValueColumns)) {
        lPkList.Add(new PrimaryKey(pEntityType, pk));
      }
      return lPkList;
    }
    #endregion

    #region Find work methods

    private WorkState XFindEntities(ICollection pEntities,
        EntityRelationLink pEntityRelationLink, WorkState pWorkState) {
      DataRelation lDataRelation
          = ResolveEntityRelation(pEntityRelationLink.EntityRelation);
      foreach (Entity lEntity in pEntities) {
        if (lEntity.RowState != DataRowState.Deleted
            && lEntity.RowState != DataRowState.Detached) {
          if (pEntityRelationLink.QueryDirection != QueryDirection.ChildQuery) {
            pWorkState.AddRange(lEntity.GetParentRows(lDataRelation));
          } else {
            pWorkState.AddRange(lEntity.GetChildRows(lDataRelation));
          }
        }
      }
      if (pWorkState.ShouldRemoveDuplicates) {
        pWorkState.RemoveDuplicates();
      }
      return pWorkState;
    }

    private WorkState XFindEntities(PrimaryKeyList pPkList, WorkState pWorkState) {
      if (pPkList.Count == 0) {
        return pWorkState;
      }
      DataRowCollection lRows = GetTable(pPkList.EntityType).Rows;
      foreach (PrimaryKey lPk in pPkList) {
        // Keys whose values are all null are skipped; Rows.Find cannot match them.
        if (lPk.Values.Where(pk => pk != null).Count() > 0) {
          DataRow lRow = lRows.Find(lPk.Values);
          if (lRow != null) {
            pWorkState.Add(lRow);
          }
        }
      }
      return pWorkState;
    }

    private WorkState XFindEntities(IEntityQuery pEntityQuery, WorkState pWorkState) {
      DataRow[] lResult = pEntityQuery.FindRows(this);
      pWorkState.AddRange(lResult);
      return pWorkState;
    }

    private WorkState XFindEntities(Type pEntityType, DataRowState pDataRowState, WorkState pWorkState) {
      foreach (DataRow lRow in GetTable(pEntityType).Rows) {
        if ((lRow.RowState & pDataRowState) > 0) {
          pWorkState.Add(lRow);
        }
      }
      return pWorkState;
    }

    private Entity FindEntity(PrimaryKey pPrimaryKey) {
      // Any null key part cannot match a row, so the null entity is returned without a lookup.
      if (pPrimaryKey.Values.Any(x => x == null)) {
        return GetNullEntity(pPrimaryKey.EntityType);
      }
      Entity entity = (Entity)GetTable(pPrimaryKey.EntityType).Rows.Find(pPrimaryKey.Values);

      if (entity == null) {
        return GetNullEntity(pPrimaryKey.EntityType);
      } else {
        return entity;
      }
    }

    private Entity FindEntity(IEntityQuery pEntityQuery, QueryStrategy pQueryStrategy) {
      EntityQuery lEq = pEntityQuery as EntityQuery;
      if (lEq != null) {
        lEq.InternalQueryStrategy = pQueryStrategy;
      }
      return XFindEntities(pEntityQuery, new WorkState(pEntityQuery.EntityType)).GetFirst(this);
    }
    #endregion

    #region Fetch methods
    private Entity Fetch(PrimaryKey pPrimaryKey, QueryStrategy pQueryStrategy) {
      Type lType = pPrimaryKey.EntityType;
      EntityQuery eq = EntityQueryBuilder.BuildQuery(GetTable(lType).PrimaryKey, pPrimaryKey);
      if (eq.EnableUdfQueries) {
        eq.UpdateUnderlyingTypes(DataSourceExtension);
      }
      return XFetch(eq, pQueryStrategy, new WorkState(lType)).GetFirst(this);
    }

    private WorkState XFetch(IEntityQuery pEntityQuery,
        QueryStrategy pQueryStrategy,
        WorkState pWorkState) {
      IEntityFinder lEntityFinder
          = new QueryEntityFinder(this, pEntityQuery, pQueryStrategy);
      return XFetch(lEntityFinder, pWorkState);
    }

    private WorkState XFetch(ICollection pEntities,
        EntityRelationLink pRelationLink,
        QueryStrategy pQueryStrategy,
        WorkState pWorkState) {
      IEntityFinder lEntityFinder
          = new RelationEntityFinder(this,
              pEntities, pRelationLink, pQueryStrategy);
      if (lEntityFinder.EntityQuery == null) {
        return pWorkState;
      }
      return XFetch(lEntityFinder, pWorkState);
    }

    private WorkState XFetch(PrimaryKeyList pPkList,
        QueryStrategy pQueryStrategy,
        WorkState pWorkState) {
      IEntityFinder lEntityFinder
          = new PkEntityFinder(this, pPkList, pQueryStrategy);

      return XFetch(lEntityFinder, pWorkState);
    }

    private WorkState XFetch(IEntityFinder pEntityFinder, WorkState pWorkState) {
      EntityFetchingEventArgs lArgs
          = new EntityFetchingEventArgs(pEntityFinder.EntityQuery);
      // A Fetching handler can cancel; the work state then comes back with whatever it already
      // held.
      if (!OnFetching(lArgs)) {
        return pWorkState;
      }

      // The finder's strategy, which may have been forced to DataSourceOnly, is what travels to
      // the server.
      pEntityFinder.ServerEntityQuery.QueryStrategy = pEntityFinder.QueryStrategy;
      pWorkState.EntityFinder = pEntityFinder;
      // No async token means a synchronous call; with a token the fetch runs on a pool thread and
      // results arrive through GetEntitiesCompleted.
      if (pWorkState.AsyncToken == null) {
        // do standard sync call
        DataSet lFetchedDataSet = XFetchDataSet(pEntityFinder.ServerEntityQuery);
        ProcessFetchedDataSet(lFetchedDataSet, pWorkState);
      
      } else {
        // hand off to the async world
        XFetchDataSetAsync(pWorkState);
      }
      return pWorkState;
    }

    /// <summary>
    /// Exceutes an EntityQuery and returns a DataSet. If
    /// exceptions are not handled internally they will be thrown to the 
    /// calling environment.
    /// </summary>
    /// <param name="pEntityQuery">EntityQuery to execute</param>
    /// <returns>DataSet with the fetched entity tables</returns>
    private DataSet XFetchDataSet(IEntityQuery pEntityQuery) {
      // On a handled error null is returned, and ProcessFetchedDataSet then does nothing.
      IEntityQuery lQuery = DynamicEntityQuery.Adapt(pEntityQuery);

      try {
        return PersistenceServer.Fetch(mSessionBundle, lQuery).ToEntityDataSet();
      } catch (Exception e) {
        PersistenceManager.Log.Warn(e);
        HandlePersistenceServerException(e, true, PersistenceOperation.Get);
        return null;
      }
    }
    #endregion

    #endregion

    #region Save methods
    // OM Driven
    private SaveResult DoSaveDataSet(IEnumerable pDataRows, SaveOptions pSaveOptions) {
      // Any pending checkpoints are dropped before saving, so a later rollback cannot undo saved
      // changes.
      SaveResult lSaveResult;
      try {
        if (IsCheckpointing) {
          ClearCheckpoints();
        }
        lSaveResult = SaveDataSet(pDataRows, pSaveOptions);
      } catch (PersistenceManagerSaveException e) {
        PersistenceManager.Log.Warn(e);
        lSaveResult = e.SaveResult;
      } catch (Exception e) {
        PersistenceManager.Log.Warn(e);
        lSaveResult = new SaveResult(null, e);
      }
      // If the PersistenceManagerSaveException was handled, then the exception may 
      // be null.  If it wasn't handled, it's guaranteed to be non-null.
      if (lSaveResult.InternalException != null) {
        if (!(lSaveResult.InternalException is PersistenceManagerSaveException)) {
          lSaveResult.InternalException = new PersistenceManagerSaveException("Save failed - " + lSaveResult.InternalException.Message,
              lSaveResult.InternalException,
              lSaveResult);
        }
        Exception lNewException = null;
        bool lIsPMHandling = false;
        try {
          lNewException = HandlePersistenceServerException(lSaveResult.Exception, true,
              PersistenceOperation.Save);
          // Reached only when a handler marked the error handled. The result is then returned and
          // ThrowExceptionOnSaveFailure is not consulted.
          lIsPMHandling = true;
        } catch (Exception e) {
          PersistenceManager.Log.Warn(e);
          lNewException = e;
        }
        // A handler-supplied exception replaces the wrapped one but keeps the SaveResult.
        if (lNewException != lSaveResult.Exception) {
          lSaveResult.InternalException = new PersistenceManagerSaveException(lNewException.Message, lNewException, lSaveResult);
        }
        if (lIsPMHandling) {
          return lSaveResult;
        }
        // Reached only when HandlePersistenceServerException threw. The save options decide
        // whether that failure is thrown or returned in the result.
        switch (pSaveOptions.ThrowExceptionOnSaveFailure) {
          case ThrowExceptionRule.Never:
            break;
          case ThrowExceptionRule.Always:
            throw lSaveResult.Exception;
          case ThrowExceptionRule.OnConnectionError:
            if (lSaveResult.Exception.FailureType
                == PersistenceFailure.Connection) {
              throw lSaveResult.Exception;
            }
            break;
        }
      }
      return lSaveResult;
    }

    /// <summary>
    /// Order matters: candidates, Saving event, temp id mapping, then a DataSet of the changes
    /// only. After the server save, deletes and key changes are accepted and the returned rows are
    /// loaded back over local rows.
    /// </summary>
    private SaveResult SaveDataSet(IEnumerable pDataRows, SaveOptions pSaveOptions) {

      List<IPostSaveProcessor> postSaveProcs = new List<IPostSaveProcessor>();
      if(_postSaveFactories != null) {
        // Processors are created per save, so each one only sees this save's DataSet.
        foreach(var factory in _postSaveFactories) {
          postSaveProcs.Add(factory.Create(this));
        }
      }

      // Build list of Entities to save - different if we're passed in DataRows directly
      // or if we're saving everything that has changes
      IList<Entity> saveCandidates = (pDataRows != null)
          ? BuildChangedList(pDataRows) : BuildChangedList(DataSet);

      // The Saving event is raised even when there are no candidates, and a cancel is checked
      // before the empty test.
      if (!OnSaving(new EntitySavingEventArgs(saveCandidates))) {
        return SaveResult.Cancelled;
      }

      if (saveCandidates.Count == 0) {
        return SaveResult.NoOperation;
      }

      // Temp ids must be replaced before the DataSet copy is built, or the server would receive
      // temp keys.
      PrepareSave(saveCandidates, pSaveOptions.FixupTempIds);

      foreach (Entity lEntity in saveCandidates) {
        // Commits any pending edits so the copies below carry the current values.
        lEntity.EndEdit();
      }

      // Construct a limited DataSet with only entities to be save
      IList<Entity> deletedOrMorphedEntities;
      // Deleted and key-changed rows are returned separately because reloading the server result
      // cannot accept their changes; they are accepted explicitly below.
      DataSet changedDs = BuildDataSet(saveCandidates, out deletedOrMorphedEntities);

      // resolve the table names before we save, any changes to the dataset's tables will be lost if we don't do this first
      pSaveOptions.ResolveTableNames(this, changedDs);

      DataSet returnDs = null;
      try {

        // Log any entities that still carry temp ids
        var errorList = CheckForTempIds(changedDs);

        // Leftover temp ids are only logged; the save still goes ahead.
        if(errorList.Any()) {
          string errorMsg = string.Join(System.Environment.NewLine,
            errorList.Select(e => string.Format("{0}, {1}",e.Item1.Table.TableName, e.Item2)));
          Log.Error("Found entities with temp ids in the dataset to be saved: " + System.Environment.NewLine + errorMsg);
        }

        foreach(var p in postSaveProcs) {
          p.InjectDataSet(changedDs);
        }
        
        var surrogateDataSet = new EntityDataSetSurrogate(changedDs);

        returnDs = PersistenceServer.SaveChanges(mSessionBundle, surrogateDataSet, pSaveOptions).ToEntityDataSet();
      } catch (Exception e) {
        PersistenceManager.Log.Warn(e);
        return new SaveResult(null, e);
      }
      IList<Entity> entitiesWithErrors = null;
      // Rows the server flagged are moved into the result and removed from the returned DataSet,
      // so they are not loaded back over local rows.
      if (returnDs.HasErrors) {
        entitiesWithErrors = GetEntitiesWithErrors(returnDs, true);
      }
      Exception exception = (Exception)returnDs.ExtendedProperties[typeof(Exception)];

      SaveResult saveResult = new SaveResult(entitiesWithErrors, exception);
      // In a transactional save a failure means nothing was written, so the local state is left
      // exactly as it was.
      if (pSaveOptions.IsTransactional && (!saveResult.Ok)) {
        return saveResult;
      }

      // Accepting a deleted row detaches it, and accepting a key change makes the new key the
      // original. Rows with errors keep their pending state so they can be saved again.
      foreach (Entity lEntity in deletedOrMorphedEntities) {
        if (!lEntity.HasErrors) {
          lEntity.AcceptChanges();
        }
      }

      List<Entity> preserveRowStateList = new List<Entity>();
      try {
        foreach (EntityTable lTable in returnDs.Tables) {
          if (lTable.Rows.Count == 0) {
            continue;
          }
          EntityTable targetTable = GetTable(lTable.RowType);
          using (DataTableReader dr = lTable.CreateDataReader()) {
            try {
              targetTable.BeginTrackChanges(preserveRowStateList);
              // OverwriteChanges makes the server values current and original, which leaves saved
              // rows unchanged and picks up server-generated values.
              targetTable.Load(dr, LoadOption.OverwriteChanges);
            } finally {
              targetTable.EndTrackChanges();
            }
          }
        }
      } catch (Exception e) {
        PersistenceManager.Log.Error(e);
        throw;
      }

      // Id columns are forgotten only when no temp id is still waiting for a real id.
      if ((pSaveOptions.FixupTempIds == FixupTempIds.All)
          || AllTempIdsMapped()) {
        mIdEntityColumns.Clear();
      }
      
      OnSaved(new EntitySavedEventArgs(preserveRowStateList));
      foreach (IPostSaveProcessor postSaveProc in postSaveProcs)
        postSaveProc.DoPostSave();

      return saveResult;
    }


    /// <summary>
    /// Refuses to run while disconnected. For any mode other than All, only save candidates are
    /// considered when mapping temp ids.
    /// </summary>
    private void PrepareSave(IList<Entity> pSaveCandidates, FixupTempIds pFixupTempIds) {
      if (!IsConnected) {
        throw new FensaFenException("This PersistenceManager is not currently connected - Reconnect before attempting to save");
      }

      InitializeEntityRelations(DataSet);

      DataSet mapDataSet = null;
      if (pFixupTempIds != FixupTempIds.All) {
        mapDataSet = BuildDataSet(pSaveCandidates);
      }

      if (pFixupTempIds == FixupTempIds.InSaveListOnly) {
        try {
          // InSaveListOnly requires that candidates do not reference temp ids of rows outside the
          // save; validation errors are passed to HandlePersistenceServerException without raising
          // PersistenceServerError, so they are rethrown.
          EntitySet.ValidateTempIds(this, mapDataSet);
        } catch (Exception e) {
          PersistenceManager.Log.Warn(e);
          // Sets PM to Disconnected and will throw possible
          // exception if choosen
          HandlePersistenceServerException(e, false, PersistenceOperation.IdFixup);
        }
      }

      MapTempIdsToRealIds(mapDataSet, pFixupTempIds);
    }

    private static void InitializeEntityRelations(DataSet pDataSet) {
      if (pDataSet.Tables.Count == 0) {
        return;
      }
      // Initialize relationships only once per assembly (happens on first use of Entity subclass)
      Assembly lLastAssembly = null;
      // Relations are initialized once per assembly; consecutive tables from the same assembly
      // skip the call.
      foreach (EntityTable lEt in pDataSet.Tables) {
        if (!(lEt is DynamicEntityTable)) {
          Type lType = lEt.RowType;
          if (lType != null) {
            Assembly lAssembly = lType.Assembly;
            if (lAssembly != lLastAssembly) {
              lLastAssembly = lAssembly;
              EntityRelation.InitializeEntityRelations(lAssembly);
            }
          }
        }
      }
    }

    private IList<Entity> GetEntitiesWithErrors(DataSet pDataSet, bool pRemoveFromDataSet) {
      List<Entity> errorList = new List<Entity>();
      foreach (EntityTable lEntityTable in pDataSet.Tables) {
        if (lEntityTable.HasErrors) {
          foreach (Entity lErrorEntity in lEntityTable.GetErrors()) {
            // Server error rows are matched to the local entity by key, so the error text appears
            // on the entity the caller holds. A row with no local match is reported as is.
            Entity lEntity = GetEntity(lErrorEntity.PrimaryKey);
            if (lEntity.IsNullEntity) {
              errorList.Add(lErrorEntity);
            } else {
              lEntity.RowError = lErrorEntity.RowError;
              errorList.Add(lEntity);
            }
            if (pRemoveFromDataSet) {
              lEntityTable.Rows.Remove(lErrorEntity);
            }
          }
        }
      }
      return errorList;
    }

    private static IList<Entity> BuildChangedList(DataSet pDataSet) {

      var lChangedEntities = new List<Entity>();
      var lNotUnchanged = DataRowState.Added | DataRowState.Deleted | DataRowState.Modified;
      foreach (EntityTable lEt in pDataSet.Tables) {
        foreach (Entity lEntity in lEt.Rows) {
          // True only for Added, Deleted or Modified; Unchanged and Detached rows are not saved.
          if (((lEntity.RowState & lNotUnchanged) == lEntity.RowState)) {
            lChangedEntities.Add(lEntity);
          }
        }
      }
      return lChangedEntities;
    }

    private static IList<Entity> BuildChangedList(IEnumerable pEntities) {
      DataRowState savableState = DataRowState.Added | DataRowState.Deleted | DataRowState.Modified;
      return FilterFns.Include<Entity>(pEntities, pEntity => (pEntity.RowState & savableState) == pEntity.RowState);
    }

    private DataSet BuildDataSet(IEnumerable<Entity> pEntities) {
      IList<Entity> temp = null;
      return BuildDataSet(pEntities, out temp);
    }

    /// <summary>
    /// Copies changed entities into a new DataSet, one cloned table per type. Error flags on the
    /// source entities are cleared so a retry starts clean.
    /// </summary>
    private DataSet BuildDataSet(IEnumerable<Entity> pEntities, out IList<Entity> pDeletedOrMorphedEntities) {
      var ds = new DataSet();
      EntityTable targetTable = null;
      DataTable lastTable = null;
      pDeletedOrMorphedEntities = new List<Entity>();
      var ignoreState = DataRowState.Detached | DataRowState.Unchanged;

      foreach (Entity entity in pEntities) {
        if ((entity.RowState & ignoreState) != 0) {
          continue;
        }
        // Tables are looked up only when the table changes between entities, which is cheap when
        // input is grouped by type.
        if (!object.ReferenceEquals(entity.Table, lastTable)) {
          lastTable = entity.Table;
          if ((targetTable = (EntityTable)ds.Tables[lastTable.TableName]) == null) {
            targetTable = (EntityTable)lastTable.Clone();
            targetTable.SuppressChangeEvents = true;
            ds.Tables.Add(targetTable);
          }
        }
        if (entity.HasErrors) {
          entity.ClearErrors();
        }
        // We'll check for this because if we have a deleted row, the
        // database won't know how to pass the necessary information
        // to the persistence provider to determine where the row
        // used to live.  In this case, we have to send the original
        // values back to the provider.
        //
        if (entity.RowState == DataRowState.Deleted ||
            entity.PrimaryKeyHasChanged) {
          pDeletedOrMorphedEntities.Add(entity);
        }
        targetTable.ImportRow(entity);
      }
      return ds;
    }

    private Set<EntityColumn> GetIdColumns(DataSet pDataSet) {
      var lSet = new Set<EntityColumn>();
      foreach (EntityColumn lEntityColumn in IdEntityColumns) {
        if (pDataSet.Tables.Contains(EntityTable.GetTableName(lEntityColumn.EntityType))) {
          lSet.Add(lEntityColumn);
        }
      }
      return lSet;
    }

    /// <summary>
    /// Stores the current setting so RestoreConstraints puts it back as it was. Keys change one
    /// column at a time during mapping, and parent and child would briefly disagree under
    /// constraints.
    /// </summary>
    private void SuspendConstraints() {
      mConstraintsEnforced = EnforceConstraints;
      if (mConstraintsEnforced) {
        EnforceConstraints = false;
      }
    }

    private void RestoreConstraints() {
      EnforceConstraints = mConstraintsEnforced;
    }

    private static string PrintDictionary(IDictionary dictionary)
    {
      var buffer = new StringBuilder();
      foreach (var key in dictionary.Keys)
      {
        buffer.AppendLine(string.Format("[{0}]: {1}", key, dictionary[key]));
      }

      return buffer.ToString();
    }

    private static string PrintTempIds(IDictionary<IDataSourceKey, UniqueIdCollection> tmpIDs)
    {
      var buffer = new StringBuilder();
      foreach (var key in tmpIDs)
      {
        buffer.AppendLine(string.Format("[{0}]:", key.Key));
        if (key.Value != null)
        {
          foreach (UniqueId id in key.Value)
          {
            if (id != null)
            {
              buffer.AppendLine(id.ToString());
            }
          }
        }
      }

      return buffer.ToString();
    }

    /// <summary>
    /// Asks the server for a real id for each temp id, then rewrites every key and related foreign
    /// key column in the cache. Locked together with GenerateId.
    /// </summary>
    private void MapTempIdsToRealIds(DataSet pSaveCandidatesDataSet, FixupTempIds pFixupTempIds) {
      IDictionary lIdMap = null;
      lock (this) {
        var dsKeyTempIdsMap = GetDsKeyTempIdsMap(pSaveCandidatesDataSet, pFixupTempIds);
        if (dsKeyTempIdsMap.Count == 0) {
          return;
        }
        try {
          lIdMap = PersistenceServer.GetRealIdMap(dsKeyTempIdsMap);
        } catch (Exception e) {
          PersistenceManager.Log.Warn(e);
          // The error is passed to HandlePersistenceServerException without raising
          // PersistenceServerError, so it is rethrown.
          HandlePersistenceServerException(e, false, PersistenceOperation.IdFixup);
        }
        int tempCount = 0;

        foreach (UniqueIdCollection ids in dsKeyTempIdsMap.Values) {
          tempCount += ids.Count;
        }
        // Each temp id must map to exactly one real id. Example: three temp ids and two mappings
        // throws before any row is changed.
        if (tempCount != lIdMap.Count) {
          throw new FensaFenException("IdGenerator problem - unable to convert all temp ids to permanent ids"
              + "/nThis may be caused by the server not being able to locate an IIdGenerator instance via probing"
              + "/nor it can be caused by not providing a corresponding real id for each temp id in the GetRealIdMap"
              + "/nmethod of your IIdGenerator implementation.");
        }
        KeepTrackofMappedTempIds(lIdMap);
        // Constraints are not restored if the loop below throws.
        SuspendConstraints();

        // Track errors
        var errors = new StringBuilder();

        foreach (EntityColumn lIdEntityColumn in mIdEntityColumns) {
          var entityColumnGroup = new List<EntityColumn>();
          entityColumnGroup.Add(lIdEntityColumn);
          // Foreign key columns that refer to the id column are rewritten too, so children keep
          // pointing at their renamed parent.
          var relColumns = EntityRelation.GetRelatedColumns(lIdEntityColumn);
          if (relColumns != null) {
            entityColumnGroup.AddRange(relColumns);
          }
          foreach (var entityColumn in entityColumnGroup) {
            if (DataSet.Tables.Contains(EntityTable.GetTableName(entityColumn.EntityType))) {
              var changeDc = entityColumn.ToDataColumn(DataSet);

              foreach (DataRowView lDataRowView in
                  new DataView(changeDc.Table, "", "",
                      DataViewRowState.Added | DataViewRowState.ModifiedCurrent)) {
                var lChangeRow = lDataRowView.Row;
                if (!lChangeRow.IsNull(changeDc)) {
                  // Values are normalized to the id column's type before the lookup, because
                  // UniqueId equality depends on the value's type.
                  object idAsTmp = TypeTransformManager.Instance.Transform(lChangeRow[changeDc], lIdEntityColumn.DataType, false, true, null);
                  var unique = new UniqueId(lIdEntityColumn, idAsTmp);

                  if (this.DataSourceResolver.GetIdGenerator(lIdEntityColumn.EntityType).IsTempId(unique)) {
                    if (lIdMap.Contains(unique)) {
                      // Read-only columns are unlocked for the write and locked again.
                      if (changeDc.ReadOnly) {
                        changeDc.ReadOnly = false;
                        lChangeRow[changeDc] = lIdMap[unique];
                        changeDc.ReadOnly = true;
                      } else {
                        lChangeRow[changeDc] = lIdMap[unique];
                      }
                      //Check for ints or longs less than 1
                      var intCheck = lChangeRow[changeDc];
                      if (intCheck is int) {
                        var val = (int)intCheck;
                        if (val < 1) {
                          errors.AppendLine(string.Format("Id is int less than 1: {0} for UniqueId: {1}", val, unique));
                        }
                      }

                      var longCheck = lChangeRow[changeDc];
                      if (longCheck is long) {
                        var val = (long)longCheck;
                        if (val < 1) {
                          errors.AppendLine(string.Format("Id is long less than 1: {0} for UniqueId: {1}", val, unique));
                        }
                      }
                    } else {
                      errors.AppendLine(string.Format("Id not mapped to real id for UniqueId: {0}", unique));
                    }
                  }
                }
              }
            }
          }
        }

        // Log any entities that still carry temp ids
        var errorList = CheckForTempIds(DataSet);
        if(errorList.Any()) {
          string errorMsg = string.Join(System.Environment.NewLine,
            errorList.Select(e => string.Format("{0}, {1}", e.Item1.Table.TableName, e.Item2)));
          Log.Error("Entities with temp ids still exist in dataset: " + System.Environment.NewLine + errorMsg);

          string lDict = PrintDictionary(lIdMap);
          Log.Error("MapTempIdsToRealIds - Dictionary: " + lDict);

          string lTmpIds = PrintTempIds(dsKeyTempIdsMap);
          Log.Error("MapTempIdsToRealIds - dsKeyTempIdsMap: " + lTmpIds);

          if(errors.Length > 0) {
            Log.Error(string.Format("MapTempIdsToRealIds - Errors: {0}", errors));
          }
        }

        RestoreConstraints();
        // Generators are reset and tracking is cleared only when every temp id now has a real id;
        // otherwise later saves still have to map the rest.
        if ((pFixupTempIds == FixupTempIds.All)
            || AllTempIdsMapped()) {
          ResetIdGenerators();
          mMappedTempIds.Clear();
        }
      }
    }

    /// <summary>
    /// Lists changed entities whose first key value is an int or long below 1. Any other key type
    /// counts as 1, so it is never listed.
    /// </summary>
    private Tuple<Entity, long>[] CheckForTempIds(DataSet dataSet) {
      return (from e in BuildChangedList(dataSet)
              select new {e, pk = e.PrimaryKey?.Values?.FirstOrDefault()}
                into h
                let id = h.pk is int ? (int) h.pk : h.pk is long ? (long) h.pk : 1
                where id < 1
                select new { h.e, id }).Select(g => new Tuple<Entity, long>(g.e, g.id)).ToArray();
    }

    internal void AddToMappedTempIds(UniqueId pUniqueId) {
      if (pUniqueId != null) {
        mMappedTempIds.Add(pUniqueId, false);
      }
    }

    private void KeepTrackofMappedTempIds(IDictionary pIdMap) {
      foreach (UniqueId lKey in pIdMap.Keys) {
        if (mMappedTempIds.ContainsKey(lKey)) {
          mMappedTempIds[lKey] = true;
        }
      }
    }

    private bool AllTempIdsMapped() {
      if (MappedTempIdsHasValues()) {
        foreach (UniqueId lKey in mMappedTempIds.Keys) {
          if (!(bool)mMappedTempIds[lKey]) {
            return false;
          }
        }
      }
      return true;
    }

    private bool MappedTempIdsHasValues() {
      return (mMappedTempIds != null && mMappedTempIds.Count > 0);
    }

    /// <summary>
    /// Collects temp ids per data source. InSaveListOnly limits them to the candidates; once
    /// tracking holds entries, only ids not yet mapped are sent; otherwise all of the generator's
    /// temp ids are sent.
    /// </summary>
    private IDictionary<IDataSourceKey, UniqueIdCollection>
        GetDsKeyTempIdsMap(DataSet pSaveCandidatesDataSet, FixupTempIds pFixupTempIds) {
      Dictionary<IDataSourceKey, UniqueIdCollection> dsKeyTempIdsMap
          = new Dictionary<IDataSourceKey, UniqueIdCollection>();
      foreach (IDataSourceKey lDsk in this.DataSourceResolver.DataSourceKeys) {
        IIdGenerator lIdGen = this.DataSourceResolver.GetIdGenerator(lDsk.Name);
        if (lIdGen != null) {
          UniqueIdCollection lIds = new UniqueIdCollection();
          if (pFixupTempIds == FixupTempIds.InSaveListOnly) {
            lIds = GetTempIdsInSaveList(lIdGen.TempIds, pSaveCandidatesDataSet);
          } else if (MappedTempIdsHasValues()) {
            lIds = GetRemainingTempIds(lIdGen.TempIds);
          } else {
            lIds = lIdGen.TempIds;
          }
          if (lIds != null && lIds.Count > 0) {
            dsKeyTempIdsMap[lDsk] = lIds;
          }
        }
      }
      return dsKeyTempIdsMap;
    }

    private UniqueIdCollection GetRemainingTempIds(UniqueIdCollection pGeneratorTempIds) {
      UniqueIdCollection lIds = new UniqueIdCollection();
      foreach (UniqueId lUniqueId in mMappedTempIds.Keys) {
        if (pGeneratorTempIds.Contains(lUniqueId) && ((bool)mMappedTempIds[lUniqueId]) == false) {
          lIds.Add(lUniqueId);
        }
      }
      return lIds;
    }

    private UniqueIdCollection GetTempIdsInSaveList(UniqueIdCollection pTempIds,
    DataSet pSaveCandidatesDataSet) {
      if (pTempIds == null || pTempIds.Count == 0) {
        return pTempIds;
      }
      UniqueIdCollection lgoodIds = new UniqueIdCollection();

      foreach (EntityColumn lIdEntityColumn
          in FilterColumns(IdEntityColumns, pSaveCandidatesDataSet)) {
        DataColumn lChangeDc = lIdEntityColumn.ToDataColumn(pSaveCandidatesDataSet);
        // The view has no row state filter, so deleted rows are not scanned.
        foreach (DataRowView lDataRowView in new DataView(lChangeDc.Table)) {
          DataRow lChangeRow = lDataRowView.Row;
          if (!lChangeRow.IsNull(lChangeDc)) {
            // idAsTempId cannot be cast because the id could have been changed
            // once isTempId verification has finished and it could be stale data
            // which is somewhere in a 32-bit representation.
            object idAsTempId = TypeTransformManager.Instance.Transform(lChangeRow[lChangeDc], lIdEntityColumn.DataType, false, true, null);
            UniqueId lUniqueId = new UniqueId(lIdEntityColumn, idAsTempId);
            if (pTempIds.Contains(lUniqueId)) {
              lgoodIds.Add(lUniqueId);
            }
          }
        }
      }
      return lgoodIds;
    }

    #endregion

    #region Schema methods
    /// <summary>
    /// Initializes the Schema for the given EntityTypes by querying the server when dynamic entities are used
    /// and resolving the entity types as the schema for complete object model usage.  This should
    /// be used to initialize the schema before UI databindings otherwise it is handled internally.
    /// </summary>
    /// <param name="pTypes">List of entity types to aid with schema construction</param>
    public void InitializeSchema(IList pTypes) {
      foreach (Type lType in pTypes) {
        InitializeSchema(lType);
      }
    }

    /// <summary>
    /// Initializes the Schema for the DynamicEntityTypes by querying the server and resolving any DynamicEntityType to its schema for UI databinding
    /// </summary>
    /// <param name="pTypes">List of  DynamicEntityTypes to aide with datasource schema construction</param>
    public void InitializeSchema(params Type[] pTypes) {
      InitializeSchema(pTypes as IList);
    }

    /// <summary>
    /// Initializes the Schema for the given EntityType by querying the server when dynamic entities are used
    /// and resolving the entity type as the schema for complete object model usage.  This should
    /// be used to initialize the schema before UI databindings otherwise it is handled internally.
    /// </summary>
    /// <param name="pEntityType">Type from which to construct schema</param>
    public void InitializeSchema(Type pEntityType) {

      // A dynamic type is initialized by its prototype table, which is shared by data source
      // extension; other types by having a table in this DataSet.
      if (typeof(DynamicEntity).IsAssignableFrom(pEntityType)) {
        if (EntityTypeInfo.GetPrototypeTable(pEntityType, DataSourceExtension).IsSchemaInitialized) {
          return;
        }
      } else if (mDataSet.Tables.Contains(EntityTable.GetTableName(pEntityType))) {
        return;
      }
      if (!EntityTypeInfo.GetByType(pEntityType, DataSourceExtension).CanQueryForSchema) {
        throw new System.ArgumentException("InitializeSchema cannot be used with type: " + pEntityType.FullName);
      }
      EntityQuery query = EntityQuery.GetSchemaQuery(pEntityType);
      query.QueryStrategy = DefaultQueryStrategy;

      // The prototype is updated and marked initialized first, so later managers and tables built
      // from it skip the schema query.
      DataSet lSchemaDataSet = XFetchDataSet(query);
      if (lSchemaDataSet == null) {
        return;
      }
      foreach (EntityTable et in lSchemaDataSet.Tables) {
        et.IsSchemaInitialized = true;
        EntityTypeInfo.SetPrototypeTable(et, DataSourceExtension);
        et.CaseSensitive = CaseSensitive;
        mDataSet.Merge(et);

        // After the table is merged into this DataSet, this PersistenceManager's own copy must be
        // set as initialized - after default values of the Entity's EntityTable
        // have been updated.
        //
        EntityTable lLocalEntityTable = (EntityTable)mDataSet.Tables[et.TableName];
        lLocalEntityTable.UpdateDefaultValues();
        UpdateTableMap(lLocalEntityTable);
        lLocalEntityTable.IsSchemaInitialized = true;
      }
    }

    /// <summary>
    /// Defines the supplied columns as the
    /// primary key columns for the specified entity type.
    /// </summary>
    /// <param name="pEntityType">The type of entity for which primary key columns should 
    /// be defined</param>
    /// <param name="pEntityColumns">An array of EntityColumns to use as primary
    /// key columns for the specified entity type</param>
    public void DefinePrimaryKey(Type pEntityType, EntityColumn[] pEntityColumns) {
      EntityTable et = GetTable(pEntityType);
      DataColumn[] dcs = new DataColumn[pEntityColumns.Length];
      for (int i = 0; i < dcs.Length; i++) {
        dcs[i] = et.Columns[pEntityColumns[i].ColumnName];
      }
      et.PrimaryKey = dcs;
    }
    #endregion

    #region Private miscellaneous methods

    private object InvokeServerMethod(Type pDelegateType, string pTypeName, string pMethodName, params object[] pArgs) {
      AuthHelper.Instance.FailIfNotAuthorized(AuthorizationRight.RPC);
      if (!IsAssemblyQualifiedTypeName(pTypeName)) {
        throw new ArgumentException("Type name must be an assembly qualified type name.  e.g. 'Demo.Entities.Employee, Demo.Entities'");
      }
      return this.PersistenceServer.InvokeServerMethod(mSessionBundle,
          pDelegateType, pTypeName, pMethodName, pArgs);
    }

    internal class InvokeServerMethodState : AsyncWorkState {
      public Type DelegateType;
      public string TypeName;
      public string MethodName;
      public object[] UserArguments;
      public object Result;
      public Exception Exception;
      public bool Canceled;

      public InvokeServerMethodState(Type pDelegateType, string pTypeName, string pMethodName,
          object pUserState, params object[] pArgs) : base(pUserState) {
        DelegateType = pDelegateType;
        TypeName = pTypeName;
        MethodName = pMethodName;
        UserArguments = pArgs;
      }
    }

    private delegate void AsyncInvokeServerDelegate(InvokeServerMethodState pWorkState);

    private void InvokeServerMethodAsync(Type pDelegateType, string pTypeName, string pMethodName,
        object pUserState, params object[] pArgs) {
      AuthHelper.Instance.FailIfNotAuthorized(AuthorizationRight.RPC);
      if (!IsAssemblyQualifiedTypeName(pTypeName)) {
        throw new ArgumentException("Type name must be an assembly qualified type name.  e.g. 'Demo.Entities.Employee, Demo.Entities'");
      }
      if (pUserState == null) {
        pUserState = Guid.NewGuid();
      }
      InvokeServerMethodState lState = new InvokeServerMethodState(pDelegateType, pTypeName,
          pMethodName, pUserState, pArgs);
      // Registered before the worker starts so CancelAsync can find the token. A duplicate token
      // is rejected.
      AsyncOperation lOp = AsyncOperationManager.CreateOperation(lState.AsyncToken);
      lock (mAsyncOpMap.SyncRoot) {
        lState.AsyncOperation = lOp;
        if (mAsyncOpMap.Contains(lState.AsyncToken)) {
          throw new System.ArgumentException("AsyncToken parameter must be unique",
              "pAsyncToken");
        } else {
          mAsyncOpMap[lState.AsyncToken] = lState;
        }
      }
      AsyncInvokeServerDelegate lDelegate = new AsyncInvokeServerDelegate(AsyncInvokeServerWorker);
      lDelegate.BeginInvoke(lState, null, null);
    }

    private void AsyncInvokeServerWorker(InvokeServerMethodState pWorkState) {
      AsyncOperation lOp = pWorkState.AsyncOperation;
      object lResult = null;
      Exception lException = null;
      try {
        lResult = this.PersistenceServer.InvokeServerMethod(mSessionBundle,
            pWorkState.DelegateType, pWorkState.TypeName,
            pWorkState.MethodName, pWorkState.UserArguments);
      } catch (Exception e) {
        PersistenceManager.Log.Warn(e);
        lException = PreparePersistenceServerException(e, PersistenceOperation.Other);
      }

      // The worker and CancelAsync compete for completion; only the one that clears AsyncOperation
      // first posts it.
      lock (mAsyncOpMap.SyncRoot) {
        InvokeServerMethodState lState
            = mAsyncOpMap[lOp.UserSuppliedState] as InvokeServerMethodState;
        if (lState == null || lState.AsyncOperation == null) {
          // Async call was Canceled - bail out
          return;
        }
        lState.AsyncOperation = null;
      }
      pWorkState.Result = lResult;
      pWorkState.Exception = lException;
      SendOrPostCallback lCallback
          = new SendOrPostCallback(AsyncInvokeServerCompleted);
      lOp.PostOperationCompleted(lCallback, pWorkState);
    }

    private void AsyncInvokeServerCompleted(object pWorkState) {
      InvokeServerMethodState lState = pWorkState as InvokeServerMethodState;
      object lAsyncToken = lState.AsyncToken;
      lock (mAsyncOpMap.SyncRoot) {
        mAsyncOpMap.Remove(lAsyncToken);
      }
      // As with fetches, completion on a thread other than the starting one is reported as an
      // error.
      if (lState.CreatedOnThreadId != Thread.CurrentThread.ManagedThreadId) {
        string lMessage
            = "xxxAsync methods can only be called from applications "
                + "running in a SynchronizationContext that supports "
                + "thread synchronization. This means, in general, "
                + "applications running in a WinForms or ASP.NET environment. "
                + " Console or WindowsService applications must use "
                + "BeginInvoke and EndInvoke mechanisms instead";
        lState.Exception = new FensaFenException(lMessage);
      }

      InvokeServerMethodCompletedEventArgs lArgs
          = new InvokeServerMethodCompletedEventArgs(lState.Result,
              lState.Exception, lState.Canceled, lAsyncToken);
      OnServerMethodCompleted(lArgs);
    }

    /// <summary>
    /// Wraps the error and raises PersistenceServerError when asked to. Returns only when a handler
    /// sets Handled; in every other case it throws, either the wrapped error or the handler's
    /// replacement.
    /// </summary>
    private Exception HandlePersistenceServerException(Exception pException, bool pTryToHandle,
        PersistenceOperation pOperation) {
      PersistenceServerException lWrappedException
          = PreparePersistenceServerException(pException, pOperation);
      Exception lRet = lWrappedException;
      if (pTryToHandle && PersistenceServerError != null) {
        PersistenceServerErrorEventArgs lArgs
            = new PersistenceServerErrorEventArgs(lWrappedException);
        EventsHelper.Fire(PersistenceServerError, this, lArgs);
        if (lArgs.UserException != null) {
          lRet = lArgs.UserException;
        }
        if (lArgs.Handled == true) {
          return lRet;
        }
      }
      throw lRet;
    }

    private PersistenceServerException PreparePersistenceServerException(Exception pException,
        PersistenceOperation pOperation) {
      PersistenceServerException lException
          = pException as PersistenceServerException;

      // Security errors raised during Get and Save are marked with their security operation types
      // so handlers can tell them apart.
      if (lException == null) {
        lException = new PersistenceServerException(
            pException.Message, pException);
      }
      lException.OperationType = pOperation;

      if (lException is PersistenceSecurityException) {
        switch (pOperation) {
          case PersistenceOperation.Get:
            lException.OperationType = PersistenceOperation.QuerySecurity;
            break;
          case PersistenceOperation.Save:
            lException.OperationType = PersistenceOperation.SaveSecurity;
            break;
        }
      }

      // A connection failure disconnects this PersistenceManager
      if (lException.FailureType == PersistenceFailure.Connection) {
        Disconnect();
      }
      return lException;
    }

    /// <summary>
    /// Checks the supplied parameter to verify that it is
    /// assignable from the supplied type.
    /// </summary>
    /// <param name="pType">The type to verify for assignability</param>
    /// <param name="pEntity">The entity to verify for assignability</param>
    private static void CheckParam(Type pType, Entity pEntity) {
      if (!pType.IsAssignableFrom(pEntity.GetType())) {
        throw new System.ArgumentException("Entity must be of or inherited from type " + pType);
      }
    }

    /// <summary>
    /// For a generic collection only the first type argument is checked, with an exact match
    /// required. Non-generic collections are checked item by item, also by exact type, so
    /// subclasses are rejected.
    /// </summary>
    private static void CheckParam(Type pType, ICollection pCollection) {
      if (pCollection.GetType().IsGenericType) {
        Type[] lAttrs = pCollection.GetType().GetGenericArguments();
        if (lAttrs.Length == 0 || pType != lAttrs[0]) {
          throw new System.ArgumentException("All items in this collection must be of Type: " + pType);
        }
        return;
      }

      foreach (Entity e in pCollection) {
        if (pType != e.GetType()) {
          throw new System.ArgumentException("All items in this collection must be of Type: " + pType);
        }
      }
    }

    /// <summary>
    /// Server strategies fail while disconnected. CacheThenDataSource is allowed because
    /// AlreadyFetched returns true while offline.
    /// </summary>
    private void CheckParamFetchStrategy(QueryStrategy pQueryStrategy) {
      if (!IsConnected) {
        if (pQueryStrategy.FetchStrategy == FetchStrategy.DataSourceOnly
            || pQueryStrategy.FetchStrategy == FetchStrategy.DataSourceThenCache) {
          throw new System.InvalidOperationException("DataSource fetch strategies are not allowed when disconnected.");
        }
      }
    }


    private static EntityQuery BuildRelatedQuery(IEnumerable pEntities,
        EntityColumn[] pQueryColumns, EntityColumn[] pValueColumns) {
      Type lType = pQueryColumns[0].EntityType;
      ICollection lValues = Entity.GetColumnValues(pEntities, pValueColumns);
      if (lValues.Count == 0) {
        return null;
      }
      return EntityQueryBuilder.BuildQuery(lType, pQueryColumns, lValues);
    }

    private static bool AnyNotNewEntities(ICollection pEntities) {
      foreach (Entity e in pEntities) {
        if (e.RowState != DataRowState.Added) {
          return true;
        }
      }
      return false;
    }

    private void AttachDataSet(DataSet pDataSet) {
      pDataSet.ExtendedProperties["PersistenceManager"] = this;
    }
    #endregion Private miscellaneous methods

    #region Table accessors
    /// <summary>
    /// A cache of the last type looked up, since calls often repeat the same type. A miss leaves
    /// the cached pair unchanged.
    /// </summary>
    private EntityTable GetTableFromMap(Type pEntityType) {
      if (pEntityType == mPrevEntityType) {
        return mPrevEntityTable;
      }
      EntityTable lEntityTable = null;
      if (mEntityMap.TryGetValue(pEntityType, out lEntityTable)) {
        mPrevEntityType = pEntityType;
        mPrevEntityTable = lEntityTable;
      }
      return lEntityTable;
    }

    /// <summary>
    /// When Locale is set, every table must use it, because a mismatch would make comparisons and
    /// sorting differ between tables.
    /// </summary>
    private void UpdateTableMap(EntityTable pEntityTable) {
      if (Locale != null) {
        if (!Object.Equals(pEntityTable.DataSet.Locale, Locale)) {
          throw new FensaFenException("Invalid DataSet Locale value '{0}' - it should be '{1}'",
              pEntityTable.DataSet.Locale.Name, Locale.Name);
        }
        if (!Object.Equals(pEntityTable.Locale, Locale)) {
          throw new FensaFenException("Invalid DataTable Locale value '{0}' - it should be '{1}'",
              pEntityTable.Locale.Name, Locale.Name);
        }
      }
      mEntityMap[pEntityTable.RowType] = pEntityTable;
      mPrevEntityType = pEntityTable.RowType;
      mPrevEntityTable = pEntityTable;
    }

    /// <summary>
    /// A table that belongs to another DataSet has its relations removed and is detached first,
    /// because a DataTable can belong to only one DataSet.
    /// </summary>
    private void AddTable(EntityTable pEntityTable) {
      if (!DataSet.Tables.Contains(pEntityTable.TableName)) {
        if (pEntityTable.DataSet != null) {
          pEntityTable.ChildRelations.Clear();
          pEntityTable.ParentRelations.Clear();
          pEntityTable.DataSet.Tables.Remove(pEntityTable);
        }
        pEntityTable.CaseSensitive = CaseSensitive;
        DataSet.Tables.Add(pEntityTable);
      }
      UpdateTableMap(pEntityTable);
      pEntityTable.SuppressChangeEvents = false;
    }

    /// <summary>
    /// Each manager uses its own clone of the prototype table, so edits never reach the prototype.
    /// </summary>
    private EntityTable CreateTableAndInitialize(Type pEntityType) {
      EntityTable lProtoTable
          = EntityTypeInfo.GetByType(pEntityType, DataSourceExtension).PrototypeEntityTable;
      AddTable((EntityTable)lProtoTable.Clone());
      EntityTable lResult = (EntityTable)DataSet.Tables[lProtoTable.TableName];

      InitializeTable(lResult);

      return lResult;
    }

    private void InitializeTable(EntityTable pEntityTable) {
      pEntityTable.InitColumnProperties();
      pEntityTable.UpdateDefaultValues();
      pEntityTable.InitializeClass();
      // Initialization can change rows or defaults; AcceptChanges leaves the new table with
      // nothing pending.
      pEntityTable.AcceptChanges();
      Type lEntityType = pEntityTable.RowType;
      IDataSourceKey lDS = this.DataSourceResolver.GetDataSourceKey(lEntityType);
      pEntityTable.UpdateSourceMapping(lDS);
      if (!(pEntityTable is DynamicEntityTable)) {
        EntityRelation.InitializeEntityRelations(lEntityType.Assembly);
      }
    }
    #endregion

    /// <summary>
    /// Checks only that a comma is present: "Demo.Entities.Employee, Demo.Entities" passes, and so
    /// would any other text with a comma.
    /// </summary>
    private static bool IsAssemblyQualifiedTypeName(string pTypeName) {
      string[] lParts = pTypeName.Split(new[] { ',' });
      if (lParts.Length < 2) {
        return false;
      }
      return true;
    }

    #region ResetIdGenerators
    /// <summary>
    /// Called from Clear during construction before the resolver exists, so a null resolver is
    /// skipped.
    /// </summary>
    private void ResetIdGenerators() {
      if (null == DataSourceResolver) {
        return;
      }
      foreach (IIdGenerator i in DataSourceResolver.IdGenerators) {
        i.Reset();
      }
    }
    #endregion

    #endregion

    public void LogComment(Guid assignmentId, Guid userId, string comment, bool isNote = false, Guid? processTypeId = null, int? noteNbr = null, bool? isManual = null) {
      this.PersistenceServer.LogComment(this.mSessionBundle, assignmentId, userId, comment, isNote, processTypeId, noteNbr, isManual);
    }
  }
}
