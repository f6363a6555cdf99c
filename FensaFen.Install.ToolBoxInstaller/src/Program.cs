using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using FensaFen.UI.WinForms;
using FensaFen.Util;
using FensaFen.DevTools.DTE;

namespace FensaFen.Install.ToolBoxInstaller
{
  /// <summary>
  /// With an argument it runs silently for an installer; without one it shows the window.
  /// </summary>
  static class Program
  {
    /// <summary>
    /// The name under which we will place our suite of controls in the toolbox
    /// </summary>
    private const string FensaFenToolBoxFolderName = "FensaFen DevForce";

    [STAThread]
    static void Main(string[] args)
    {
      try
      {
        // Only args[0] is read, and it must be exactly "install" or "uninstall", case-sensitive.
        if (args.Length > 0)
        {
          IList<ControlSuite> userSuites = null;
          if (args[0].Equals("install"))
          {
            // Unusable suites in this list are skipped inside UninstallAndInstallControl.
            userSuites = ControlSuite.AllSuites;
          }
          else if (args[0].Equals("uninstall"))
          {
            userSuites = new List<ControlSuite>(); // add nothing - just remove.
          }
          else
          {
            throw new Exception("The only command line options understood are 'install' and 'uninstall'");
          }
          // remove old ones first.
          foreach (string DTEName in DTEHelper.VsSearchList)
          {
            // The returned error text is ignored, so in silent mode only exceptions reach the
            // message box.
            ToolBoxControls.Program.UninstallAndInstallControl(userSuites, DTEName);
          }
        }
        else
        {
          Application.EnableVisualStyles();
          Application.SetCompatibleTextRenderingDefault(false);
          Application.Run(new ToolBoxInstallerForm());
        }
      }
      catch (Exception e)
      {
        MessageBox.Show("Unable to install/uninstall the Visual Studio Toolbox\n\n" + e.Message);
      }
      finally
      {
        // this code is intentionally placed _after_ any Show calls ... so that the user roughly sees
        // the MessageBox.Show popup, instead of the VS2010 popup which is then followed by an abrupt app death.
        GC.Collect();
        // Waiting for finalizers lets leftover COM wrappers be released before the process ends.
        GC.WaitForPendingFinalizers();
      }        
    }

    private static IList<string> GetUsableControlAssemblyFileNames()
    {
      IList<string> list = new List<string>();
      foreach (ControlSuite suite in ControlSuite.AllSuites)
      {
        if (suite.IsUsable)
        {
          list.Add(suite.BindersAssembly.Location);
        }
      }
      return list;
    }

    /// <summary>
    /// Appends to the caller's list, so it must be writable and is changed. Files are copied by
    /// name from the executables folder, overwriting existing ones.
    /// </summary>
    internal static void AddToolboxItems(IList<string> pFileNames)
    {
      string destPath = GetDestPath();
      // add new value to the pFileNames.
      pFileNames.Add(typeof(ControlBindingManager).Assembly.Location);
      string executablePath = InternalFns.GetFensaFenExecutablesPath();

      foreach (string fullFileName in pFileNames)
      {
        // just copy what is in their path.
        string fileName = Path.GetFileName(fullFileName);
        string fullDestName = Path.Combine(destPath, fileName);
        File.Copy(Path.Combine(executablePath, fileName), fullDestName, true);
      }
    }

    /// <summary>
    /// Deletes every file ending in ".dll" in the folder, not only those copied in; the check is
    /// case-sensitive.
    /// </summary>
    internal static void RemoveToolboxItems()
    {
      string destPath = GetDestPath();
      foreach (string fileName in Directory.GetFiles(destPath))
      {
        if (fileName.EndsWith(".dll")) 
        {
          File.Delete(fileName);
        }
      }
    }

    private static string GetDestPath()
    {
      string destPath = Path.Combine( FensaFen.DevTools.Gac.GacFns.CurrentUserToolboxInstallPath, FensaFenToolBoxFolderName);
      // Rejects short paths before anything is created or deleted; "C:\FensaFen DevForce" is 19
      // characters and would fail.
      if (destPath.Length < 20)
      {
        // sanity check - better to bomb out now rather than recursively delete the contents by mistake.
        throw new Exception("Incorrect install path - " + destPath);
      }
      // Created when missing so listing and copying do not throw on the first run.
      if (!Directory.Exists(destPath))
      {
        Directory.CreateDirectory(destPath);
      }
      return destPath;
    }
  }
}
