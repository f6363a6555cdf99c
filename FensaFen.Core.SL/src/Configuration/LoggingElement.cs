using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using FensaFen.Core;
using System.ComponentModel;
using System.Linq;

namespace FensaFen.Core.Configuration {

  /// <summary>
  /// This configuration class encapsulates the logging information for both server and client.
  /// </summary>
  public class LoggingElement {
    public const string DefaultLogFileName = "DebugLog.xml";


    /// <summary>
    /// Constructor.
    /// </summary>
    public LoggingElement() {
      LogFile = string.Empty;
      ServiceName = string.Empty;
      AcceptFilters = new List<string>();
      RejectFilters = new List<string>();
    }

    [Configuration.ConfigEditor(IsVisible = false)]
    [XmlIgnore]
    public bool IsNullInstance {
      get {
        // The default state is empty LogFile and ServiceName, empty filter lists, port 0 and all
        // flags false. Only a configuration that differs from this is written out.
        return this.Equals(new LoggingElement());
      }
    }


    /// <summary>
    /// Path and file name where log file should be written. If no path is provided the file will be written to the executable's directory 
    /// </summary>
    [DescriptionAttribute("Path and file name where log file should be written. If no path is provided the file will be written to the executable's directory ")]
    [XmlAttribute("logFile")]
    public string LogFile { get; set; }

    /// <summary>
    /// Whether to log the generated SQL from Entity Framework queries
    /// </summary>
    [DescriptionAttribute("Whether to log the generated SQL from Entity Framework queries")]
    [XmlAttribute("shouldLogSqlQueries"), DefaultValue(false)]
    public bool ShouldLogSqlQueries { get; set; }

    /// <summary>
    /// Determines whether or not to rename (archive) old logs or just overwrite them
    /// </summary>
    [DescriptionAttribute("Determines whether or not to rename (archive) old logs or just overwrite them")]
    [XmlAttribute("archiveLogs"), DefaultValue(false)]
    public bool ArchiveLogs { get; set; }


    /// <summary>
    /// Name for the Trace Publisher Service - will default if not specified
    /// </summary>
    [DescriptionAttribute("Name for the Trace Publisher Service - will default if not specified")]
    [XmlAttribute("serviceName"), DefaultValue("")]
    public string ServiceName { get; set; }


    /// <summary>
    /// Port for the Trace Publisher Service - will default if not specified
    /// </summary>
    [DescriptionAttribute("Port for the Trace Publisher Service - will default if not specified")]
    [XmlAttribute("port"), DefaultValue(0)]
    public int Port { get; set; }


    /// <summary>
    /// Whether to use a separate AppDomain for trace file logging purposes - defaults to false
    /// </summary>
    [DescriptionAttribute("Whether to use a separate AppDomain for trace file logging purposes - defaults to false")]
    [XmlAttribute("usesSeparateAppDomain"), DefaultValue(false)]
    public bool UsesSeparateAppDomain { get; set; }



    /// <summary>
    /// Namespaces for which logging should be turned on
    /// </summary>
    [DescriptionAttribute("Namespaces for which logging should be turned on")]
    [XmlArray("namespaceAcceptFilters")]
    [XmlArrayItem("namespaceAcceptFilter")]
    public List<string> AcceptFilters { get; set; }

    public bool ShouldSerializeAcceptFilters() {
      return AcceptFilters != null && AcceptFilters.Count > 0;
    }

    /// <summary>
    /// Namespaces for which logging should be turned off
    /// </summary>
    [DescriptionAttribute("Namespaces for which logging should be turned off")]
    [XmlArray("namespaceRejectFilters")]
    [XmlArrayItem("namespaceRejectFilter")]
    public List<string> RejectFilters { get; set; }

    public bool ShouldSerializeRejectFilters() {
      return RejectFilters != null && RejectFilters.Count > 0;
    }


    /// <summary>
    /// FullyQualifiedLogFile is not compared or serialized, so it does not affect equality or
    /// whether logging is written.
    /// </summary>
    [Configuration.ConfigEditor(IsVisible = false)]
    [XmlIgnore]
    public string FullyQualifiedLogFile { get; set; }

    /// <summary>
    /// Returns a string representation of this object.
    /// </summary>
    public override String ToString() {
      // This returns LogFile as is, which may be empty or null.
      return this.LogFile;
    }


    /// <summary>
    /// Returns whether this instance equals the supplied instance.
    /// </summary>
    public override bool Equals(object obj) {
      var other = obj as LoggingElement;
      if (other == null) return false;
      if (Object.ReferenceEquals(this, obj)) return true;
      // The filters are compared in order, so the same namespaces in a different order make the
      // two elements unequal. A null list on either side throws.
      if (other.AcceptFilters.SequenceEqual(AcceptFilters)
          && other.ArchiveLogs.Equals(ArchiveLogs)
          && other.LogFile.Equals(LogFile)
          && other.Port.Equals(Port)
        && other.RejectFilters.SequenceEqual(RejectFilters)
        && other.ServiceName.Equals(ServiceName)
        && other.UsesSeparateAppDomain.Equals(UsesSeparateAppDomain)
        && other.ShouldLogSqlQueries.Equals(ShouldLogSqlQueries)
      ) {

        return true;
      }
      return false;
    }

    /// <summary>
    /// Returns a hashcode for this instance.
    /// </summary>
    public override int GetHashCode() {
      // The hash uses the same fields as Equals, which keeps equal instances hashing alike. A null
      // LogFile or filter list throws here.
      return AcceptFilters.GetAggregateHashCode()
        ^ ArchiveLogs.GetHashCode()
        ^ LogFile.GetHashCode()
        ^ Port.GetHashCode()
        ^ RejectFilters.GetAggregateHashCode()
        ^ ServiceName.GetHashCode()
        ^ UsesSeparateAppDomain.GetHashCode()
        ^ ShouldLogSqlQueries.GetHashCode();
    }

  }
}
