/*
 * Finds the installed executables folder, attaches NorthwindIB, fixes its connection strings and
 * reports in message boxes; any command-line argument marks an install run, none a repair run.
 */
using System;
using System.Windows.Forms;
using FensaFen.Core;


namespace FensaFen.Install.DatabaseInstaller {
  internal static class Program {
    /// <summary>
    /// The main entry point for the application.
    /// </summary>
    [STAThread]
    private static void Main(string[] args) {

      bool installing = false;
      
      try {
        Helper.TargetDir = InternalFns.GetFensaFenExecutablesPath(InternalFns.FensaFenExecutableType.Full);

        // CommitHelper appends file names to TargetDir by plain concatenation, so it must end in a
        // backslash.
        if (!Helper.TargetDir.EndsWith("\\"))
        { Helper.TargetDir += "\\"; }

        if (args.Length > 0) { installing = true ; }
        CommitHelper.IBNorthwindCommit(installing);
        // The summary shows only on repair; an install stays silent unless an exception escapes.
        if (!installing && Helper.Summary.Length > 0) { 
          MessageBox.Show(Helper.Summary);
        }
      } catch (Exception) { 
        if (installing) {
          MessageBox.Show("Attach of NorthwindIB failed.  You may have to manually attach the database.  This will not interfere with the installation.  The installation will continue.");
        } else {
          MessageBox.Show("Attach of NorthwindIB failed.  You may have to manually attach the database");
        }
      }
    }
  }
}
