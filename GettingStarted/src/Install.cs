/*
 * Opens the first SplashPage*.htm file found in the folder that GetFensaFenExecutablesPath returns
 * for the Style type, handing it to the shell through Process.Start. A missing folder, a missing
 * page or an unhandled exception all go through ShowMessage, which shows a dialog and ends the
 * process.
 */
using System;
using System.IO;
using System.Diagnostics;

using FensaFen.Core;

using Microsoft.Win32;


using System.Windows.Forms;


namespace GettingStarted {
  public class Install {


    [STAThread]
    public static void Main() {

      // Register an event handler to catch unhandled exceptions
      AppDomain.CurrentDomain.UnhandledException += new System.UnhandledExceptionEventHandler(CurrentDomain_UnhandledException);

      // Stays empty only when ShowMessage has run, and ShowMessage exits the process, so
      // Process.Start never receives an empty path.
      string launchPath = string.Empty;
      String exeFolder = InternalFns.GetFensaFenExecutablesPath(InternalFns.FensaFenExecutableType.Style);
      DirectoryInfo dir = new DirectoryInfo(exeFolder);
      if (dir.Exists) {
        FileInfo[] files = dir.GetFiles("SplashPage*.htm");
        if (files.Length > 0) {
          // If several pages match, only the first returned is opened.
          launchPath = files[0].FullName;
        } else {
          ShowMessage("The splash page was not found in the Learning Resources folder.");
        }
      } else {
        ShowMessage("The Learning Resources folder was not found.");
      }

      // Launch the required page
      Process.Start(launchPath);

    }

    private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e) {
      Exception ex = e.ExceptionObject as Exception;
      if (ex != null) {
        // Exception objects that are not of type Exception produce no message.
        ShowMessage("An error occurred while running this application: " + ex.Message );
      }
    }

    private static void ShowMessage(string msg) {
      MessageBox.Show(msg + "\n\nIf the Learning Resources were installed, you can access them directly from your 'My Documents' sub-folders (if installed just for you), or from the 'Public Documents' sub-folders (if installed for everyone).", "Getting Started");
      // Exit code 1 marks the failure to the caller.
      Environment.Exit(1);
    }

    private static string msRegistryFensaFen2010KeyName = "SOFTWARE\\FensaFen2010";
    /// <summary>
    /// Wow6432Node is where 64-bit Windows keeps the registry view for 32-bit applications.
    /// </summary>
    private static string msRegistry64bitFensaFen2010KeyName = "SOFTWARE\\Wow6432Node\\FensaFen2010";

  }
}
