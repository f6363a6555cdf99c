using System;
using System.IO;
using System.ServiceProcess;
using System.Configuration.Install;
using System.Data.SqlClient;
using System.Data;
using System.Windows.Forms;

namespace FensaFen.Install.DatabaseInstaller {
  /// <summary>
  /// This is an Installer subclass, but all the work is done through static members. State carries
  /// between calls in static fields and in Helper.
  /// </summary>
  public class CommitHelper : System.Configuration.Install.Installer {

    private const string mSampleDbName = "NorthwindIB";
    private const string msRegistrySubKeyName = @"SOFTWARE\Microsoft\MicroSoft SQL Server";

    /// <summary>
    /// These flags are static and never reset, so a second commit in the same process starts from
    /// the earlier results.
    /// </summary>
    static private bool mIBTutorialAttached;
    static private bool mSupportsWindowAuthentication;

    /// <summary>
    /// Default constructor - no implementation required
    /// </summary>
    public CommitHelper() { }

    /// <summary>
    /// <param name="pInstalling">true if installing, false if repairing</param>
    /// </summary>
    public static void IBNorthwindCommit(bool pInstalling) {

      // Get an ArrayList of all possible SQL server names
      Helper.GetAllPossibleSqlServerNames();

      // This list is filled only when GetAllPossibleSqlServerNames finds registry keys and running
      // services. It stays empty when no local SQL Server service is running.
      var sqlServers = Helper.mSqlServers;
      var cntSqlServers = sqlServers.Count;

      if (cntSqlServers > 0) {  // SQL Server is installed

        // by default pick the first servername on the list
        Helper.SQLServerName = sqlServers[0];

        // The test runs against sqlServers[0], which is set just above. Both the authentication
        // test and every later connection depend on that choice.
        Helper.Summary += "The SQL Server Service is running\n";

        // Test to see if the current user has 
        // windows authentication to SQL Server
        TestWindowsAuthentication();

        if (cntSqlServers > 1) {  // Multiple SQL Servers

          // When installing, always install IB on default db
          if (pInstalling) {
            // Installs run unattended, so they never show the picker. Only a repair run lets the
            // user pick an instance.
            Helper.SQLServerName = sqlServers[0];
          }
          else {
            var f = new DatabaseInstanceForm(sqlServers);
            f.ShowDialog();
          }
        }

        // At this point Helper.SQLServerName is the database instance
        // we should install the IB Tutorial database on.

        if (IsIBTutorialAttached(Helper.SQLServerName)) {
          // A copy is detached first so that the attach below always starts from the freshly
          // copied data and log files, not from an older attached copy.
          DetachIBTutorial(Helper.SQLServerName);
        }

      }

      // if the IB Tutorial DB is not attached...
      if (!IsIBTutorialAttached(Helper.SQLServerName)) {

        // ... and we can authenticate into SQL Server...
        if ((mSupportsWindowAuthentication == true)
          || (Helper.CanLoginToSqlServer == true)
           ) {

          // ... attach the databases
          AttachIBNorthwind();
        }
      }

      // Fixup FensaFen.ibconfig files and .orm files
      // If we know that the SQL Server instance is
      // usable, change all the FensaFen.ibconfig files and all the *.orm files
      // recursively in the Instructional Units directory.
      if ((mSupportsWindowAuthentication == true)
       || (Helper.CanLoginToSqlServer == true)) {
        // Connection strings are rewritten only when some way of logging in is known. Otherwise
        // the tutorial files keep their shipped strings.
        SearchFixupIbConfig();
      }
    }

    /// <summary>
    /// Detach the IB Tutorial database if it's there
    /// </summary>
    /// <param name="pSqlServerName"></param>
    private static void DetachIBTutorial(string pSqlServerName) {
      string connectionString;

      // Without Windows authentication this falls back to SQL login with Helper's account. When no
      // account was ever set, the name and password are null and concatenate as empty text.
      if (mSupportsWindowAuthentication == false) {
        connectionString = "Server=" + pSqlServerName
          + ";database=master;User Id=" + Helper.SQLAccountName
          + ";Password=" + Helper.SQLAccountPassword
          + "\n";
      } else {
        connectionString = "Server=" + pSqlServerName + ";Integrated security=SSPI;database=master\n";
      }

      // IB attach connection string
      var connection = new SqlConnection(connectionString);

      // Every failure is swallowed, including a database that is absent or a detach refused
      // because the database is in use. The caller then checks attachment again before attaching.
      var commandString = "EXEC sp_detach_db @dbname = 'NorthwindIB'";
      var command = new SqlCommand(commandString, connection);

      try {
        connection.Open();
        command.ExecuteNonQuery();

        Helper.Summary += "NorthwindIB database successfully detached.\n";

        mIBTutorialAttached = false;
      } catch (Exception) {
        // never mind
      }
    }

    /// <summary>
    /// Checks to see if SQL Server is running
    /// </summary>
    /// <returns></returns>
    private static bool SqlServerRunning() {
      // "." is the local machine.
      var service = new ServiceController();
      service.MachineName = ".";
      service.ServiceName = Helper.MSSQLServiceName;

      try {
        return (service.Status == ServiceControllerStatus.Running);
      } catch (Exception) {
        return false;
      }
    }

    /// <summary>
    /// Tests to see if we can use Windows authentication on SQL Server
    /// </summary>
    private static void TestWindowsAuthentication() {
      // The result only decides which connection string style the later steps use. The connection
      // is never closed here.
      var connection = new SqlConnection("Integrated security=SSPI;Data Source=" + Helper.SQLServerName);

      try {
        connection.Open();
        mSupportsWindowAuthentication = true;
      } catch (Exception) {
        mSupportsWindowAuthentication = false;
      }
    }

    /// <summary>
    /// sp_helpdb raises an error for an unknown database, so success means the database exists. Any
    /// other failure, such as a login failure, also reads as not attached.
    /// </summary>
    private static bool IsIBTutorialAttached(string pSqlServerName) {
      string connectionString;

      if (mSupportsWindowAuthentication == false) {
        connectionString = "Server=" + pSqlServerName
          + ";database=master;User Id=" + Helper.SQLAccountName
          + ";Password=" + Helper.SQLAccountPassword
          + "\n";
      } else {
        connectionString = "Server=" + pSqlServerName + ";Integrated security=SSPI;database=master\n";
      }

      // IB attach connection string
      var connection = new SqlConnection(connectionString);

      var commandString = "EXEC sp_helpdb NorthwindIB";
      var command = new SqlCommand(commandString, connection);

      try {
        connection.Open();
        command.ExecuteNonQuery();

        return true;
      } catch (Exception) {
        return false;
      }
    }

    /// <summary>
    /// If it exists, search through a directory, and all sub directories looking for FensaFen.ibconfig and *.orm files
    /// </summary>
    private static void SearchFixupIbConfig() {
      // TargetDir ends in a backslash (Program ensures this), but Path.Combine works with or
      // without it.
      var rootDir = Path.Combine(Helper.TargetDir, "Instructional Units");
      if (!Directory.Exists(rootDir)) { return; }

      var dirInfo = new DirectoryInfo(rootDir);

      // SQL login takes precedence. Otherwise an SSPI OLE DB string is written. Both target
      // NorthwindIB on the chosen instance.
      if (Helper.CanLoginToSqlServer == true) {
        Helper.IBConnectionString = "Provider=SQLOLEDB.1;Persist Security Info=False"
          + ";User ID=" + Helper.SQLAccountName
          + ";Password=" + Helper.SQLAccountPassword
          + ";Initial Catalog=NorthwindIB;Data Source=" + Helper.SQLServerName;
      } else {
        Helper.IBConnectionString = "Provider=SQLOLEDB.1;Integrated Security=SSPI;Persist Security Info="
          + "False;Initial Catalog=NorthwindIB;Data Source=" + Helper.SQLServerName;
      }

      SearchOneDirectory(dirInfo);

      Helper.Summary += "Fixed up FensaFen Configuration and Mapping Files.\n";
    }

    /// <summary>
    /// Search recursively through a directory looking for FensaFen.ibconfig and *.orm files
    /// </summary>
    private static void SearchOneDirectory(DirectoryInfo dirInfo) {
      var fileArray = dirInfo.GetFiles("*.*");

      foreach (var file in fileArray) {
        if (file.Name == "FensaFen.ibconfig") {
          FixUpIbconfig(file.FullName);
        }
        // This is a case-sensitive ".orm" suffix test. For "a.orm" (length 5), IndexOf gives 1 and
        // 5 - 4 = 1, so it matches. "x.orm.bak" does not match.
        int pos = file.Name.IndexOf(".orm");

        if (pos >= 0 && pos == file.Name.Length - 4) {
          FixUpOrmFile(file.FullName);
        }
      }

      var dirArray = dirInfo.GetDirectories("*");

      foreach (var dir in dirArray) {
        SearchOneDirectory(dir);
      }
    }

    /// <summary>
    /// Replace the connection string in an FensaFen.ibconfig file
    /// </summary>
    /// <param name="pFullName">Fully qualified name of file</param>
    private static void FixUpIbconfig(string pFullName) {
      var sr = File.OpenText(pFullName);
      var buffer = sr.ReadToEnd();
      sr.Close();

      // Find beginning of connection string
      var start = buffer.IndexOf("<connection>", 0, buffer.Length);
      if (start < 0) {
        return;
      }
      // 12 is the length of "<connection>", so start points just past the opening tag. Only the
      // first tag pair is replaced.
      start += 12;

      // Find end of connection string
      var end = buffer.IndexOf("</connection>", 0, buffer.Length);
      if (end < 0) {
        return;
      }

      var prolog = buffer.Substring(0, start);
      // The epilog keeps "</connection>" itself. If the closing tag comes before the opening tag,
      // Substring throws.
      var epilog = buffer.Substring(end, buffer.Length - end);

      var sw = File.CreateText(pFullName);
      sw.Write(prolog + Helper.IBConnectionString + epilog);
      sw.Close();
    }

    private static void FixUpOrmFile(string pFullName) {
      var sr = File.OpenText(pFullName);
      var buffer = sr.ReadToEnd();
      sr.Close();

      // Find beginning of connection string
      var start = buffer.IndexOf("dbConnectionString=", 0, buffer.Length);
      if (start < 0) {
        return;
      }
      // 19 is the length of "dbConnectionString=", so start lands on the opening quote, assuming
      // no spaces follow the equals sign.
      start += 19;

      // Find end of connection string
      var end = buffer.IndexOf("\"", start + 1, buffer.Length - start - 1);
      if (end < 0) {
        return;
      }
      // Moving past the closing quote drops both old quotes, since prolog ends before the opening
      // quote. The write below adds fresh quotes.
      end += 1;

      var prolog = buffer.Substring(0, start);
      var epilog = buffer.Substring(end, buffer.Length - end);

      var sw = File.CreateText(pFullName);
      sw.Write(prolog + "\"" + Helper.IBConnectionString + "\"" + epilog);
      sw.Close();
    }

    public static void AttachIBNorthwind() {
      string connectionString;

      if (mSupportsWindowAuthentication == false) {
        connectionString = "Server=" + Helper.SQLServerName
          + ";database=master;User Id=" + Helper.SQLAccountName
          + ";Password=" + Helper.SQLAccountPassword
          + "\n";
      } else {
        connectionString = "Server=" + Helper.SQLServerName + ";Integrated security=SSPI;database=master\n";
      }

      // IB attach connection string
      var connection = new SqlConnection(connectionString);

      // Construct mdf and ldf files source and target
      var ibLdfSource = Helper.TargetDir + "NorthwindIB_log.LDF";
      // The target folder comes from the registry. If that lookup returns empty, Path.Combine
      // leaves just the file name, which is relative to the working directory.
      var ibLdfTarget = Path.Combine(Helper.GetPathFromSqlServerName(Helper.SQLServerName), "NorthwindIB_log.LDF");
      var ibMdfSource = Helper.TargetDir + "NorthwindIB.MDF";
      var ibMdfTarget = Path.Combine(Helper.GetPathFromSqlServerName(Helper.SQLServerName), "NorthwindIB.MDF");

      try {
        if ((File.Exists(ibLdfSource))  // Copy the files down
            && (File.Exists(ibMdfSource))) {
          // Targets are deleted first because File.Copy with overwrite set to false throws if the
          // file exists. The detach step frees these files.
          if (File.Exists(ibMdfTarget)) {
            File.Delete(ibMdfTarget);
          }

          if (File.Exists(ibLdfTarget)) {
            File.Delete(ibLdfTarget);
          }

          File.Copy(ibMdfSource, ibMdfTarget, false);
          File.Copy(ibLdfSource, ibLdfTarget, false);
        }

        // Attach IB
        var commandString = "EXEC sp_attach_db @dbname = 'NorthwindIB', @filename1 = @mdfFile, @filename2 = @ldfFile";

        // The file paths are passed as parameters. Only the database name is fixed text in the
        // command.
        var command = new SqlCommand(commandString, connection);
        command.Parameters.AddWithValue("@mdfFile", ibMdfTarget);
        command.Parameters.AddWithValue("@ldfFile", ibLdfTarget);

        connection.Open();
        command.ExecuteNonQuery();

        Helper.Summary += "NorthwindIB database successfully attached.\n";

      } catch (Exception) {
        // Any failure, whether in copying, connecting or attaching, is reported only in the
        // summary. It is not rethrown.
        Helper.Summary += "Unable to attach NorthwindIB database\n";
      }
      finally {
        if (connection.State == ConnectionState.Open) {
          connection.Close();
        }
      }


    }
  }
}
