namespace FensaFen.DevTools.Orm {

  /// <summary>What a mapped class is read from.</summary>
  public enum EntitySourceType {
    None,
    Table,
    View,
    StoredProc,
    Command,
    Query,
    WebMethod,
    Entity,
    Abstract
  }

  /// <summary>Kind of a data source of the model.</summary>
  public enum DataSourceType {
    None,
    Database,
    WebService,
    Mdom
  }

  /// <summary>How a class is published through the model's web service.</summary>
  public enum WebEnabledOption {
    No,
    AsRelatedObject,
    AsWebMethod
  }

  /// <summary>Whether a property is shown through the published web service.</summary>
  public enum WebServiceVisibility {
    None,
    Visible,
    Enabled,
    NotWebEnabled
  }

  /// <summary>Kind of service the model is published through.</summary>
  public enum PublishingOption {
    None,
    WebService,
    WcfService
  }

  /// <summary>Kind of proxy a web-service data source is reached through.</summary>
  public enum ServiceProxyType {
    None,
    Classic,
    Wcf,
    WebServiceReference,
    WcfServiceReference
  }

  /// <summary>Which of the BeforeSetValue/AfterSetValue hooks the generated setters call.</summary>
  public enum SetterGenerationOption {
    Default,
    Neither,
    BeforeSetValue,
    AfterSetValue,
    Both
  }

  /// <summary>Whether a class reads all columns or lets the columns be chosen.</summary>
  public enum ColumnSelectionOption {
    SelectAllColumns,
    AllowColumnSelection
  }

  /// <summary>Severity of a message the model reports to the window.</summary>
  public enum MessageStatus {
    Information,
    Warning
  }

  /// <summary>Access modifier of a generated property (written as the C# keyword; the generator turns it into VB's).</summary>
  public enum AccessType {
    [System.Xml.Serialization.XmlEnum("public")] Public,
    [System.Xml.Serialization.XmlEnum("protected")] Protected,
    [System.Xml.Serialization.XmlEnum("internal")] Internal,
    [System.Xml.Serialization.XmlEnum("protected internal")] ProtectedInternal,
    [System.Xml.Serialization.XmlEnum("private")] Private
  }

  /// <summary>Cardinality of a relation between two classes.</summary>
  public enum RelationCardinality {
    OneToMany,
    OneToOne
  }

  /// <summary>
  /// Where the mapper runs: on its own (work on a background form), inside Visual Studio
  /// (synchronous work), or without any user interface (no message boxes).
  /// </summary>
  public enum OrmUIType {
    Standalone,
    Vs,
    None
  }
}
