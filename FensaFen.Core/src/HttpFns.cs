using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Xml;

using FensaFen.Core;

namespace FensaFen.Core {
  /// <summary>
  /// A set of utility routines to make it easier for client code to work
  /// with content via HTTP.
  /// </summary>
  /// <remarks>
  /// <para>
  /// This facility allows client code to download text or binary content and/or
  /// to read folders via http.
  /// </para>
  /// <para>
  /// This facility is used primarily to download application configuration 
  /// resources from web servers hosting <see cref="ConfigurationService" /> 
  /// instances so client applications can download application configuration
  /// resources from a web server.
  /// </para>
  /// </remarks>
  /// <example>
  /// In this example, the application downloads an array of file info objects,
  /// one for each file found at the specified URL which ends with a "real" 
  /// domain name, e.g., "http://server.example/allfiles/", and prints all folders 
  /// and files with a date stamp equal or greater to December 31, 2008.
  /// <code lang="C#">
  /// Console.WriteLine("Working...");
  /// IList folderContents = HttpFns.GetFolderContents("http://server.example/allfiles/");
  /// foreach (HttpFileInfo info in folderContents) {
  ///   if (info.LastModifiedTime >= (new DateTime(2008, 31, 12))) {
  ///     Console.WriteLine(info.Name);
  ///   }
  /// }
  /// </code>
  /// </example>
  public static class HttpFns {

    /// <summary>Determines whether two urls are equal after
    /// eliminating window and unix path separators from the 
    /// end of each url.
    /// </summary>
    /// <param name="url1"></param>
    /// <param name="url2"></param>
    /// <returns></returns>
    public static bool EquivalentUrls(string url1, string url2) {

      char[] pathSeparators = { '/', '\\' };
      if (url1 == null && url2 == null) return true;
      if (url1 == null || url2 == null) return false;

      url1 = url1.Trim().TrimEnd(pathSeparators);
      url2 = url2.Trim().TrimEnd(pathSeparators);

      return (String.Compare(url1, url2, true) == 0);

    }

    ///<summary>
    /// Reads a text file found at the specified url.
    /// </summary>
    /// <param name="url">
    /// Url of text file.
    /// </param>
    /// <param name="proxyName">
    /// Proxy server name; may be null if no proxy required.
    /// </param>
    /// <param name="proxyPort">
    /// Proxy server port number.
    /// </param>
    /// <returns>
    /// A string containing the contents of the file at the specified URL.
    /// </returns>
    public static string GetUrlTextFile(string url, string proxyName, int proxyPort) {

      // Every request here sends "Translate: f" and the caller's default Windows credentials, so
      // the server returns the stored file bytes rather than running a script such as an .aspx
      // page.
      var request = (HttpWebRequest)WebRequest.Create(url);

      if (!string.IsNullOrEmpty(proxyName)) {
        var proxy = new WebProxy(proxyName, proxyPort);
        request.Proxy = proxy;
      }

      request.Headers.Add("Translate: f");
      request.Credentials = CredentialCache.DefaultCredentials;

      HttpWebResponse response = null;
      try {
        response = (HttpWebResponse)request.GetResponse();

        Stream stream = null;
        try {
          stream = response.GetResponseStream();
          // StreamReader picks the encoding from a byte order mark and falls back to UTF-8; the
          // charset in the response headers is not consulted.
          using (var reader = new StreamReader(stream)) {
            return reader.ReadToEnd();
          }
        }
        catch (Exception e) {
          // Read failures are wrapped as WebException, so the outer catch wraps them a second time
          // with "Can't access file".
          throw new WebException("Can't read file: " + url, e);
        }
        finally {
          if (stream != null) { stream.Close(); }
        }

      }
      catch (WebException ex) {
        throw new WebException("Can't access file: " + url, ex);
      }
      finally {
        if (response != null) { response.Close(); }
      }      

    }

    ///<summary>
    /// Direcly copies (no timestamp checking) the file at the specified url to 
    /// the specified local file path.
    /// </summary>
    /// <param name="url">
    /// Url of file to read.
    /// </param>
    /// <param name="filePath">
    /// Full path to local file where url content will be stored.
    /// </param>
    /// <param name="proxyName">
    /// Proxy server name; may be null if no proxy required.
    /// </param>
    /// <param name="proxyPort">
    /// Proxy server port number.
    /// </param>

    public static void CopyFile(string url, string filePath, string proxyName, int proxyPort) {

      // Uses a date far in the past so the remote file is always considered newer.
      ConditionalCopyFile(url, filePath, DateTime.Parse("1/1/1753"), proxyName, proxyPort);

    }  // end CopyFile

    ///<summary>
    /// Copies the file at the specified URL to the local file path if the source file's
    /// timestamp is newer than the existing local file timestamp or if the failes do
    /// not exist at the both locations.
    /// </summary>
    /// <param name="url">
    /// URL of source file to copy
    /// </param>
    /// <param name="filePath">
    /// Full path the local folder where the source file will be copied.
    /// </param>
    /// <param name="lastWriteDateTime">
    /// Timestamp of the current local copy; if this is older than the timestamp
    /// of the URL file, the file copy will be made; otherwise, it will not.
    /// </param>
    /// <param name="proxyName">
    /// Proxy server name; may be null if no proxy required.
    /// </param>
    /// <param name="proxyPort">
    /// Proxy server port number.
    /// </param>
    public static void ConditionalCopyFile(string url, string filePath, 
                                  DateTime lastWriteDateTime,
                                  string proxyName, int proxyPort) {

      var request = (HttpWebRequest)WebRequest.Create(url);

      if (!string.IsNullOrEmpty(proxyName)) {
        var proxy = new WebProxy(proxyName, proxyPort);
        request.Proxy = proxy;
      }

      request.Headers.Add("Translate: f");
      request.Credentials = CredentialCache.DefaultCredentials;

      // The server answers 304 Not Modified when the remote file is not newer than this time;
      // HttpWebRequest surfaces that as a WebException, handled below as "nothing to copy".
      request.IfModifiedSince = lastWriteDateTime;

      HttpWebResponse response = null;
      try {
        response = (HttpWebResponse)request.GetResponse();

        using (Stream stream = response.GetResponseStream()) {

          // The Last-Modified header is parsed before any bytes are written, so a missing or
          // unparsable header throws without touching the local file.
          DateTime remoteFileLastModified = DateTime.Parse(
            response.GetResponseHeader("Last-Modified")
            );

          WriteStreamToFile(stream, filePath);
          // The local timestamp is set to the server time so a later timestamp comparison in
          // CopyFolder sees the copy as up to date.
          File.SetLastWriteTime(filePath, remoteFileLastModified);
        }

      }
      catch (WebException ex) {
        // Only a 304 is swallowed; any other status, or a failure with no response at all, is
        // rethrown with the url in the message.
        using (var httpResponse = (HttpWebResponse)ex.Response) {

          if (httpResponse == null) {
            throw new WebException("Can't access file: " + url, ex);
          }

          if (httpResponse.StatusCode == HttpStatusCode.NotModified) {
            // In debug builds this checks that the server's own Last-Modified, when present, is not
            // newer than the date sent in If-Modified-Since.
            Debug.Assert(httpResponse.Headers["Last-Modified"] == null
              || lastWriteDateTime >= httpResponse.LastModified);
          }
          else {
            throw new WebException("Can't access file: " + url, ex);
          }      
        }
      }
      finally {
        if (response != null) { response.Close(); }
      }

    }  // end ConditionalFileCopy

    ///<summary>
    /// Unconditionally copies all files from the specified 
    /// network folder to the local folder.
    /// </summary>
    /// <param name="url">
    /// URL of folder to copy
    /// </param>
    /// <param name="folderPath">
    /// Full path to local target folder.
    /// </param>
    /// <param name="proxyName">
    /// Proxy server name; may be null if no proxy required.
    /// </param>
    /// <param name="proxyPort">
    /// Proxy server port number.
    /// </param>
    public static void CopyFolder(string url, string folderPath, string proxyName, int proxyPort) {
      CopyFolder(url, folderPath, false, proxyName, proxyPort);
    }

    ///<summary>
    /// Copies all files from the specified network folder to the local folder.
    /// </summary>
    /// <param name="url">
    /// URL of folder to copy
    /// </param>
    /// <param name="folderPath">
    /// Full path to local target folder.
    /// </param>
    /// <param name="checkTimestamps">
    /// If true, check timestamps of local files vs remote files and copy
    /// only if remote files are newer; if false, copy unconditionally.
    /// </param>
    /// <param name="proxyName">
    /// Proxy server name; may be null if no proxy required.
    /// </param>
    /// <param name="proxyPort">
    /// Proxy server port number.
    /// </param>
    /// <example>
    /// This code example demonstrates how to get a file with its whole 
    /// directory structure copied under the "c:\temp" directory. It performs
    /// a recursive copy operation by recursively calling the CopyFolder method.
    /// <code lang="C#">
    /// using System;
    /// using System.Collections.Generic;
    /// using System.Text;
    /// using FensaFen.Core
    /// 
    /// CopyFolder("http://server.example/CustomerOrderExample/","c:\temp\");
    /// 
    /// int rtn = Console.Read();
    /// </code>
    /// </example>
    public static void CopyFolder(string url, string folderPath, bool checkTimestamps,
                                  string proxyName, int proxyPort) {

      // Depth 1 lists only the direct children; subfolders are walked by the recursive call below,
      // one PROPFIND per folder.
      IList folderContents = GetFolderContents(url, false,
          proxyName, proxyPort);

      foreach (HttpFileInfo httpFileInfo in folderContents) {

        // The local folder is created only when the listing has at least one entry, so an empty
        // remote folder leaves no local folder behind.
        if (!Directory.Exists(folderPath)) {
          Directory.CreateDirectory(folderPath);
        }

        // Names come from the server's displayname, so a name such as "..\x" or a rooted path
        // could point outside folderPath; such entries are skipped.
        string newPath = Path.Combine(folderPath, httpFileInfo.Name);

        if (!IsPathInFolder(newPath, folderPath)) {
          continue;
        }

        if (!httpFileInfo.IsFolder) {        // FILE
          // Without timestamp checking, or when there is no local copy, the file is always
          // fetched; otherwise it is fetched only when the listed remote time is later than the
          // local write time.
          if (!File.Exists(newPath) || !checkTimestamps) {
            CopyFile(httpFileInfo.Url, newPath, proxyName, proxyPort);
          }
          else if (httpFileInfo.LastModifiedTime > LastWriteTime(newPath)) {
            CopyFile(httpFileInfo.Url, newPath, proxyName, proxyPort);
          }
        }
        else { // FOLDER  
          CopyFolder(httpFileInfo.Url, newPath, checkTimestamps,
              proxyName, proxyPort);
        }

      }

    }  // end CopyFolder

    ///<summary>
    /// Gets the properties of the files and folders
    /// in the specified web folder.
    /// </summary>
    /// <remarks>
    /// This method is used when the folder being processed
    /// has been returned from a Web DAV WebService enabled
    /// web server, such as IIS.
    /// <para>
    /// <b>Publishing with Visual Studio 2005</b>
    /// </para>
    /// <para>
    /// Since the target folder to be copied MUST be hosted on a Web DAV
    /// WebService enabled web server, when publishing files to a server, you
    /// must include these additional mime types in IIS:
    /// <b>.dll</b>, <b>.config</b>, <b>.browser</b>, and <b>.aspx</b>.
    /// </para>
    /// <para>
    /// Of course, you could also use other FTP, or file copy techniques (e.g.
    /// SQL Server DTS Services if you wish to distribute information from 
    /// databases).
    /// </para>
    /// </remarks>
    /// <param name="url">
    /// Url of folder to copy.
    /// </param>
    /// <param name="deep">
    /// If true, all child folders of the target folder will be processed, too;
    /// if false, only files and folders located directly in the target folder
    /// will be processed.
    /// </param>
    /// <param name="proxyName">
    /// Proxy server name; may be null if no proxy required.
    /// </param>
    /// <param name="proxyPort">
    /// Proxy server port number.
    /// </param>
    /// <returns>
    /// An IList of HttpFileInfo objects.
    /// </returns>
    public static IList GetFolderContents(string url, bool deep, string proxyName, int proxyPort) {

      // This PROPFIND body asks only for name, folder flag and modification time, the three values
      // that ParsePropFindResponse reads.
      string xmlQuery = "<?xml version=\"1.0\" encoding=\"utf-8\" ?>" +
                        "<a:propfind xmlns:a=\"DAV:\">" +
                        "  <a:prop>" +
                        "    <a:displayname/>" +
                        "    <a:iscollection/>" +
                        "    <a:getlastmodified/>" +
                        "  </a:prop>" +
                        "</a:propfind>";

      var request = (HttpWebRequest)WebRequest.Create(url);

      if (!string.IsNullOrEmpty(proxyName)) {
        var proxy = new WebProxy(proxyName, proxyPort);
        request.Proxy = proxy;
      }

      request.Headers.Add("Translate: f");
      request.Credentials = CredentialCache.DefaultCredentials;
      request.Method = "PROPFIND";
      if (deep) request.Headers.Add("Depth: infinity");
      else request.Headers.Add("Depth: 1");

      // The length is counted in characters; this equals the byte count only because the query is
      // pure ASCII and is encoded as ASCII below.
      request.ContentLength = xmlQuery.Length;
      request.ContentType = "text/xml";

      using (Stream stream = request.GetRequestStream()) {
        var postBytes = System.Text.Encoding.ASCII.GetBytes(xmlQuery);
        stream.Write(postBytes, 0, postBytes.Length);
      }

      using (var response = (HttpWebResponse)request.GetResponse()) {
        using (var sr = new StreamReader(response.GetResponseStream())) {

          var xmlResponse = new StringBuilder();

          char[] buff = new char[1024];
          int n = 0;

          // The whole response is buffered in memory in 1024-character chunks before parsing, so a
          // very large listing is held as a single string.
          while (true) {
            n = sr.Read(buff, 0, 1024);
            if (n <= 0) { break; }
            xmlResponse.Append(buff, 0, n);
          }

          return ParsePropFindResponse(xmlResponse.ToString(), url);

        }  // end using
      }    // end using
    }      // end GetFolderContents

    ///<summary> 
    /// Determines if we are currently online.
    /// </summary>
    /// <param name="url">
    /// Url of host to ping.
    /// </param>
    /// <returns>
    /// True if net is reachable.
    /// </returns>
    public static bool PingServer(string url) {
      return PingServer(url, 0, null, 0, false);
    }

    ///<summary> 
    /// Determines if we are currently online.
    /// </summary>
    /// <param name="url">
    /// Url of host to ping.
    /// </param>
    /// <param name="timeoutMilliseconds">
    /// If greater than zero, number of milliseconds to wait for response;
    /// if -1 or less, bypass network check (always return true);
    /// if zero, use .NET framework default.
    /// </param>
    /// <returns>
    /// True if net is reachable.
    /// </returns>
    public static bool PingServer(string url, int timeoutMilliseconds) {
      return PingServer(url, timeoutMilliseconds, null, 0, false);
    }

    ///<summary> 
    /// Determines if we are currently online.
    /// </summary>
    /// <param name="url">
    /// Url of host to ping.
    /// </param>
    /// <param name="timeoutMilliseconds">
    /// If greater than zero, number of milliseconds to wait for response;
    /// if zero, use .NET framework default.
    /// </param>
    /// <param name="proxyName">
    /// Proxy server name; may be null if no proxy required.
    /// </param>
    /// <param name="proxyPort">
    /// Proxy server port number.
    /// </param>
    /// <returns>
    /// True if net is reachable.
    /// </returns>
    public static bool PingServer(string url, int timeoutMilliseconds, string proxyName, int proxyPort) {
      return PingServer(url, timeoutMilliseconds, proxyName, proxyPort, false);
    }

    internal static bool PingServer(string url, int timeoutMilliseconds, string proxyName, int proxyPort, bool throwOnError) {
      // A negative timeout skips the network entirely and reports online; zero keeps the
      // framework's default timeout.
      if (timeoutMilliseconds < 0) { return true; }

      try {
        var request = (HttpWebRequest)WebRequest.Create(url);

        // An empty proxy name is treated the same as null, so no proxy is set.
        if (proxyName != null && proxyName != string.Empty) {
          var proxy = new WebProxy(proxyName, proxyPort);
          request.Proxy = proxy;
        }

        if (timeoutMilliseconds > 0) {
          request.Timeout = timeoutMilliseconds;
        }

        // Any response, even one from an unauthenticated request, counts as reachable; HTTP error
        // statuses land in the catch and fall through to true.
        using (request.GetResponse()) {
          return true;
        }

      }
      catch (WebException ex) {        
        if (ex.Response != null) ex.Response.Close();
        // Only name resolution, timeout and connect failures mean "offline"; every other
        // WebException, including 404 or 500, falls through to the final return true.
        if (ex.Status == WebExceptionStatus.NameResolutionFailure
          || ex.Status == WebExceptionStatus.Timeout
          || ex.Status == WebExceptionStatus.ConnectFailure) {

          TraceFns.WriteLine(ex);
          if (throwOnError) {
            throw;  // keeps the stack trace
          }
          else {
            return false;
          }
        }
      }

      // For all scenarios other than 'not found', we need to let the user bypass the online detection. That means returning true here.
      // We don't want the application to think we're offline just because the server is down.
      return true;

    }

    #region Private static utility methods

    private static IList ParsePropFindResponse(string pResponseText, string pUrl) {

      // first, serialize the response text into an XmlDocument
      var doc = new XmlDocument();
      // A null resolver stops the parser from fetching any external DTD or entity named in the
      // server response.
      doc.XmlResolver = null;
      doc.LoadXml(pResponseText);

      // then, create a namespace manager to simplify the querying/extraction of values.  We'll
      // attach our namespace "a" to the root namespace "DAV:"
      var nsMgr = new XmlNamespaceManager(doc.NameTable);
      // The prefix "a" maps to "DAV:" to match the namespace used in the request; the response may
      // use any prefix of its own.
      nsMgr.AddNamespace("a", "DAV:");

      // pull out our file/folder info into XmlNodeList objects	
      XmlNodeList names = doc.SelectNodes("//a:prop/a:displayname", nsMgr);
      XmlNodeList folders = doc.SelectNodes("//a:prop/a:iscollection", nsMgr);
      XmlNodeList lastModifieds = doc.SelectNodes("//a:prop/a:getlastmodified", nsMgr);
      XmlNodeList hrefs = doc.SelectNodes("//a:href", nsMgr);

      // Loop and create an IList containing all the file/folder info.

      IList httpFileInfoList = new ArrayList();
      // The four node lists are matched by index, which assumes every response element carries all
      // three properties in document order.
      for (int i = 0; i < names.Count; i++) {

        // The folder itself appears in its own PROPFIND listing; it is dropped so CopyFolder does
        // not recurse into it forever.
        if (!EquivalentUrls(hrefs[i].InnerText, pUrl)) {
          var httpFileInfo = new HttpFileInfo();
          httpFileInfo.Name = names[i].InnerText;
          // iscollection is expected as "0" or "1"; a value like "true" makes Convert.ToInt32
          // throw.
          httpFileInfo.IsFolder = Convert.ToBoolean(Convert.ToInt32(folders[i].InnerText));
          httpFileInfo.Url = hrefs[i].InnerText;
          httpFileInfo.LastModifiedTime = DateTime.Parse(lastModifieds[i].InnerText);
          httpFileInfoList.Add(httpFileInfo);
        }
      }
      return httpFileInfoList;
    }  // end ParsePropFindResponse

    // Write to a randomly named tmp file, then move it over the target file.
    private static void WriteStreamToFile(Stream pStream, string pFilePath) {

      var tempPath = Path.GetTempPath();
      var fileName = Path.GetFileNameWithoutExtension(pFilePath);
      var rand = new Random();
      var attempts = 0;

      byte[] buffer = new byte[4096];
      int numberOfBytesRead;
      string tmpFilePath;
      FileStream tmpFile;

      while (true) {
        try {
          // Names take the form "<name>_<0..999>.tmp" in the user temp folder; FileMode.Create
          // truncates any file with the same name, and after 10 failed opens the last error is
          // rethrown.
          String tmpFileName = "_" + rand.Next(1000).ToString() + ".tmp";
          tmpFilePath = Path.Combine(tempPath, fileName + tmpFileName);
          // Note that the file share parameter is set to none, so as to prevent
          // other writers from attempting to write to the same file simultaneously.
          tmpFile = File.Open(tmpFilePath, FileMode.Create, FileAccess.ReadWrite);
          break;
        }
        catch {
          // retry up to 10 times
          if (++attempts == 10) {
            throw;
          }
        }

      }  // end forever loop   

      // The temp file is closed before the move, because File.Move fails on a file that is still
      // open.
      using (tmpFile) {
        while ((numberOfBytesRead = pStream.Read(buffer, 0, buffer.Length)) > 0) {
          tmpFile.Write(buffer, 0, numberOfBytesRead);
        }
      }

      // if the target file exists, delete it before moving the tmp file.
      if (File.Exists(pFilePath)) {
        // File.Move does not overwrite, so the old target is deleted first; between the delete and
        // the move, no file exists at the target path.
        File.Delete(pFilePath);
      }

      File.Move(tmpFilePath, pFilePath);

    }  // End WriteStreamToFile

    private static DateTime LastWriteTime(string pFilePath) {
      var fileInfo = new FileInfo(pFilePath);
      return fileInfo.LastWriteTime;
    }

    // Determines whether pPath lies below pFolderPath.
    private static bool IsPathInFolder(string pPath, string pFolderPath) {
      // A trailing separator is added so "C:\a" does not match "C:\ab\x"; the folder itself does
      // not count as inside, and the comparison ignores case as Windows paths do.
      string fullFolder = Path.GetFullPath(pFolderPath)
        .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
        + Path.DirectorySeparatorChar;
      string fullPath = Path.GetFullPath(pPath);
      return fullPath.StartsWith(fullFolder, StringComparison.OrdinalIgnoreCase);
    }

    #endregion


  }  // End HttpFns


}  // End namespace FensaFen.Core
