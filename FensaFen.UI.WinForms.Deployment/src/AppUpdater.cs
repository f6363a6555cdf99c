using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.Windows.Forms;
using System.Xml;

using FensaFen.Util;

namespace FensaFen.UI.WinForms.Deployment {
  /// <summary>
  /// Provides web deployment topology for two-tier client/server solution (startup only).
  /// </summary>
  public class AppUpdater {
    private class CancelException : Exception {
      public CancelException() {}
    }

    public static void Update() { Update(false); }

    public static void Update(bool pSilentMode) {
      FensaFenConfig.AppUpdaterInfo lInfo = FensaFenConfig.Instance.AppUpdater;
      if (lInfo==null) {
        TraceFns.WriteLine("appUpdater node in FensaFen.ibconfig not found");
        return;
      }

      string lLocalFolder = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
      string lUpdateUrl = lInfo.UpdateUrl;
      string lVersionFileName = lInfo.VersionFileName;
      string lAppLauncher = lInfo.AppLauncher;
      if (lUpdateUrl==null) {
        TraceFns.WriteLine("AppUpdater: updateURL node in FensaFen.ibconfig not found");
        return;
      }
      if (lVersionFileName==null)
        throw new Exception("AppUpdater: versionFileName node in FensaFen.ibconfig not found");
      if (lAppLauncher==null)
        throw new Exception("AppUpdater: appLauncher node in FensaFen.ibconfig not found");

      string lUrlVersionFileName = Path.Combine(lUpdateUrl, lVersionFileName);
      string lLocalVersionFileName = Path.Combine(lLocalFolder, lVersionFileName);

      // Establish whether we are running in non-updated mode
      string lLocalAppLauncher = Path.Combine(lLocalFolder, lAppLauncher);
      if (!File.Exists(lLocalAppLauncher)) return; 

      // Return if there's no update available
      if (!NewVersionAvailable(lUrlVersionFileName, lLocalVersionFileName)) return; 
      Version lNewVersion = GetUrlVersion(lUrlVersionFileName);

      // Confirm update
      if (!pSilentMode) {
        if (MessageBox.Show(
          "An update to the application has been detected.\nWould you like to update now?",
            "Update Detected", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.No)
          return;
      } 

      // Update
      string lTempFolder = null;
      try {
        // Create temp folder
        lTempFolder = CreateTempFolder("download");

        // Select and copy files to temp folder
        FensaFenConfig.RemotingInfo lRemoting = FensaFenConfig.Instance.Remoting;
        DownloadingDialog lDialog = new DownloadingDialog(
          new Downloader(lUpdateUrl, lLocalFolder, lTempFolder, false, 
          lRemoting.ProxyName, lRemoting.ProxyPort));
        if (lDialog.ShowDialog()!=DialogResult.OK) {
          if (lDialog.Message!=null) {
            MessageBox.Show(lDialog.Message, 
              "Update Unsuccessful", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
          }
          throw new CancelException();
        }

        // Copy version file last so, that if anything goes wrong, we can still try to update again later
        HttpFns.CopyFile(lUrlVersionFileName, 
          Path.Combine(lTempFolder, lVersionFileName),
          lRemoting.ProxyName, lRemoting.ProxyPort);

        // Check to see if version file changed
        if (GetUrlVersion(lUrlVersionFileName)!=lNewVersion) {
          Update(true); // Force recursive update call to redo update
        } else {
          // Copy application launcher to temp folder, because existing one will be overwritten when updating
          string lTempLocalAppLauncher = Path.Combine(Path.GetTempPath(), lAppLauncher);
          File.Copy(Path.Combine(lLocalFolder, lAppLauncher), lTempLocalAppLauncher, true);

          // Launch application launcher; pass it temp folder path and local application folder
          Process lProcess = new Process();
          lProcess.StartInfo = new ProcessStartInfo(lTempLocalAppLauncher);
          lProcess.StartInfo.Arguments = 
            Quote(lTempFolder) + " " + 
            Quote(lLocalFolder) + " " + 
            Quote(Assembly.GetEntryAssembly().Location);
          lProcess.Start();
          Environment.Exit(0);
        }
      } catch(Exception pException) {
        try {
          FileFns.DeleteDirectory(lTempFolder);
        } catch {}
        if (pException is CancelException) {
          MessageBox.Show("Update cancelled.  Press OK to launch application.", 
            "Update Cancelled", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
        } else {
          MessageBox.Show("Unable to update application:\n"+pException.Message, 
            "Update Aborted", MessageBoxButtons.OK, MessageBoxIcon.Error);
          Environment.Exit(0);
        }
      }
    }

    /// <summary>
    /// Check to see if there is a new version available for download.
    /// </summary>
    /// <returns>True if there is a new version available.</returns>
    public static bool NewVersionAvailable() {
      FensaFenConfig.AppUpdaterInfo lInfo = FensaFenConfig.Instance.AppUpdater;
      string lLocalFolder = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
      string lUpdateUrl = lInfo.UpdateUrl;
      string lVersionFileName = lInfo.VersionFileName;
      string lUrlVersionFileName = Path.Combine(lUpdateUrl, lVersionFileName);
      string lLocalVersionFileName = Path.Combine(lLocalFolder, lVersionFileName);
      return NewVersionAvailable(lUrlVersionFileName, lLocalVersionFileName);
    }

    private static bool NewVersionAvailable(string pUrlVersionFileName, string pLocalVersionFileName) {
      // Get server version
      Version lUrlVersion;
      try {
        lUrlVersion = GetUrlVersion(pUrlVersionFileName);
      } catch(Exception) {
        return false; // Don't care why no version information is available - do not update
      }

      // Get local version
      Version lLocalVersion;
      try {
        lLocalVersion = GetLocalVersion(pLocalVersionFileName);
      } catch(Exception) { // no local version (first-time deployment)
        return true; // Update
      }

      // Compare versions
      return (lUrlVersion>lLocalVersion);
    }

    private static Version GetUrlVersion(string pUrl) {
      FensaFenConfig.RemotingInfo lRemoting = FensaFenConfig.Instance.Remoting;
      if (!HttpFns.PingServer(pUrl,
          lRemoting.ServerDetectTimeoutMilliseconds,
        lRemoting.ProxyName, lRemoting.ProxyPort))
        throw new WebException("Server name could not be resolved.");
      XmlDocument lXmlDoc = new XmlDocument();
      lXmlDoc.LoadXml(HttpFns.GetUrlTextFile(pUrl,
        lRemoting.ProxyName, lRemoting.ProxyPort));
      string lUpdating = lXmlDoc.DocumentElement.GetAttribute("updating");
      bool lIsUpdating = false;
      try {
        lIsUpdating = Convert.ToBoolean(lUpdating);
      } catch {}
      if (lIsUpdating) 
        throw new WebException("Server files are being updated");
      string lVersion = lXmlDoc.DocumentElement.GetAttribute("value");
      return new Version(lVersion);
    }

    private static Version GetLocalVersion(string pFilePath) {
      try {
        XmlDocument lXmlDoc = new XmlDocument();
        lXmlDoc.LoadXml(new StreamReader(pFilePath).ReadToEnd());
        string lVersion = lXmlDoc.DocumentElement.GetAttribute("value");
        return new Version(lVersion);
      } catch {
        return new Version(0, 0, 0, 0);
      }
    }

    // Attempt to create new temp folder; tries 10 times before giving up.
    private static string CreateTempFolder(string pBaseName) {
      string lTempSubfolderName;
      string lPath;
      Random lRand = new Random();
      int lFailedAttempts = 0;
      while (true) {
        lTempSubfolderName = pBaseName + "_" + lRand.Next(1000);
        lPath = Path.Combine(Path.GetTempPath(), lTempSubfolderName);
        try {
          Directory.CreateDirectory(lPath);
        } catch (Exception pException) {
          if (++lFailedAttempts==10) throw pException;
          continue;
        }
        break;
      }

      return lPath;
    }

    // Add quotes around a file string to handle special characters
    static string Quote(string pValue) { return "\""+pValue+"\""; }

    private AppUpdater() {}
  }
}
