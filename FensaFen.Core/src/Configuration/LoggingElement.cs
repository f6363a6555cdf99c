using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Xml.Serialization;

namespace FensaFen.Core.Configuration {
  /// <summary>
  /// Configuration settings for the FensaFen Logger features.
  /// </summary>
  /// <remarks>
  /// These features are controlled by the <see cref="FensaFenConfig"/> object which can be configured via code or 
  /// declaratively in a configuration file.
  /// </remarks>
  public class LoggingElement {
    /// <summary>
    /// The default name for the XML trace file. Only used when <see cref="LogFile"/> is not specified.
    /// </summary>
    public const string DefaultLogFileName = "DevForceDebugLog.xml";

    /// <summary>
    /// Constructs a new <c>LoggingElement</c> instance and initializes it with default values.
    /// </summary>
    /// <remarks>An empty <c>LoggingElement</c> object is considered null.</remarks>
    public LoggingElement() {
      LogFile = string.Empty;
      ServiceName = string.Empty;
      AcceptFilters = new List<string>();
      RejectFilters = new List<string>();
    }

    /// <summary>
    /// Whether this instance is null.
    /// </summary>
    /// <remarks>
    /// This property is used by the <see cref="FensaFenConfig"/> editor.
    /// </remarks>
    [ConfigEditor(IsVisible = false)]
    [XmlIgnore]
    public bool IsNullInstance {
      get { return Equals(new LoggingElement()); }
    }

    /// <summary>
    /// Path and file name where log file should be written. If no path is provided the file will be written to the executable's directory
    /// </summary>
    /// <value>Log file name</value>
    [Description("Path and file name where log file should be written. If no path is provided the file will be written to the executable's directory ")]
    [XmlAttribute("logFile")]
    public string LogFile { get; set; }

    /// <summary>
    /// Whether to log the generated SQL from Entity Framework queries
    /// </summary>
    /// <value>Should log SQL queries</value>
    [Description("Whether to log the generated SQL from Entity Framework queries")]
    [XmlAttribute("shouldLogSqlQueries")]
    [DefaultValue(false)]
    public bool ShouldLogSqlQueries { get; set; }

    /// <summary>
    /// Determines whether or not to rename (archive) old logs or just overwrite them
    /// </summary>
    /// <value>Archive logs</value>
    [Description("Determines whether or not to rename (archive) old logs or just overwrite them")]
    [XmlAttribute("archiveLogs")]
    [DefaultValue(false)]
    public bool ArchiveLogs { get; set; }

    /// <summary>
    /// Name for the Trace Publisher Service - will default if not specified
    /// </summary>
    /// <value>The name of the service to use in publishing trace events</value>
    [Description("Name for the Trace Publisher Service - will default if not specified")]
    [XmlAttribute("serviceName")]
    [DefaultValue("")]
    public string ServiceName { get; set; }

    /// <summary>
    /// Port for the Trace Publisher Service - will default if not specified
    /// </summary>
    /// <value>The port that the trace service should try to use</value>
    [Description("Port for the Trace Publisher Service - will default if not specified")]
    [XmlAttribute("port")]
    [DefaultValue(0)]
    public int Port { get; set; }

    /// <summary>
    /// Whether to use a separate AppDomain for trace file logging purposes - defaults to false
    /// </summary>
    /// <value>Use Separate AppDomain</value>
    [Description("Whether to use a separate AppDomain for trace file logging purposes - defaults to false")]
    [XmlAttribute("usesSeparateAppDomain")]
    [DefaultValue(false)]
    public bool UsesSeparateAppDomain { get; set; }

    /// <summary>
    /// Namespaces for which logging should be turned on
    /// </summary>
    /// <value>namespace accept filter</value>
    [Description("Namespaces for which logging should be turned on")]
    [XmlArray("namespaceAcceptFilters")]
    [XmlArrayItem("namespaceAcceptFilter")]
    public List<string> AcceptFilters { get; set; }

    /// <summary>
    /// Returns a value to indicate whether the <c>AcceptFilters</c> should be serialized. Should not be called directly.
    /// </summary>
    /// <returns>true if <c>AcceptFilters</c> should be serialized; otherwise, false.</returns>
    /// <remarks>
    /// The <c>XmlSerializer</c> looks for a corresponding ShouldSerialize<i>PropertyName</i> method 
    /// that returns a Boolean value of true or false and uses it to determine whether to serialize the property. This method is 
    /// only queried when the Boolean value ShouldSerialize<i>PropertyName</i> is false. The value of true is assumed unless 
    /// otherwise directed by this return value.
    /// </remarks>
    public bool ShouldSerializeAcceptFilters() {
      return AcceptFilters != null && AcceptFilters.Count > 0;
    }

    /// <summary>
    /// Namespaces for which logging should be turned off
    /// </summary>
    /// <value>namespace reject filter</value>
    [Description("Namespaces for which logging should be turned off")]
    [XmlArray("namespaceRejectFilters")]
    [XmlArrayItem("namespaceRejectFilter")]
    public List<string> RejectFilters { get; set; }

    /// <summary>
    /// Returns a value to indicate whether the <c>RejectFIlters</c> should be serialized. Should not be called directly.
    /// </summary>
    /// <returns>true if <c>RejectFIlters</c> should be serialized; otherwise, false.</returns>
    /// <remarks>
    /// The <c>XmlSerializer</c> looks for a corresponding ShouldSerialize<i>PropertyName</i> method 
    /// that returns a Boolean value of true or false and uses it to determine whether to serialize the property. This method is 
    /// only queried when the Boolean value ShouldSerialize<i>PropertyName</i> is false. The value of true is assumed unless 
    /// otherwise directed by this return value.
    /// </remarks>
    public bool ShouldSerializeRejectFilters() {
      return RejectFilters != null && RejectFilters.Count > 0;
    }

    /// <summary>
    /// The fully qualified path and name of the log file used.
    /// </summary>
    /// <value>Fully qualified log file</value>
    /// <remarks>This value is read-only. It is generated by the <see cref="FensaFenConfig"/> object and used 
    /// by the <see cref="FensaFen.Core.LoggerFacade"/> class.</remarks>
    [ConfigEditor(IsVisible = false)]
    [XmlIgnore]
    public string FullyQualifiedLogFile { get; set;  }

    #region Overrides and Equals/GetHashcode

    /// <summary>
    /// Returns the log file name.
    /// </summary>
    /// <returns>
    /// The log file name.
    /// </returns>
    public override string ToString() {
      return LogFile;
    }

    /// <summary>
    /// Determines whether the specified <see cref="System.Object"/> is equal to this instance.
    /// </summary>
    /// <param name="obj">The <see cref="System.Object"/> to compare with this instance.</param>
    /// <returns>
    /// 	<c>true</c> if the specified <see cref="System.Object"/> is equal to this instance; otherwise, <c>false</c>.
    /// </returns>
    /// <remarks>Two instance are considered equal if they have the same <c>LoggingElement</c> values.</remarks>
    public override bool Equals(object obj) {
      var that = obj as LoggingElement;
      if (that == null) return false;
      if (this == obj) return true;
      return this.AcceptFilters.SequenceEqual(that.AcceptFilters)
        && this.ArchiveLogs.Equals(that.ArchiveLogs)
        && this.LogFile.Equals(that.LogFile)
        && this.Port.Equals(that.Port)
        && this.RejectFilters.SequenceEqual(that.RejectFilters)
        && this.ServiceName.Equals(that.ServiceName)
        && this.ShouldLogSqlQueries.Equals(that.ShouldLogSqlQueries)
        && this.UsesSeparateAppDomain.Equals(that.UsesSeparateAppDomain);
    }

    /// <summary>
    /// Returns a hash code for this instance.
    /// </summary>
    /// <returns>
    /// A hash code for this instance, suitable for use in hashing algorithms and data structures like a hash table.
    /// </returns>
    public override int GetHashCode() {
      return this.AcceptFilters.GetAggregateHashCode() ^
        ArchiveLogs.GetHashCode() ^
        LogFile.GetHashCode() ^
        Port.GetHashCode() ^
        RejectFilters.GetAggregateHashCode() ^
        ServiceName.GetHashCode() ^
        UsesSeparateAppDomain.GetHashCode();
    }
    #endregion
  }
}
