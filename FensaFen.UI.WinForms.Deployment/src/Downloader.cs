using System;
using System.Collections;
using System.IO;
using FensaFen.Util;

namespace FensaFen.UI.WinForms.Deployment {
  delegate void FileProcessedEventHandler();
 
  /// <summary>
  /// Downloads a remote folder to a local folder.
  /// </summary>
  class Downloader {
    private string mUrl;
    private string mReferenceFolder;
    private string mTargetFolder;
    private string mProxyName;
    private int mProxyPort;
    private bool mFullCopy;

    private int mTotalFiles = -1;

    public Downloader(string pUrl, string pReferenceFolder, string pTargetFolder, bool pFullCopy,
      string pProxyName, int pProxyPort) {
      mUrl = pUrl;
      mReferenceFolder = pReferenceFolder;
      mTargetFolder = pTargetFolder;
      mFullCopy = pFullCopy;
      mProxyName = pProxyName;
      mProxyPort = pProxyPort;
    }

    /// <summary>
    /// Returns the total number of files that will be downloaded.
    /// </summary>
    public int TotalFiles {
      get {
        // A value of -1 means not yet counted; the count is fetched once and cached.
        if (mTotalFiles<0) {
          IList lFolderContents = HttpFns.GetFolderContents(mUrl, true, mProxyName, mProxyPort);
          mTotalFiles = 0;
          foreach (object lRow in lFolderContents)
            mTotalFiles++;
        }
        return mTotalFiles;
      }
    }

    /// <summary>
    /// Occurs after a file has been processed
    /// </summary>
    public event FileProcessedEventHandler FileProcessed;

    /// <summary>
    /// Performs the download.
    /// </summary>
    public void Download() {
      DifferentialDownload(mUrl, mReferenceFolder, mTargetFolder, mFullCopy, mProxyName, mProxyPort);
    }

    private void DifferentialDownload(string pUrl, string pReferenceFolder, string pTargetFolder, bool pFullCopy, 
      string pProxyName, int pProxyPort) {
      
      string lReferencePath, lTargetPath;
      IList lFolderContents = HttpFns.GetFolderContents(pUrl, false, pProxyName, pProxyPort);
      // This also runs for every subfolder through recursion, so an empty remote subfolder aborts
      // the whole download.
      if (lFolderContents==null || lFolderContents.Count==0) 
        throw new Exception(string.Format("No files were found at {0}.\nPlease make sure WebDAV / Directory Browsing is enabled for that directory.", pUrl));

      foreach (HttpFileInfo lRow in lFolderContents) {
        if (!Directory.Exists(pTargetFolder)) 
          Directory.CreateDirectory(pTargetFolder);
        lReferencePath = CombineWithin(pReferenceFolder, lRow.Name);
        lTargetPath = CombineWithin(pTargetFolder, lRow.Name);

        if (!lRow.IsFolder) { // if file
          if (!File.Exists(lReferencePath)) { // if file didn't already exist, copy it, no matter what
            HttpFns.CopyFile(lRow.Url, lTargetPath, pProxyName, pProxyPort);
          } else if (lRow.LastModifiedTime!=LastWriteTime(lReferencePath)) { // if file already exists, but changed, copy it
            HttpFns.CopyFile(lRow.Url, lTargetPath, pProxyName, pProxyPort);
          } else if (pFullCopy) { // if file wasn't updated and full copy flag is on, copy it anyway
            // An unchanged file is copied from the local reference folder rather than downloaded,
            // overwriting the target.
            File.Copy(lReferencePath, lTargetPath, true);
          } // otherwise don't copy file
          OnFileProcessed();
        } else { // if folder
          // Folders raise FileProcessed too, before their contents, so progress counts one step
          // per listed row.
          OnFileProcessed();
          DifferentialDownload(lRow.Url, lReferencePath, lTargetPath, 
            pFullCopy, pProxyName, pProxyPort);
        }
      }
    }

    private void OnFileProcessed() {
      if (FileProcessed!=null) FileProcessed();
    }

    /// <summary>
    /// Rejects names that resolve outside pFolder, such as "..\x", by comparing full paths
    /// case-insensitively. The trailing separator keeps "C:\app" from matching "C:\app2\x".
    /// </summary>
    private static string CombineWithin(string pFolder, string pName) {
      string lFolder = Path.GetFullPath(pFolder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) 
        + Path.DirectorySeparatorChar;
      string lPath = Path.GetFullPath(Path.Combine(pFolder, pName));
      if (!lPath.StartsWith(lFolder, StringComparison.OrdinalIgnoreCase))
        throw new Exception(string.Format("Invalid file name {0}.", pName));
      return Path.Combine(pFolder, pName);
    }

    static DateTime LastWriteTime(string pFilePath) {
      FileInfo lFileInfo = new FileInfo(pFilePath);
      return lFileInfo.LastWriteTime;
    }
 }
}
