using System;
using System.Configuration.Install;
using System.Windows.Forms;
using System.Collections;
using System.ServiceProcess;
using Microsoft.Win32;
using System.Collections.Generic;

namespace FensaFen.Install.DatabaseInstaller {
  public class Helper {
    /// <summary>
    /// The name of the SQL SERVER account
    /// </summary>
    public static string SQLAccountName {
      get { return mSQLAccountName; }
      set { mSQLAccountName = value; }
    }

    public static string SQLAccountPassword {
      get { return mSQLAccountPassword; }
      set { mSQLAccountPassword = value; }
    }

    /// <summary>
    /// An IB connection string.
    /// </summary>
    /// <remarks>
    /// The default is windows authentication.
    /// </remarks>
    public static string IBConnectionString {
      get { return mIBConnectionString; }
      set { mIBConnectionString = value; }
    }

    /// <summary>
    /// Current SQL Server instance that will be used with thie IB installation
    /// </summary>
    public static string SQLServerName {
      set { mSQLServerName = value; }
      get {
        // The name is resolved lazily from MSSQLServiceName on first read. If it is never set it
        // stays as the computer name, or as "computer\instance" for a named service.
        if (mSQLServerName == null) {
          mSQLServerName = GetSQLServerName();
        }
        return mSQLServerName;
      }
    }

    /// <summary>
    /// Target installed directory that contains the materials we are installing
    /// </summary>
    public static string TargetDir {
      get { return mTargetDir; }
      set { mTargetDir = value; }
    }

    /// <summary>
    /// Can we fixup ide ibconfig file?
    /// </summary>
    public static bool CanLoginToSqlServer {
      get { return mCanLoginToSqlServer; }
      set { mCanLoginToSqlServer = value; }
    }

    /// <summary>
    /// How many ib config files have we fixed up?
    /// </summary>
    public static int IbConfigCount {
      get { return mIbConfigCount; }
      set { mIbConfigCount = value; }
    }

    /// <summary>
    /// Simple summary of what we have done, to be displayed when we finish.
    /// It is only displayed on a repair, not on an install.
    /// </summary>
    public static string Summary {
      get { return mSummary; }
      set { mSummary = value; }
    }

    /// <summary>
    /// MSSQL server name. Normally for IB this is MSSQLSERVER, but could
    /// be something else until we a user says otherwise
    /// </summary>
    public static string MSSQLServiceName {
      get { return mMSSQLServiceName; }
      set { mMSSQLServiceName = value; }
    }

    public static  void GetAllPossibleSqlServerNames() {
  
      // Get the installed services registry key.  All installed
      // SQL Servers should have a key here

      var keyName = @"SOFTWARE\Microsoft\MicroSoft SQL Server";
      // Registry keys are opened with write access although they are only read. Without admin
      // rights this may throw, and the exception reaches Main's catch.
      var rootKey = Registry.LocalMachine.OpenSubKey(keyName, true);

      if (rootKey == null) { return; }

      // First go through the Instance names.  This will always work for SQL Server 2005
      // We have all the information from this.
      keyName = @"SOFTWARE\Microsoft\MicroSoft SQL Server\Instance Names\SQL";
      var regKey = Registry.LocalMachine.OpenSubKey(keyName, true);
      if (regKey != null) { 
        // For each value name
        foreach (var vName in regKey.GetValueNames()) {

          // Value names under Instance Names\SQL are instance names. A default instance's service
          // is the name itself, and a named instance's service is "MSSQL$" plus the name.
          if (SQLServiceRunning(vName)) {  // Running
            AddUniqueServerName(vName);
          } else if (SQLServiceRunning("MSSQL$" + vName))  {  // Possibly MSSQL$<vName>
            AddUniqueServerName(("MSSQL$" + vName));
          }
        }
      }

      // Might be an SQL SERVER 2000 or 97 service running
      keyName = @"SOFTWARE\Microsoft\MSSQLServer\Setup";
      regKey = Registry.LocalMachine.OpenSubKey(keyName, true);
      if (regKey != null) { 
        if (SQLServiceRunning("MSSQLSERVER")) {  // default named instance
          AddUniqueServerName("MSSQLSERVER");
        }

      }

      // Check for Server Managers (not always installed on 2005, is on 2000?)
      foreach (var name in rootKey.GetSubKeyNames()) {
        // Try to exercise for server manager
        keyName = @"SOFTWARE\Microsoft\MicroSoft SQL Server\" + name + @"\Tools\Service Manager";
        regKey = Registry.LocalMachine.OpenSubKey(keyName, true);
        if (regKey != null) {
          // The Service Manager "Default" value is read as a service name. A missing value returns
          // null, which SQLServiceRunning treats as not running.
          if (SQLServiceRunning((string)(regKey.GetValue("Default")))) { 
            AddUniqueServerName((string)(regKey.GetValue("Default")));
          }
        }
      }
    }

    public static string GetPathFromSqlServerName(string pSqlServerName) {
      
      // Get the installed services registry key.  All installed
      // SQL Servers should have a key here

      string keyName = @"SOFTWARE\Microsoft\MicroSoft SQL Server";
      string mSSqlServiceName = string.Empty;
      string instanceName = string.Empty;
      var regKey = Registry.LocalMachine.OpenSubKey(keyName, true);

      if (regKey == null) { return string.Empty; }


      // A bare computer name means the default instance. Otherwise the text after the first
      // backslash is taken as the instance name, or the whole name if there is no backslash.
      if (pSqlServerName == Environment.GetEnvironmentVariable("COMPUTERNAME")) {
        mSSqlServiceName = "MSSQLSERVER";
      } else {
        mSSqlServiceName = pSqlServerName.Substring(pSqlServerName.IndexOf("\\") + 1);
      }

      RegistryKey r;
      string sqlDataRoot;

      if (mSSqlServiceName == "MSSQLSERVER") {
        keyName = @"SOFTWARE\Microsoft\MSSQLServer\Setup";
        r = Registry.LocalMachine.OpenSubKey(keyName, true);
        if (r == null) { return string.Empty; }
         // If the Setup key is missing, an empty string is returned. SQLPath is the fallback when
         // SQLDataRoot is empty.
         sqlDataRoot = (string)r.GetValue("SQLDataRoot");
        if (string.IsNullOrEmpty(sqlDataRoot)) {
          sqlDataRoot = (string)r.GetValue("SQLPath");
        }
        return sqlDataRoot + @"\Data";
      }

      keyName = @"SOFTWARE\Microsoft\MicroSoft SQL Server\Instance Names\SQL";
      r = Registry.LocalMachine.OpenSubKey(keyName, true);
      if (r != null) {
        foreach (var vName in r.GetValueNames()) {

          if (vName == mSSqlServiceName) {
            // This maps the instance name to its registry folder name, which is used below to find
            // its Setup key.
            instanceName = (string)r.GetValue(mSSqlServiceName);
          }
        }
      }

      // Check for Server Managers (not always installed on 2005, is on 2000?)
      foreach (var rkn in regKey.GetSubKeyNames()) {
        // Try to exercise for server manager
        keyName = @"SOFTWARE\Microsoft\MicroSoft SQL Server\" + rkn + @"\Tools\Service Manager";
        r = Registry.LocalMachine.OpenSubKey(keyName, true);
        if ((r != null) && (SQLServiceRunning((string)(r.GetValue("Default"))))
          && GetSQLServerName((string)(r.GetValue("Default"))) == pSqlServerName) {
          instanceName = mSSqlServiceName;
        }
      }

      foreach (var rkn in regKey.GetSubKeyNames()) {  // Find our component in the reg key
        if (rkn == instanceName) {  // We HAVE the Component
          // The doubled backslash falls in the verbatim part, which sits under the SQL Server key.
          // Windows registry paths tolerate the empty segment.
          keyName = @"SOFTWARE\Microsoft\MicroSoft SQL Server\\" + rkn + @"\Setup";
          r = Registry.LocalMachine.OpenSubKey(keyName, true);
          if (r != null) {
            r = Registry.LocalMachine.OpenSubKey(keyName, true);
            return (string)r.GetValue("SQLPath") + @"\Data";
          }
        
        }
      }

      return string.Empty;
    }

    public static bool SQLServiceRunning(string pServiceName) {

      if (pServiceName == null) { return false; }

      // Check the service
      var sqlService = new ServiceController();
      // This queries the service by computer name rather than ".". Any lookup error, such as an
      // unknown service, counts as not running.
      sqlService.MachineName = Environment.GetEnvironmentVariable("COMPUTERNAME");
      sqlService.ServiceName = pServiceName;

      try {
        var returnVal = (sqlService.Status == ServiceControllerStatus.Running);
        return returnVal;
      } catch {
        return false;
      }

    }

    public static string GetSQLServerName() {
     
      // MSSQL$<SERVERNAME>, then SERVERNAME.  Unfortunately there
      // was no way to tell whether a server was running named instance (independent of computer
      // name) from the running service.  This is because as of this writing there is no system
      // variable in the .msi file to know YOUR computer's name at that time.  Therefore you could
      // not tell if the MSSQL$ computer name belonged to your computer.
     
      var srvName = MSSQLServiceName; ;

      // A service name shorter than 6 characters makes Substring throw. The overload below uses
      // StartsWith and has no such limit.
      if ((srvName).Substring(0, 6) == "MSSQL$") {
        var name = srvName.Substring(6, srvName.Length - 6);
        var computerName = Environment.GetEnvironmentVariable("COMPUTERNAME");

        return (computerName + @"\" + name);
      }
      return Environment.GetEnvironmentVariable("COMPUTERNAME");
    }

    public static void AddUniqueServerName(string pServerName) {
      // The service name is converted to a server name first, so duplicates are compared as
      // "computer" or "computer\instance" strings, case-sensitively.
      var newServerName = GetSQLServerName(pServerName);
      foreach (var s in mSqlServers) {
        if (s == newServerName) { return; }
      }
      mSqlServers.Add(newServerName);
    }

    public static string GetSQLServerName(string pServiceName) {
      if (pServiceName.StartsWith("MSSQL$")) {
        var name = pServiceName.Substring(6, pServiceName.Length - 6);
        var computerName = Environment.GetEnvironmentVariable("COMPUTERNAME");
        return (computerName + @"\" + name);
      }
      return Environment.GetEnvironmentVariable("COMPUTERNAME");
    }

    private static string mSQLAccountName = null;
    private static string mSQLAccountPassword = null;
    /// <summary>
    /// This default is replaced in SearchFixupIbConfig before any file is written.
    /// </summary>
    private static string mIBConnectionString = "Integrated security=SSPI;database=master\n";
    private static string mMSSQLServiceName = "MSSQLSERVER";
    private static string mSQLServerName = null;
    private static bool mCanLoginToSqlServer = false;
    private static string mTargetDir = null;
    private static int mIbConfigCount = 0;
    private static string mSummary = String.Empty;
    /// <summary>
    /// Services are only ever appended, never cleared, so calling GetAllPossibleSqlServerNames
    /// again leaves the earlier names and the order they were found.
    /// </summary>
    public static IList <string> mSqlServers = new List<string>(); 
  }
}
