using System;

namespace FensaFen.Util {
  
  #region public enums

  /// <summary>
  /// Combinatorial enum for defining object cardinality.
  /// </summary>
  [Flags]
  public enum Cardinality {
    /// <summary>Zero</summary>
    Zero = 1,
    /// <summary>One</summary>
    One = 2,
    /// <summary>More than one</summary>
    MoreThanOne = 4,
    /// <summary>Zero or one</summary>
    ZeroOrOne = Zero | One,
    /// <summary>Zero or more</summary>
    ZeroOrMore = Zero | One | MoreThanOne,
    /// <summary>One or more</summary>
    OneOrMore = One | MoreThanOne,
    /// <summary>Exactly one (the spelling some callers use for One)</summary>
    ExactlyOne = One,
    /// <summary>Zero or more (the spelling some callers use for ZeroOrMore)</summary>
    ZeroOrMany = ZeroOrMore
  }

  #endregion

  #region FensaFen enums

  /// <summary>
  /// Code indicating the usage of an FensaFen software product.
  /// </summary>
  enum AuthorizationCode {
    /// <summary>
    /// The code indicating that the FensaFen software was not authorized to run.
    /// </summary>
    Error = 0,

    /// <summary>
    /// Code indicating that there is no current authorization (warning messages are tolerable based on config params).
    /// </summary>
    None = 8,

    /// <summary>
    /// Enterprise code.
    /// </summary>
    Enterprise = 16,

    /// <summary>
    /// Code indicating a date restriction.
    /// </summary>
    DateRestriction = 32,

    /// <summary>
    /// Legacy Xpress code.
    /// </summary>
    _Legacy_Express = 64,

    /// <summary>
    /// Legacy Professional code.
    /// </summary>
    _Legacy_Professional = 128,

    /// <summary>
    /// Legacy EnterpriseNoBOS code.
    /// </summary>
    _Legacy_EnterpriseNoBOS = 256,

    /// <summary>
    /// Legacy Xpress Lan code.
    /// </summary>
    _Legacy_EnterpriseLanOnly = 512,

    /// <summary>
    /// Current Standard EDTS code.
    /// </summary>
    Standard = 1024,

    /// <summary>
    /// Current Professional EDTS code.
    /// </summary>
    Professional = 2048,

    /// <summary>
    /// Current Xpress EDTS code.
    /// </summary>
    Express = 4,

    /// <summary>
    /// Enterprise code including date restriction.
    /// </summary>
    Enterprise_DateRestriction = 48,

    /// <summary>
    /// Equals Standard (1024) plus DateRestriction (32), giving 1056. The enum has no Flags
    /// attribute, so this combined value must be spelled out as its own member. It stays correct
    /// only while both parts keep distinct single bits; changing either part's value silently
    /// breaks the sum.
    /// </summary>
    Standard_DateRestriction = 1056,

    /// <summary>
    /// Professional (2048) plus DateRestriction (32) gives 2080, so masking with DateRestriction
    /// recovers the restriction bit and masking with Professional recovers the product bit.
    /// </summary>
    Professional_DateRestriction = 2080,

    /// <summary>
    /// Legacy EnterpriseNoBOS (256) plus DateRestriction (32) gives 288. Keep it in step with both
    /// parts if either value changes.
    /// </summary>
    _Legacy_EnterpriseNoBOS_DateRestriction = 288,

    /// <summary>
    /// Legacy Professional (128) plus DateRestriction (32) gives 160. Like the other combinations,
    /// it relies on no two single codes sharing a bit.
    /// </summary>
    _Legacy_Professional_DateRestriction = 160,

    /// <summary>
    /// Any current EDTS code without date restriction.
    /// </summary>
    X_Any = 4052,

    /// <summary>
    /// All current enterprise strength EDTS codes.
    /// </summary>
    X_AllEnterprise = 784,

    /// <summary>
    /// The Express product codes, current and legacy (4 + 64).
    /// </summary>
    ExpressProduct = Express | _Legacy_Express,

    /// <summary>
    /// Every product code except the Express ones (16 + 128 + 256 + 512 + 1024 + 2048). Like all
    /// X_ codes it leaves out None (8), so a missing key never grants a right.
    /// </summary>
    X_Asynch = X_Any & ~ExpressProduct,

    /// <summary>
    /// Stored procedures: as X_Asynch.
    /// </summary>
    X_StoredProcs = X_Asynch,

    /// <summary>
    /// Professional and enterprise codes (16 + 128 + 256 + 512 + 2048).
    /// </summary>
    X_Disconnected = X_AllEnterprise | Professional | _Legacy_Professional,

    /// <summary>
    /// Control suites other than Microsoft's: as X_Disconnected.
    /// </summary>
    X_ThirdPartyControls = X_Disconnected,

    /// <summary>
    /// The Business Object Server: the enterprise codes that include it (16 + 512).
    /// </summary>
    X_BOS = Enterprise | _Legacy_EnterpriseLanOnly,

    /// <summary>
    /// IIS hosting: Enterprise only.
    /// </summary>
    X_IIS = Enterprise
  }
 
  /// <summary>
  /// Code indicating how the authorization code was stored on one of the machines where
  /// the code matches that of the 'AuthorizationCode'.
  /// </summary>
  enum AuthorizedFrom {
    /// <summary>
    /// Code indicating how the authorization code was not authorized;  e.g. AuthorizationCode.Error.
    /// </summary>
    NotAuthorized,
    /// <summary>
    /// Code indicating that the authorization code was store in the machine registry.
    /// </summary>
    Registry,
    /// <summary>
    /// Code indicating that the authorization code was store in producted-signed assembly.
    /// </summary>
    Assembly
  }

  #endregion

  /// <summary>
  /// ConfigFileFormat - enumeration which determines the underlying format of FensaFen's
  /// configuration file.
  /// </summary>
  public enum ConfigFileFormat {
    /// <summary>
    /// Integer value of 1.  Configuration file is formated consisting of several 
    /// 'section files'.  This format should not be selected as manual actions are required
    /// to properly construct/copy/deploy this location.  Use is reserved for special 
    /// deployment scenarios.
    /// </summary>
    IbConfig = 1,
    /// <summary>
    /// Integer value of 2.  Configuration file is formated consisting of several 
    /// FensaFen specific elements into an '.app.config' file.  This format should be selected
    /// as it does not require too many additional steps to configure.
    /// </summary>
    AppConfig
  }
  
  /// <summary>
  /// Enumeration which determines the underlying Remoting or WCF communications protocol
  /// that should be used and the related infrastructure required for proper operation.
  /// </summary>
  public enum CommunicationsTechnology {
    /// <summary>
    /// Specific Remoting configuration.
    /// </summary>
    Remoting = 0,

    /// <summary>
    /// Specific WCF configuration.
    /// </summary>
    Wcf = 1,

    /// <summary>Remoting (the .NET Remoting spelling some callers use).</summary>
    DotNet = Remoting,

    /// <summary>WCF (the upper-case spelling some callers use).</summary>
    WCF = Wcf,

    /// <summary>Remoting over a TCP channel (trace publisher/subscriber).</summary>
    TCP = 2,

    /// <summary>Remoting over an HTTP channel (trace publisher/subscriber).</summary>
    HTTP = 3
  }


  /// <summary>
  /// DatabaseProduct - enumeration which represents the type of SQL database being
  /// used by a model or universe (e.g. Sql Server, Oracle).
  /// </summary>
  [Serializable()]
  public enum DatabaseProduct {
    /// <summary> Symbol for Unknown Database Product. </summary>
    Unknown=0,
    /// <summary> Symbol for SQL Server database product. </summary>
    SqlServer=1,
    /// <summary> Symbol for Oracle database product. </summary>
    Oracle=2,
    /// <summary> Symbol for DB2 database product. </summary>
    DB2=3,
    /// <summary> Symbol for Adaptive Server database product. </summary>
    AdaptiveServer=4,
    /// <summary> Symbol for Sql Server Compact Edition product.</summary>
    SqlServerCe = 5,
    /// <summary> Symbol for PostgreSQL database product. </summary>
    PostgreSql = 6,
    /// <summary> Access, SQLite, another OLE DB source, any other product (the Object Mapper names them). </summary>
    Access = 7, SqLite = 8, OleDb = 9, Other = 10,

    // Other spellings of the products above, as callers name them.
    /// <summary> SQL Server. </summary>
    MSSQLServer = SqlServer,
    /// <summary> SQL Server 7 or 2000. </summary>
    SQLServer_7_or_2000 = SqlServer,
    /// <summary> SQL Server 2005 or 2008. </summary>
    SQLServer_2005_or_2008 = SqlServer,
    /// <summary> SQL Server Compact Edition. </summary>
    SqlServerCE = SqlServerCe,
    /// <summary> SQL Server Compact Edition. </summary>
    SQLServerCE = SqlServerCe,
    /// <summary> SQL Server Compact Edition. </summary>
    SqlCe = SqlServerCe,
    /// <summary> SQL Server Compact Edition. </summary>
    SqlCompact = SqlServerCe,
    /// <summary> Oracle (through its own ADO.NET provider). </summary>
    OracleADO = Oracle,
    /// <summary> DB2. </summary>
    Db2 = DB2,
    /// <summary> Sybase Adaptive Server. </summary>
    Sybase = AdaptiveServer,
    /// <summary> Sybase Adaptive Server Enterprise. </summary>
    SybaseAdaptiveServerEnterprise = AdaptiveServer
  }
}
