/*
 * Installs project template files for the current user. It reads the user's documents folder from
 * the registry, creates per-language template folders under it, and fills them from backup folders
 * found relative to the remoting server's executable path. Files whose names contain "VB" or "CS"
 * are copied into the matching folder, and a message box then confirms.
 */
using System;
using Microsoft.Win32;
using FensaFen.Core;
using System.IO;
using System.Windows.Forms;
namespace TemplateInstaller {
  public class Install {
    const string msRegistryShellFolders = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\Shell Folders";

    [STAThread]
    public static void Main() {
      RegistryKey rkey = Registry.CurrentUser.CreateSubKey(msRegistryShellFolders);

      // GetValue("Personal") gives the documents folder path, and the trailing backslash is needed
      // because file names are appended by plain concatenation below.
      string vbPath = (string)rkey.GetValue("Personal") + @"\Visual Studio 2010\Templates\ProjectTemplates\Visual Basic\DevForce 2010\";
      string csPath = (string)rkey.GetValue("Personal") + @"\Visual Studio 2010\Templates\ProjectTemplates\Visual C#\DevForce 2010\";

      Directory.GetCurrentDirectory();
      // The ".." steps up out of the executables folder, and GetFullPath turns the result into an
      // absolute path.
      string vbSourcePath = System.IO.Path.GetFullPath(Path.Combine(InternalFns.GetFensaFenExecutablesPath(
        InternalFns.FensaFenExecutableType.RemotingServer),@"..\TemplateBackups\Visual Basic\DevForce 2010\"));
      string csSourcePath = System.IO.Path.GetFullPath(Path.Combine(InternalFns.GetFensaFenExecutablesPath(
        InternalFns.FensaFenExecutableType.RemotingServer),@"..\TemplateBackups\Visual C#\DevForce 2010\"));

      if (!Directory.Exists(vbPath)) {
        Directory.CreateDirectory(vbPath);
      }

      if (!Directory.Exists(csPath)) {
        Directory.CreateDirectory(csPath);
      }


      DirectoryInfo dir = new DirectoryInfo(vbSourcePath);
        FileInfo[] files = dir.GetFiles("*.*");
        foreach (FileInfo f in files) {
        if (f.Name.Contains("VB")) {
          // File.Copy with overwrite set to false throws when the target exists, so deleting it
          // first lets a rerun replace older templates.
          if (File.Exists(vbPath + f.Name)) {
            File.Delete(vbPath + f.Name);
          }
          File.Copy(f.FullName, vbPath + f.Name, false);
        }
      }
      dir = new DirectoryInfo(csSourcePath);
      files = dir.GetFiles("*.*");
      foreach (FileInfo f in files) {
        // Contains is case-sensitive, so a name containing only lowercase "cs" is skipped.
        if (f.Name.Contains("CS")) {
          if (File.Exists(csPath + f.Name)) {
            File.Delete(csPath + f.Name);
          }
          File.Copy(f.FullName, csPath + f.Name, false);
        }
      }


      MessageBox.Show("New templates installed for the current user");
    }
  }
}
