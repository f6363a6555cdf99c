using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Security;
using System.Security.Claims;
using System.Security.Principal;
using System.Linq;
using System.Diagnostics;
using log4net;
using FensaFen.Util;
using System.Data;
using FensaFen.Persistence;
using FensaFen.Persistence.Rdb;
using System.Transactions;

using Garvinex.Server.SessionManagement;
using Garvinex.Server.SessionManagement.DB;
using Garvinex.NHEntities.DB;


namespace FensaFen.Persistence.Server {

  /// <summary>
  /// Standard server side persistence manager that is capable of integrating with NHibernate.
  /// </summary>
  public class PersistenceServer : MarshalByRefObject, IPersistenceServer, IPersistenceServerInternal {
    static ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
    /// <summary>
    /// These are the only method shapes accepted for RPC. Methods must be static, because Invoke is
    /// called with a null target.
    /// </summary>
    private static Type[] RpcSignature = { typeof(SessionBundle), typeof(DataSourceResolver), typeof(object[]) };
    private static Type[] RpcPersistenceSignature = { typeof(SessionBundle), typeof(PersistenceManager), typeof(object[]) };
    /// <summary>
    /// Null means dynamic-type security has not been decided yet. Once set, the value holds for the
    /// life of the process.
    /// </summary>
    private static bool? msDynamicTypesAllowed = null;

    private AdapterProviderMap mAdapterProviderMap;

    private object mAdapterProviderMapLock = new object();

    private string mDataSourceExtension;

    private DataSourceResolver mDataSourceResolver;

    private SessionManager mSessionManager;


    private static IDynamicEntitySecurityManager msDynamicEntitySecurityManager;

    /// <summary>
    /// Returns the extension associated with this PersistenceServer
    /// </summary>
    public string DataSourceExtension {
      get { return mDataSourceExtension; }
    }

    /// <summary>
    /// Returns the DataSourceResolver associated with this PersistenceServer
    /// </summary>
    public DataSourceResolver DataSourceResolver {
      get { return mDataSourceResolver; }
    }

    /// <summary>
    /// Returns the <see cref="AdapterProviderMap"/> associated with this PersistenceServer
    /// </summary>
    public AdapterProviderMap AdapterProviderMap {
      get {
        // The lock only guards lazy creation, so concurrent callers share one map.
        lock (mAdapterProviderMapLock) {
          if (mAdapterProviderMap == null)
            mAdapterProviderMap = new AdapterProviderMap();
          return mAdapterProviderMap;
        }
      }
    }

    /// <summary>
    /// The primary constructor for this class
    /// </summary>
    /// <param name="pDataSourceExtension">The specific implementation of IAdapterProvider used by 
    /// this PersistenceServer instance</param>
    public PersistenceServer(string pDataSourceExtension) {
      // Runs before any state is set, so a failed assertion leaves no half-built server.
      FensaFenConfig.AssertNonDefaultVersion();
      mDataSourceExtension = pDataSourceExtension;
      mDataSourceResolver = new DataSourceResolver(pDataSourceExtension);
      mSessionManager = new SessionManager(this);
    }

    #region IPersistenceServer methods
    /// <summary>
    /// Returns a <see cref="PersistenceManager" /> for a given SessionBundle 
    /// </summary>
    /// <param name="pSessionBundle">The <see cref="SessionBundle"/> to use for establishing the context.   </param>
    /// <returns>A <see cref="PersistenceManager" />
    /// </returns>
    public PersistenceManager GetPersistenceManager(SessionBundle pSessionBundle) {
      return new PersistenceManager(this, pSessionBundle, DataSourceResolver, new DataSet());
    }

    /// <summary>
    ///  Checks whether the specified DataSourceKey can be located.
    /// </summary>
    /// <param name="pDataSourceKeyName">Name of a <see cref="IDataSourceKey"/> to be checked</param>
    /// <returns>A <see cref="DataSourceKeyStatus"/> telling whether the data source key exists and can be connected to.</returns>
    public DataSourceKeyStatus CheckDataSourceKey(string pDataSourceKeyName) {
      var dsKey = DataSourceResolver.GetDataSourceKey(pDataSourceKeyName);
      // A missing key is reported before any connection is attempted.
      if (dsKey == null) {
        return DataSourceKeyStatus.UnableToLocate;
      }
      if (!dsKey.CheckConnection()) {
        return DataSourceKeyStatus.UnableToConnect;
      }
      return DataSourceKeyStatus.Ok;
    }

    /// <summary>
    /// Attempts to login the specified login credentials against the server.
    /// </summary>
    /// <param name="pCredential">Login credentials</param>
    /// <returns>A <see cref="SessionBundle"/> if successful or <c>null</c> otherwise.</returns>
    public SessionBundle Login(ILoginCredential pCredential) {
      // Every failure, including exceptions, reaches the caller as null. The cause is only visible
      // in the log.
      try {
        return mSessionManager.Login(pCredential);
      } catch (Exception e) {
        Log.Error(e);
        return null;
      }
    }

    /// <summary>
    /// Attempts to logout the specified SessionBundle
    /// </summary>
    /// <param name="pBundle">The SessionBundle to attempt to logout.</param>
    /// <returns>true if successful and false otherwise.</returns>
    public bool Logout(SessionBundle pBundle) {
      // pBundle must be non-null.
      return mSessionManager.Logout(pBundle.SessionId);
    }

    #endregion

    /// <summary>
    /// Called after "logging in" to set which <see cref="SubscriberCompany"> is being used for the session.
    /// </summary>
    /// <param name="pSessionBundle">The <see cref="SessionBundle" /> bundle associated with this client.</param>
    /// <param name="SubscriberCompanyId">The database ID for the selected <see cref="SubscriberCompany"> </param>   
    public void SetSubscriberCompanyId(SessionBundle pSessionBundle, Guid SubscriberCompanyId) {
      mSessionManager.SetSubscriberCompanyId(pSessionBundle.SessionId, SubscriberCompanyId);

    }

    /// <summary>
    /// A <see cref="UniqueIdMap" /> for this PersistenceServer.
    /// </summary>
    /// <param name="pTempIdCollectionMap">A Dictionary of temporary id collections keyed by IDataSourceKey</param>
    /// <returns>A map of temptemporary keys to real keys</returns>
    public UniqueIdMap GetRealIdMap(IDictionary<IDataSourceKey, UniqueIdCollection> pTempIdCollectionMap) {
      UniqueIdMap newMap = null;

      foreach (var pair in pTempIdCollectionMap) {
        var resolvedDsKey = pair.Key;
        // The generator gets the base key looked up by name, not the resolved key used as the
        // dictionary key.
        var baseDsKey = DataSourceResolver.GetDataSourceKey(resolvedDsKey.Name);
        var idCollection = pair.Value;
        var idGenerator = DataSourceResolver.GetIdGenerator(resolvedDsKey.Name);
        if (newMap == null)
          newMap = idGenerator.GetRealIdMap(idCollection, baseDsKey);
        else
          newMap.AddMap(idGenerator.GetRealIdMap(idCollection, baseDsKey));
      }
      // An empty dictionary yields an empty map, never null.
      return newMap ?? new UniqueIdMap();
    }

    /// <summary>
    ///  Server side equivalent to <see cref="EntityManager.Fetch" />
    /// </summary>
    public EntityDataSetSurrogate Fetch(SessionBundle pSessionBundle, IEntityQuery pEntityQuery) {
      try {
        bool isSchemaQuery;
        // Unwraps dynamic queries and may rewrite the query as an RdbQuery. All later steps use
        // realQuery, not pEntityQuery.
        var realQuery = GetRealQuery(pEntityQuery, out isSchemaQuery);

        // The session is disposed on every exit, including the early schema return and exceptions.
        using (var session = Garvinex.Server.SessionManagement.Session.GetSession(pSessionBundle.SessionId, realQuery.EntityType, GetType(), "Fetch")) {

          if (session.SubscriberCompanyId == Guid.Empty && Debugger.IsAttached) {
            Debugger.Break();
          }


          // The security check runs before both the schema shortcut and the fetch, so schema
          // requests are checked too.
          PerformQuerySecurityCheck(session, realQuery);

          var dsKey = DataSourceResolver.GetDataSourceKey(realQuery.EntityType);
          if (dsKey == null) {
            throw new FensaFenException("No datasource key found for this entity type " + realQuery.EntityType.FullName);
          }

          var dataSet = new DataSet();
          dataSet.CaseSensitive = true;
          // A schema query returns a clone of the prototype table with no rows. If the schema is
          // not initialized yet, a real fetch runs instead.
          if (isSchemaQuery) {
            var entityTypeInfo = EntityTypeInfo.GetByType(realQuery.EntityType, DataSourceExtension);
            if (entityTypeInfo.PrototypeEntityTable.IsSchemaInitialized) {
              dataSet.Tables.Add(entityTypeInfo.PrototypeEntityTable.Clone());
              return new EntityDataSetSurrogate(dataSet);
            }
          }
          Fetch(realQuery, dataSet, dsKey, session);

          return new EntityDataSetSurrogate(dataSet);
        }

      } catch (Exception e) {
        Log.Error(e);
        // Exceptions that can already cross the remoting boundary are rethrown as-is. Others are
        // wrapped in a serializable type that keeps the message.
        if (FensaFenDbException.CanSerialize(e))
          throw;
        else
          throw new FensaFenDbException(e.Message, e);
      }
    }

    private static Guid? GetSubscriberCompanyId(IPrincipal principal) {
      var claims = principal.Identity as ClaimsIdentity;
      if (claims == null)
        return null;

      var strId =
          (from claim in claims.Claims
           where claim.Type == "SubscriberCompanyId"
           select claim.Value).FirstOrDefault();


      if (string.IsNullOrEmpty(strId))
        return null;

      Guid result;
      if (!Guid.TryParse(strId, out result))
        return null;

      return result;
    }


    private void Fetch(IEntityQuery pQuery, DataSet pDataSet, IDataSourceKey pDsKey) {
      var settings = pQuery.QueryStrategy.TransactionSettings;
      if (!settings.UseDTC) {
        pQuery.Fetch(pDataSet, pDsKey);
      }
      else {
        var scope = new TransactionScope(TransactionScopeOption.Required, settings.ToTransactionOptions());
        using (scope) {
          pQuery.Fetch(pDataSet, pDsKey);
          scope.Complete();
        }
      }
    }

    private void Fetch(IEntityQuery pQuery, DataSet pDataSet, IDataSourceKey pDsKey, Garvinex.Server.SessionManagement.Session pWebSession) {
      var settings = pQuery.QueryStrategy.TransactionSettings;
      if (!settings.UseDTC) {
        pQuery.Fetch(pDataSet, pDsKey, pWebSession);
      }
      else {
        // Required joins any ambient transaction. Without Complete before dispose, the scope rolls
        // back.
        var scope = new TransactionScope(TransactionScopeOption.Required, settings.ToTransactionOptions());
        using (scope) {
          pQuery.Fetch(pDataSet, pDsKey, pWebSession);
          scope.Complete();
        }
      }
    }

    private IEntityQuery GetRealQuery(IEntityQuery pQuery, out bool pIsSchemaQuery) {
      var dynamicQuery = pQuery as DynamicEntityQuery;
      var testQuery = dynamicQuery != null
                          ? dynamicQuery.InnerQuery
                          : pQuery;
      pIsSchemaQuery = false;
      var normalQuery = testQuery as EntityQuery;
      if (normalQuery != null) {
        pIsSchemaQuery = normalQuery.IsSchemaQuery;
        // Only the exact EntityQuery type is converted, not subclasses, and only for Rdb or
        // dynamic entity types.
        if (testQuery.GetType() == typeof(EntityQuery)
            &&
            (typeof(IRdbEntity).IsAssignableFrom(testQuery.EntityType)
              ||
              typeof(DynamicEntity).IsAssignableFrom(testQuery.EntityType))) {
          testQuery = new RdbQuery((EntityQuery)testQuery);
        }
      }
      return testQuery;
    }

    private bool ValidateRdbQueryKeys(RdbQuery pQuery, IDataSourceKey pKey) {
      // Validate all datasource keys in a query no matter what the strategy
      if (!pQuery.ContainsSubquery && !pQuery.ContainsSpans) return true;

      var subqueryTypeList = pQuery.GetSubqueryEntityTypes();
      foreach (var engityType in subqueryTypeList) {
        var foundDsKey = DataSourceResolver.GetDataSourceKey(engityType);
        // Returns false as soon as a subquery or span type resolves to a different data source
        // key.
        if (!pKey.Equals(foundDsKey)) return false;
      }
      var spanTypeList = pQuery.GetSpanEntityTypes();
      foreach (var engityType in spanTypeList) {
        var foundDsKey = DataSourceResolver.GetDataSourceKey(engityType);
        if (!pKey.Equals(foundDsKey)) return false;
      }
      return true;

    }
    #region IPersistenceServer Saving, Save, and RPC methods

    /// <summary>
    /// Saves the contents of an EntityDataSet surrogate and returns results of the save operation in the resulting EntityDataSetSurrogate
    /// </summary>
    /// <param name="pSessionBundle">
    /// The current <see cref = "SessionBundle" />.</param>
    /// <param name="pEntityDataSetSurrogate">An EntityDataSetSurrogate containing entities to save.</param>
    /// <param name="pSaveOptions">The save options</param>
    /// <returns>An EntityDataSetSurrogate containing those entities that were saved</returns>
    public EntityDataSetSurrogate SaveChanges(SessionBundle pSessionBundle, EntityDataSetSurrogate pEntityDataSetSurrogate, SaveOptions pSaveOptions) {

      // The session is acquired outside the try, so failures in GetSession skip the logging and
      // wrapping below.
      using (var session = Garvinex.Server.SessionManagement.Session.GetSession(pSessionBundle.SessionId, null, GetType(), "SaveChanges")) {
        try {
          var dataSet = pEntityDataSetSurrogate.ToEntityDataSet();
          var persistenceManager = new PersistenceManager(this, pSessionBundle, DataSourceResolver, dataSet);
          var dataSetToSave = persistenceManager.DataSet;
          // Server-side sessions skip the save security checks. OnSaving skips its event for them
          // as well.
          if (!mSessionManager.InServerSession(pSessionBundle)) {
            PerformSaveSecurityChecks(session, dataSetToSave);
          }

          // The handler may replace dataSetToSave, and the replacement is what gets saved.
          object context = OnSaving(pSessionBundle, persistenceManager, ref dataSetToSave);

          ITransactionManager transactionManager;
          // The declarative (COM+) manager is used only when configuration enables it and the save
          // is transactional.
          if (!FensaFenConfig.Instance.UseDeclarativeTransactions || !pSaveOptions.IsTransactional) {
            transactionManager = new SimpleTransactionManager(session);
          }
          else {
            transactionManager = new DeclarativeTransactionManager(session);
          }
          DataSet resultDataSet = transactionManager.Save(this, dataSetToSave, pSaveOptions, DataSourceResolver);

          // Runs only if Save returned without throwing, even when the result set carries row
          // errors.
          OnSaved(pSessionBundle, persistenceManager, context);

          return new EntityDataSetSurrogate(resultDataSet);
        } catch (Exception e) {
          Log.Error(e);
          if (FensaFenDbException.CanSerialize(e))
            throw;
          else
            throw new FensaFenDbException(e.Message, e);
        }
      }
    }


    ///<summary>
    /// Returns the result of invoking a server-side method with an attribute of AllowRpcAttribute.
    ///</summary>
    /// <param name="pSessionBundle">The current <see cref="SessionBundle" />.</param>
    /// <param name="pDelegateType">A <see cref="ServerRpcDelegate"/> if the an arg of type DataSourceResolver it is found in the method or
    /// a ServerRpcPersistenceDelegate if an  arg of type PersistenceManager is found.</param>
    /// <param name="pTypeName">Name of the type that the method is a member of.</param>
    /// <param name="pMethodName">Name of the method to execute.</param>
    /// <param name="pArgs">Array of arguments to pass to the method.</param>
    /// <remarks>
    /// <para>If a <see cref="PersistenceManager" /> is found in the first argument position then all database acions will be transactional.  If a
    /// <see cref="DataSourceResolver" /> is found in the first argument position then all database actions will be non-transactional.</para>
    /// <para> If no type is provided via the <paramref name="pDelegateType"/>, <c>InvokeServerMethod</c> will search the method for a first
    /// argument of type <see cref="DataSourceResolver" />.  If it finds a <see cref="DataSourceResolver" />, then the rpc method will be wrapped
    /// in a <see cref="ServerRpcDelegate"/> otherwise it will be wrapped in a <see cref="ServerRpcPersistenceDelegate"/>.  This same logic would
    /// apply if a type had been provided but was a generic <see cref="Delegate"/>
    /// </para>
    /// <para>It is possible to create Client-side persistence methods that use the supplied <see cref="PersistenceManager"/> or
    /// DataSourceResolver to build their own queries and saves which will become part of the overall PersistenceManager operations.
    /// </para></remarks>
    ///<returns>The result of the method invocation</returns>
    public object InvokeServerMethod(SessionBundle pSessionBundle, Type pDelegateType, string pTypeName, string pMethodName, params object[] pArgs) {
      try {
        using (var session = Garvinex.Server.SessionManagement.Session.GetSession(pSessionBundle.SessionId)) {
          var type = ReflectionFns.GetLatestType(pTypeName, true, false);
          // FindMethod may assign pDelegateType, so the paramA choice below must follow it.
          var method = FindMethod(ref pDelegateType, type, pMethodName);

          // if source is unknown then establish based on type
          object paramA = typeof(ServerRpcPersistenceDelegate).IsAssignableFrom(pDelegateType)
                              ? (object)new PersistenceManager(this, pSessionBundle, DataSourceResolver, new DataSet())
                              : (object)DataSourceResolver;

          var allowRpcAttr = (AllowRpcAttribute)ReflectionFns.GetAttribute(method, typeof(AllowRpcAttribute));
          // The attribute is checked after the method is resolved but before anything is invoked.
          // Methods without it never run.
          if (allowRpcAttr == null) {
            throw new SecurityException(type.Name + "." + pMethodName + " is not marked with the AllowRpcAttribute.");
          }

          using (session.GetRpcInstrumentation(pTypeName, pMethodName, pArgs)) {
            try {
              // The static method receives the client arguments as one object[], not spread out.
              return method.Invoke(null, new[] { pSessionBundle, paramA, pArgs });
            } catch (Exception e) {
              // The error is recorded on the current call's instrumentation before the exception
              // propagates.
              session.CurrentPersistenceCall.ErrorMessage = e.Message;
              throw;
            }
          }
        }
      } catch (Exception e) {
        Log.Error(e);
        if (FensaFenDbException.CanSerialize(e))
          throw;
        else
          throw new FensaFenException(e.Message, e);
      }
    }

    private MethodInfo FindMethod(ref Type pDelegateType, Type pType, string pMethodName) {
      MethodInfo method;
      // source not unknown okay - just use it.
      if (pDelegateType != null) {
        method = typeof(ServerRpcPersistenceDelegate).IsAssignableFrom(pDelegateType)
            ? pType.GetMethod(pMethodName, RpcPersistenceSignature)
            : pType.GetMethod(pMethodName, RpcSignature);
      }

      else {   // unspecified delegate type 
        // When the delegate type is unspecified, the PersistenceManager signature wins if the type
        // declares both.
        method = pType.GetMethod(pMethodName, RpcPersistenceSignature);
        pDelegateType = typeof(ServerRpcPersistenceDelegate);
        if (method == null) {
          method = pType.GetMethod(pMethodName, RpcSignature);
          pDelegateType = typeof(ServerRpcDelegate);
        }
      }
      if (method == null) {
        throw new ArgumentException("Unable to locate method: " + pType.Name + "." + pMethodName + " ");
      }
      return method;
    }

    private DataSet PerformSaveSecurityChecks(Garvinex.Server.SessionManagement.Session pGarvinexSession, DataSet pDataSet) {
      var dataSetModified = false;
      // Every table must be an EntityTable, or Cast throws. ToArray takes a snapshot before any
      // checks run.
      var tables = pDataSet.Tables.Cast<EntityTable>().ToArray();
      foreach (var table in tables) {
        if (table is DynamicEntityTable) {
          PerformDynamicSaveSecurityChecks(pGarvinexSession, table, ref dataSetModified);
        }
        else {
          PerformStaticSaveSecurityChecks(pGarvinexSession, table, ref dataSetModified);
        }
      }

      // If any table was checked, only changed rows are returned. DataSet.GetChanges returns null
      // when nothing changed.
      return dataSetModified ? pDataSet.GetChanges() : pDataSet;
    }

    /// <summary>
    /// Adds subscriber company id to all entites in the specified dataset with a column called SubscriberCompanyId.
    /// </summary>
    /// <param name="dataset">Dataset containg entites to update.</param>
    /// <param name="subscriberCompanyId">Value to set the subscriber company id to.</param>    
    private void AddSubscriberCompanyIdToEntities(DataSet dataset, Guid subscriberCompanyId) {
      foreach (DataTable table in dataset.Tables) {
        var col = table.Columns["SubscriberCompanyID"];
        if (col != null) {

          foreach (Entity row in table.Rows) {
            row.SetColumnValue(col, subscriberCompanyId);
          }

        }
      }
    }

    #region common security methods

    private void PerformDynamicSaveSecurityChecks(Garvinex.Server.SessionManagement.Session pGarvinexSession, EntityTable pTable, ref bool pDataSetModified) {
      var secMan = GetDynamicEntitySecurityManager(pTable.RowType);
      // A null manager means dynamic checks are turned off, and no rows are checked.
      if (secMan == null) return;
      pDataSetModified = true;
      // Unchanged rows are skipped. Added, modified and deleted rows are all checked.
      foreach (Entity entity in pTable.Rows) {
        if (entity.RowState != DataRowState.Unchanged)
          secMan.SaveSecurityCheck(pGarvinexSession, entity);
      }
    }

    private static void PerformStaticSaveSecurityChecks(Garvinex.Server.SessionManagement.Session pGarvinexSession, EntityTable aTable, ref bool pDataSetModified) {
      if (!aTable.PrototypeEntity.SaveSecurityEnabled) return;
      pDataSetModified = true;
      foreach (Entity entity in aTable.Rows) {
        if (entity.RowState != DataRowState.Unchanged)
          entity.SaveSecurityCheck(pGarvinexSession);
      }
    }

    /// <summary>
    /// Security exceptions pass through as-is. Any other failure is logged and wrapped.
    /// </summary>
    private void PerformQuerySecurityCheck(Garvinex.Server.SessionManagement.Session pGarvinexSession, IEntityQuery pEntityQuery) {
      try {
        if (typeof(DynamicEntity).IsAssignableFrom(pEntityQuery.EntityType)) {
          PerformDynamicQuerySecurityCheck(pGarvinexSession, pEntityQuery);
        }
        else {
          PerformStaticQuerySecurityCheck(pGarvinexSession, pEntityQuery);
        }
      } catch (PersistenceSecurityException) {
        throw;
      } catch (Exception e) {
        Log.Warn(e);
        throw new FensaFenException("Error in QuerySecurityCheck", e);
      }
    }

    private void PerformDynamicQuerySecurityCheck(Garvinex.Server.SessionManagement.Session pGarvinexSession, IEntityQuery pEntityQuery) {
      var secMan = GetDynamicEntitySecurityManager(pEntityQuery.EntityType);
      if (secMan == null) return;
      secMan.QuerySecurityCheck(pGarvinexSession, pEntityQuery);
    }

    private void PerformStaticQuerySecurityCheck(Garvinex.Server.SessionManagement.Session pGarvinexSession, IEntityQuery pEntityQuery) {
      var proto = EntityTypeInfo.GetPrototypeTable(pEntityQuery.EntityType, DataSourceExtension).PrototypeEntity;
      if (!proto.QuerySecurityEnabled) return;
      proto.QuerySecurityCheck(pGarvinexSession, pEntityQuery);
    }

    private static IDynamicEntitySecurityManager GetDynamicEntitySecurityManager(Type pType) {
      // The first outcome is cached, so configuration changes after that have no effect until
      // restart.
      if (msDynamicTypesAllowed != null) {
        if (msDynamicTypesAllowed.Value) {
          return msDynamicEntitySecurityManager;
        }
        else {
          throw CreateDynamicSecurityException(pType);
        }
      }
      // With enforcement off, a null manager is cached and dynamic checks are skipped.
      if (!FensaFenConfig.Instance.EnforceDynamicTypeSecurityOnServer) {
        msDynamicEntitySecurityManager = null;
        msDynamicTypesAllowed = true;
        return msDynamicEntitySecurityManager;
      }
      // Exactly one implementation must exist in the probed assemblies.
      var secType = ReflectionFns.GetTypeImplementing(typeof(IDynamicEntitySecurityManager),
                                                      FensaFenConfig.Instance.ProbeAssemblyNames,
                                                      FensaFen.Util.Cardinality.ExactlyOne);
      if (secType == null) {
        // Absence is cached too, so every later dynamic type is rejected without probing again.
        msDynamicTypesAllowed = false;
        throw CreateDynamicSecurityException(pType);
      }
      msDynamicEntitySecurityManager = (IDynamicEntitySecurityManager)Activator.CreateInstance(secType);
      msDynamicTypesAllowed = true;
      return msDynamicEntitySecurityManager;
    }

    private static Exception CreateDynamicSecurityException(Type pType) {
      return new PersistenceSecurityException("Type: '" + pType.ToString() + " cannot be used on the server. DynamicTypes have been disallowed on this server");
    }
    #endregion

    #region PersistenceSaving related methods

    /// <summary>
    /// Used only as a sentinel for "no handler found". OnSaving compares against it by reference
    /// and never invokes it.
    /// </summary>
    internal class NullPersistenceServerSaving : IPersistenceServerSaving {
      #region IPersistenceServerSaving Members

      public void OnSaving(PersistenceServerSavingEventArgs pArgs) {
        throw new Exception("The method or operation is not implemented.");
      }

      #endregion
    }

    /// <summary>
    /// Sentinel for OnSaved, compared by reference and never invoked.
    /// </summary>
    internal class NullPersistenceServerSaved : IPersistenceServerSaved {

      #region IPersistenceServerSaved Members

      public void OnSaved(PersistenceServerSavedEventArgs pArgs) {
        throw new Exception("The method or operation is not implemented.");
      }

      #endregion
    }

    private static IPersistenceServerSaving msPersistenceServerSavingHandler;
    private static IPersistenceServerSaving msNullPersistenceServerSavingHandler = new NullPersistenceServerSaving();
    private static IPersistenceServerSaved msPersistenceServerSavedHandler;
    private static IPersistenceServerSaved msNullPersistenceServerSavedHandler = new NullPersistenceServerSaved();


    private object OnSaving(SessionBundle pSessionBundle, PersistenceManager pManager, ref DataSet pSavingDataSet) {
      // In a server session the event is skipped, and the boxed false becomes the context passed
      // to OnSaved.
      if (mSessionManager.InServerSession(pSessionBundle))
        return false;  // bypass event
      object context = null;
      var pPersistanceServerSaving = GetPersistenceServerSaving();
      // The handler runs only if one was found and the authorization check passes.
      if (pPersistanceServerSaving != msNullPersistenceServerSavingHandler && AuthHelper.Instance.WarnIfNotAuthorized(AuthorizationRight.ServerSideEvents)) {
        var args = new PersistenceServerSavingEventArgs(pManager, context);
        pPersistanceServerSaving.OnSaving(args);
        // The handler may swap the manager's DataSet, and the caller then saves that one.
        pSavingDataSet = args.PersistenceManager.DataSet;
        context = args.Context;
      }
      return context;
    }

    private void OnSaved(SessionBundle pSessionBundle, PersistenceManager pManager, object pContext) {
      var pPersistenceServerSaved = GetPersistenceServerSaved();
      if (pPersistenceServerSaved != msNullPersistenceServerSavedHandler && AuthHelper.Instance.WarnIfNotAuthorized(AuthorizationRight.ServerSideEvents)) {
        var args = new PersistenceServerSavedEventArgs(pManager, pContext);
        pPersistenceServerSaved.OnSaved(args);
      }
    }

    private static IPersistenceServerSaving GetPersistenceServerSaving() {
      // Only a found handler is cached. When none exists, the assemblies are probed again on every
      // save.
      if (msPersistenceServerSavingHandler != null) return msPersistenceServerSavingHandler;
      var type = ReflectionFns.GetTypeImplementing(typeof(IPersistenceServerSaving), FensaFenConfig.Instance.ProbeAssemblyNames, Cardinality.ExactlyOne);
      if (type == null) { // if not found 
        return msNullPersistenceServerSavingHandler;
      }
      msPersistenceServerSavingHandler = (IPersistenceServerSaving)Activator.CreateInstance(type);
      return msPersistenceServerSavingHandler;
    }

    private static IPersistenceServerSaved GetPersistenceServerSaved() {
      // Only a found handler is cached. When none exists, the assemblies are probed again on every
      // save.
      if (msPersistenceServerSavedHandler != null) return msPersistenceServerSavedHandler;
      var type = ReflectionFns.GetTypeImplementing(typeof(IPersistenceServerSaved), FensaFenConfig.Instance.ProbeAssemblyNames, Cardinality.ExactlyOne);
      if (type == null) { // if not found 
        return msNullPersistenceServerSavedHandler;
      }
      msPersistenceServerSavedHandler = (IPersistenceServerSaved)Activator.CreateInstance(type);
      return msPersistenceServerSavedHandler;
    }
    #endregion



    #endregion

    #region IPersistenceServerInternal Members

    /// <summary>
    /// Obtains a lifetime service object to control the lifetime policy for this instance.
    /// </summary>
    /// <returns>An object of type <see cref="T:System.Runtime.Remoting.Lifetime.ILease"/>, or null. The initial lease for the class.</returns>
    public override object InitializeLifetimeService() {
      // A null lease keeps this remoted object alive until its application domain unloads.
      return null;
    }

    public List<SubscriberCompany> GetUserCompanyList(SessionBundle pSessionBundle) {
      return mSessionManager.GetUserCompanyList(pSessionBundle);
    }

    public void LogComment(SessionBundle pSessionBundle, Guid assignmentId, Guid userId, string comment, bool isNote = false, Guid? processTypeId = null, int? noteNbr = null, bool? isManual = null) {
      // The optional values are passed through unchanged, defaults included.
      mSessionManager.LogComment(pSessionBundle, assignmentId, userId, comment, isNote, processTypeId, noteNbr, isManual);
    }

    public IPrincipal GetPrincipal(SessionBundle pSessionBundle) {
      return mSessionManager.GetPrincipal(pSessionBundle.SessionId);
    }


    #endregion
  }
}
