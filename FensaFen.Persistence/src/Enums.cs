using System;

namespace FensaFen.Persistence {

  /// <summary>
  /// Indicates the exception type resulting from a failed login operation.
  /// </summary>
  public enum LoginExceptionType {
    /// <summary>
    /// No exception occurred.
    /// </summary>
    None,
    /// <summary>
    /// The login failed because the user name is not known to the service.
    /// </summary>
    InvalidUserName,
    /// <summary>
    /// The login failed because the password supplied is incorrect.
    /// </summary>
    InvalidPassword,
    /// <summary>
    /// The login failed because the specified password is the wrong length.
    /// </summary>
    InvalidPasswordLength,
    /// <summary>
    /// The login failed because the same user is already logged into the service.
    /// </summary>
    DuplicateUser,
    /// <summary>
    /// The login failed because the no credentials were provided for authorization.
    /// </summary>
    NoCredentials,
    /// <summary>
    /// The login failed because no LoginManager exists on the server.
    /// </summary>
    NoLoginManager,
    /// <summary>
    /// The login was OK, but the user does not belongto the subscriber and do not have access to the requested data. 
    /// </summary>
    UnauthorizedForCompany
  }

  /// <summary>
  /// Represents all possible MergeStrategies.
  /// </summary>
  public enum MergeStrategy {
    /// <summary>
    /// Not applicable. Used for new and unchanged Entities.
    /// </summary>
    NotApplicable,
    /// <summary>
    /// Overwrite unsaved edits to an Entity with those from an incoming entity of the same key.
    /// </summary>
    OverwriteChanges,
    /// <summary>
    /// Preserve unsaved edits to an Entity when an incoming entity same key is applied.
    /// </summary>
    PreserveChanges,
    /// <summary>
    /// Preserve unsaved edits to an Entity when an incoming entity same key is applied unless the 
    /// existing Entity has already been superceded by a different version in the PersistenceManager.
    /// </summary>
    PreserveChangesUnlessOriginalObsolete,
    /// <summary>
    /// Preserve unsaved edits to an Entity when an incoming entity same key is applied, however, 
    /// apply any new original values even if the Entity is modified.
    /// </summary>
    PreserveChangesUpdateOriginal
  }

  /// <summary>
  /// Specifies a general classification for the cause of exceptions in an FensaFen application.
  /// </summary>
  public enum PersistenceFailure {
    /// <summary>
    /// An error with the underlying connection.
    /// </summary>
    Connection,
    /// <summary>
    /// An integrity or security error with the underlying database.
    /// </summary>
    Data,
    /// <summary>
    /// A concurrency error pertaining to cross-boundary processing in a distributed environment, typically
    /// a serialization problem or a version mismatch between related components.
    /// </summary>
    Concurrency,
    /// <summary>
    /// A problem with managed code activation.
    /// </summary>
    License,
    /// <summary>
    /// A general failure that is none of the above.
    /// </summary>
    Other
  }

  /// <summary>
  /// An enumeration used to determine what action is being performed when an exception is thrown.
  /// </summary>
  public enum PersistenceOperation {
    /// <summary>
    /// Connecting to a server.
    /// </summary>
    Connect,
    /// <summary>
    /// Login exception.
    /// </summary>
    Login,
    /// <summary>
    /// Exceution of a single data request.
    /// </summary>
    Get,
    /// <summary>
    /// Execution of a data update request.
    /// </summary>
    Save,
    /// <summary>
    /// Execution of a query related to security.
    /// </summary>
    QuerySecurity,
    /// <summary>
    /// Execution of a query to save security related changes.
    /// </summary>
    SaveSecurity,
    /// <summary>
    /// Execution of a query to save generated identities.
    /// </summary>
    IdFixup,
    /// <summary>
    /// Miscellaneous or unspecified operation.
    /// </summary>
    Other
  }

  /// <summary>
  /// Used by the Data Portal and the EntityManager to indicate whether to use a local, remote, or the application service.
  /// </summary>
  public enum PersistenceServiceOption {
    /// <summary>
    /// Indicates that the default service should be used.
    /// </summary>
    UseDefaultService,
    /// <summary>
    /// Indicates that the local service should be used.
    /// </summary>
    UseLocalService,
    /// <summary>
    /// Indicates that a remote service should be used.
    /// </summary>
    UseRemoteService
  }

  /// <summary>
  /// Declares the direction of a Query relative to a QueryProcessingCycle.
  /// </summary>
  public enum QueryDirection {
    /// <summary>
    /// The query is directed to a parent EntityType.
    /// </summary>
    ParentQuery,
    /// <summary>
    /// The query is directed to a child EntityType.
    /// </summary>
    ChildQuery
  }

  /// <summary>
  /// Defines the kind of operation wrt to changes passed into a PersistenceManager SaveChanges operation.
  /// </summary>
  public enum SaveOperation {
    /// <summary>
    /// No operation.
    /// </summary>
    NoOperation,
    /// <summary>
    /// Cancelled. self-explanatory.
    /// </summary>
    Cancelled,
    /// <summary>
    /// Normal save.
    /// </summary>
    Normal
  }

  /// <summary>
  /// Used by the PersistenceManager.Initializer to indicate when to initialize the schema.
  /// </summary>
  public enum SchemaInitializationMode {
    /// <summary>
    /// The schema will be initialized from the underlying metadata.
    /// </summary>
    FromMap,
    /// <summary>
    /// The schema will be initialized from a combination the underlying metadata and the actual underlying data source.
    /// </summary>
    FromMapWithDiscovery,
    /// <summary>
    /// The schema will be initialized from the actual underlying data source.
    /// </summary>
    FromDataSource,
    /// <summary>
    /// The prototype table counts as initialized at once; the schema comes with the first fetch.
    /// </summary>
    Deferred,
    /// <summary>
    /// The server builds a fresh table for saving until the prototype's schema is initialized.
    /// </summary>
    ForCreateFromDataGrid,
    /// <summary>
    /// All columns of the source table are loaded (source column names "*").
    /// </summary>
    LoadAll
  }

  /// <summary>
  /// Declares a server-side method that does not cross boundaries and takes a NotificationManager and a ServerPersistenceManager.
  /// </summary>
  /// <param name="pServiceKey">The service key</param>
  /// <param name="pManager">The NotificationManager.</param>
  /// <param name="pServerPersistenceManager">The ServerPersistenceManager.</param>
  public delegate void ServerNotifyDelegate(Guid pServiceKey, INotificationManager pManager, PersistenceManager pServerPersistenceManager);

  /// <summary>
  /// Declares a server-side method that crosses boundaries and takes a DataSourceResolver.
  /// </summary>
  /// <param name="pSessionBundle">The session bundle</param>
  /// <param name="pDataSourceResolver">The data source resolver.</param>
  /// <param name="pArgs">The method arguments</param>
  public delegate object ServerRpcDelegate(SessionBundle pSessionBundle, DataSourceResolver pDataSourceResolver, params object[] pArgs);

  /// <summary>
  /// Declares a server-side method that crosses boundaries and takes a ServerPersistenceManager.
  /// </summary>
  /// <param name="pSessionBundle">The session bundle.</param>
  /// <param name="pServerPersistenceManager">The ServerPersistenceManager</param>
  /// <param name="pArgs">The method arguments</param>
  public delegate object ServerRpcPersistenceDelegate(SessionBundle pSessionBundle, PersistenceManager pServerPersistenceManager, params object[] pArgs);

  /// <summary>
  /// Used to specify what Subscriber injection method will be user.
  /// </summary>
  public enum SubscriberInjectionEnum {
    /// <summary>
    /// Injection keyed on the subscriber company id alone. Members carry no explicit values, so
    /// they count from zero in declaration order; reordering or inserting would change the stored
    /// or transmitted numbers.
    /// </summary>
    SubscriberCompanyId,
    /// <summary>
    /// Injection keyed on the subscriber company id, with default data supplied as well as the id.
    /// </summary>
    SubscriberCompanyIdPlusDefaultData,
    /// <summary>
    /// Injection keyed on the subscriber id rather than a company id.
    /// </summary>
    SubscriberId,
    /// <summary>
    /// No subscriber injection is applied. It is declared last, so its value is three, not zero; a
    /// default-initialized field of this type therefore means SubscriberCompanyId, not None.
    /// </summary>
    None,
    // The names the server's adapter provider and the Rdb query builders use for the values above.
    /// <summary>What an entity without the attribute gets: <see cref="SubscriberCompanyId"/>.</summary>
    Default = SubscriberCompanyId,
    /// <summary>Same as <see cref="SubscriberCompanyId"/>.</summary>
    CompanyId = SubscriberCompanyId,
    /// <summary>Same as <see cref="SubscriberCompanyId"/>.</summary>
    Id_Filtered_By_SubscriberCompanyId = SubscriberCompanyId,
    /// <summary>Same as <see cref="SubscriberCompanyId"/> (stored procedures: the company id is required).</summary>
    Required = SubscriberCompanyId,
    /// <summary>Same as <see cref="SubscriberCompanyIdPlusDefaultData"/>: the company's rows and the global (empty company id) rows.</summary>
    Id_Filtered_By_SubscriberCompanyId_With_Global_Exception = SubscriberCompanyIdPlusDefaultData,
    /// <summary>Same as <see cref="SubscriberCompanyIdPlusDefaultData"/> (stored procedures: keyed on the company, not the subscriber).</summary>
    NotUsingSubscriber = SubscriberCompanyIdPlusDefaultData,
    /// <summary>Same as <see cref="SubscriberId"/>.</summary>
    Id = SubscriberId,
    /// <summary>Same as <see cref="SubscriberId"/>.</summary>
    Id_Filtered_By_SubscriberId = SubscriberId,
    /// <summary>Same as <see cref="SubscriberId"/> (stored procedures: the company id may be left out).</summary>
    IgnoreCompanyId = SubscriberId,
    /// <summary>Same as <see cref="None"/>.</summary>
    Bypass = None
  }

  /// <summary>
  /// Used to specify ADO.NET behavior with exceptions.
  /// </summary>
  public enum ThrowExceptionRule {
    /// <summary>
    /// ADO.NET suppresses exceptions for this service/connection.
    /// </summary>
    Never,
    /// <summary>
    /// ADO.NET throws exceptions only for connection-related errors.
    /// </summary>
    OnConnectionError,
    /// <summary>
    /// ADO.NET throws exceptions based on it's internal algorithm.
    /// </summary>
    Always
  }

  /// <summary>
  /// Used to establish what the PersistenceManager transaction behavior wrt to DTCs.
  /// </summary>
  public enum UseDTCOption {
    /// <summary>
    /// Use the DTC setting in app's config file.
    /// </summary>
    UseConfigurationSetting,
    /// <summary>
    /// Always use DTCs on SaveChanges operations.
    /// </summary>
    True,
    /// <summary>
    /// Never use DTCs on SaveChanges operations.
    /// </summary>
    False
  }
}
