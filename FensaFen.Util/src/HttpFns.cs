/*
 * Downloads files and folder trees over HTTP, using WebDAV PROPFIND listings, and probes whether a
 * server can be reached. CopyFolder asks GetFolderContents for a listing, which
 * ParsePropFindResponse turns into HttpFileInfo entries with the folder's own entry removed via
 * EquivalentUrls. CopyFolder then calls CopyFile for each file and itself for each subfolder.
 * CopyFile goes through ConditionalCopyFile, which writes the body through a temp file in
 * WriteStreamToFile and stamps the local file with the server's Last-Modified time. Each request
 * optionally uses a proxy, sends the process's default credentials and adds the "Translate: f"
 * header.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.Net;
using System.IO;
using System.Text;
using System.Xml;

namespace FensaFen.Util
{
  public static class HttpFns
  {
    public static bool EquivalentUrls(string pUrl1, string pUrl2)
    {
      char[] slashes = { '/', '\\' };
      if (pUrl1 == null && pUrl2 == null) return true;
      if (pUrl1 == null || pUrl2 == null) return false;

      pUrl1 = pUrl1.Trim().TrimEnd(slashes);
      pUrl2 = pUrl2.Trim().TrimEnd(slashes);

      return (String.Compare(pUrl1, pUrl2, true) == 0);
    }

    /// <summary>
    /// Returns the whole response body as a string, using the reader's default encoding detection.
    /// </summary>
    public static string GetUrlTextFile(string pUrl, string pProxyName,
        int pProxyPort)
    {
      HttpWebRequest webReq;
      HttpWebResponse webResponse = null;

      webReq = (HttpWebRequest) WebRequest.Create(pUrl);

      if (!String.IsNullOrEmpty(pProxyName))
      {
        WebProxy proxy = new WebProxy(pProxyName, pProxyPort);
        webReq.Proxy = proxy;
      }

      webReq.Headers.Add("Translate: f");
      webReq.Credentials = CredentialCache.DefaultCredentials;

      //try to get the document
      try
      {
        webResponse = (HttpWebResponse) webReq.GetResponse();

        StreamReader streamReader;
        Stream webStream = null;

        // A failure while reading is wrapped as "Can't read file", and the outer catch then wraps
        // that again as "Can't access file". Callers therefore see the read error two
        // InnerException levels down.
        try
        {
          webStream = webResponse.GetResponseStream();

          using (streamReader = new StreamReader(webStream))
          {
            return streamReader.ReadToEnd();
          }
        }
        catch (Exception ex)
        {
          throw new WebException("Can't read file: " + pUrl, ex);
        }
        finally
        {
          if (webStream != null) webStream.Close();
        }
      }
      catch (WebException ex)
      {
        throw new WebException("Can't access file: " + pUrl, ex);
      }
      finally
      {
        if (webResponse != null) webResponse.Close();
      }
    }

    public static void CopyFile(string pUrl, string pFilePath,
        string pProxyName, int pProxyPort)
    {
      // Passes a fixed early date as If-Modified-Since, so any resource whose Last-Modified is
      // later comes back with a 200 and is written.
      ConditionalCopyFile(pUrl, pFilePath, DateTime.Parse("1/1/1753"),
          pProxyName, pProxyPort);
    }

    /// <remarks>
    /// We were having problems with some proxies translating a 304 into a
    /// 200 response.  The LastModified check at the end handles this problem.
    /// </remarks>
    public static void ConditionalCopyFile(string pUrl, string pFilePath,
        DateTime pLastWriteTime, string pProxyName, int pProxyPort)
    {
      HttpWebRequest webReq;
      HttpWebResponse webResponse = null;

      webReq = (HttpWebRequest) WebRequest.Create(pUrl);

      if (!String.IsNullOrEmpty(pProxyName))
      {
        WebProxy proxy = new WebProxy(pProxyName, pProxyPort);
        webReq.Proxy = proxy;
      }

      webReq.Headers.Add("Translate: f");
      webReq.Credentials = CredentialCache.DefaultCredentials;
      // The server may answer 304 instead of sending the body. HttpWebRequest raises that as a
      // WebException, which the catch below treats as success.
      webReq.IfModifiedSince = pLastWriteTime;

      try
      {
        webResponse = (HttpWebResponse) webReq.GetResponse();

        using (Stream webStream = webResponse.GetResponseStream())
        {
          // The Last-Modified header is parsed before anything is written, so a missing or bad
          // header throws a non-WebException and leaves the local file unchanged.
          DateTime httpTime = DateTime.Parse(webResponse.GetResponseHeader(
              "Last-Modified"));

          WriteStreamToFile(webStream, pFilePath);
          // Stamping the local file with the server time lets later timestamp comparisons in
          // CopyFolder and later If-Modified-Since values line up with the server's clock.
          File.SetLastWriteTime(pFilePath, httpTime);
        }
      }
      catch (WebException ex)
      {
        using (HttpWebResponse hwr = (HttpWebResponse) ex.Response)
        {
          if (hwr == null)
          {
            throw new WebException("Can't access file: " + pUrl, ex);
          }
          else if (hwr.StatusCode == HttpStatusCode.NotModified)
          {
            // On 304 nothing is written. The assert only checks that the reported Last-Modified is
            // not newer than the time we sent.
            Trace.Assert(hwr.LastModified <= pLastWriteTime);
          }
          else
          {
            throw new WebException("Can't access file: " + pUrl, ex);
          }
        }
      }
      finally
      {
        if (webResponse != null) webResponse.Close();
      }
    }

    public static void CopyFolder(string pUrl, string pFolderPath,
        string pProxyName, int pProxyPort)
    {
      CopyFolder(pUrl, pFolderPath, false, pProxyName, pProxyPort);
    }

    /// <summary>
    /// The local folder is created only once the listing has at least one entry, so an empty remote
    /// folder creates nothing.
    /// </summary>
    public static void CopyFolder(string pUrl, string pFolderPath,
        bool pCheckTimestamps, string pProxyName, int pProxyPort)
    {
      IList folderContents = GetFolderContents(pUrl, false,
          pProxyName, pProxyPort);

      foreach (HttpFileInfo hfi in folderContents)
      {
        if (!Directory.Exists(pFolderPath))
        {
          Directory.CreateDirectory(pFolderPath);
        }

        string subPath = Path.Combine(pFolderPath, hfi.Name);

        // Skips entries whose display name would resolve outside pFolderPath, such as a name like
        // "..\x".
        if (!IsInsideFolder(pFolderPath, subPath))
        {
          continue;
        }

        if (!hfi.IsFolder)
        {
          // Without timestamp checks every file is downloaded again. With them, an existing file
          // is fetched only when the server's time is later than the local write time.
          if (File.Exists(subPath) == false || pCheckTimestamps == false)
          {
            CopyFile(hfi.Url, subPath, pProxyName, pProxyPort);
          }
          else if (hfi.LastModifiedTime > LastWriteTime(subPath))
          {
            CopyFile(hfi.Url, subPath, pProxyName, pProxyPort);
          }
        }
        else
        {
          // Recurses with the entry's own href, so nested folders get their own depth-1 PROPFIND.
          CopyFolder(hfi.Url, subPath, pCheckTimestamps,
              pProxyName, pProxyPort);
        }
      }
    }

    public static IList GetFolderContents(string pUrl, bool pDeep,
        string pProxyName, int pProxyPort)
    {
      string webDav = "<?xml version=\"1.0\" encoding=\"utf-8\" ?>"
          + "<a:propfind xmlns:a=\"DAV:\">"
          + "  <a:prop>"
          + "    <a:displayname/>"
          + "    <a:iscollection/>"
          + "    <a:getlastmodified/>"
          + "  </a:prop>"
          + "</a:propfind>";

      // Sends the XML propfind body asking for display name, collection flag and last-modified
      // time. The body is plain ASCII, so its character count equals the byte count set as
      // ContentLength.
      HttpWebRequest webReq = (HttpWebRequest) WebRequest.Create(pUrl);

      if (!String.IsNullOrEmpty(pProxyName))
      {
        WebProxy proxy = new WebProxy(pProxyName, pProxyPort);
        webReq.Proxy = proxy;
      }

      webReq.Headers.Add("Translate: f");
      webReq.Credentials = CredentialCache.DefaultCredentials;
      webReq.Method = "PROPFIND";

      // 0 depth = this resource; 1 depth = immediate children; 
      // "infinity" (a string) depth = this resource and all it's children
      if (pDeep)
      {
        webReq.Headers.Add("Depth: infinity");
      }
      else
      {
        webReq.Headers.Add("Depth: 1");
      }
      webReq.ContentLength = webDav.Length;
      webReq.ContentType = "text/xml";

      using (Stream requestStream = webReq.GetRequestStream())
      {
        byte[] webDavBytes = Encoding.ASCII.GetBytes(webDav);
        requestStream.Write(webDavBytes, 0, webDavBytes.Length);
      }

      HttpWebResponse webResponse = null;
      StreamReader sr = null;

      // if this respones is a folder the web server will send back an
      // xml file-listing. (see section 8.1 and 9.1 of rfc2518)
      StringBuilder gotBack = new StringBuilder();
      // Reads the whole reply in 1024-character chunks before parsing, because
      // ParsePropFindResponse needs the complete XML document.
      using (webResponse = (HttpWebResponse) webReq.GetResponse())
      using (sr = new StreamReader(webResponse.GetResponseStream()))
      {
        //read everything that we got back into the gotBack string
        char[] cbuf = new char[1024];
        int read = 0; // number of chars actually read
        while ((read = sr.Read(cbuf, 0, 1024)) > 0)
        {
          gotBack.Append(cbuf, 0, read);
        }
      }

      return ParsePropFindResponse(gotBack.ToString(), pUrl);
    }

    public static bool PingServer(string pUrl)
    {
      return PingServer(pUrl, 0, null, 0, false);
    }

    public static bool PingServer(string pUrl, int pTimeoutMilliseconds)
    {
      return PingServer(pUrl, pTimeoutMilliseconds, null, 0, false);
    }

    public static bool PingServer(string pUrl, int pTimeoutMilliseconds,
        string pProxyName, int pProxyPort)
    {
      return PingServer(pUrl, pTimeoutMilliseconds, pProxyName, pProxyPort,
          false);
    }

    /// <summary>
    /// A negative timeout skips the request and reports success, and zero keeps the request's
    /// default timeout. Only name-resolution, timeout and connect failures count as unreachable.
    /// Any other WebException, such as an HTTP error status, still returns true, because the server
    /// answered.
    /// </summary>
    internal static bool PingServer(string pUrl, int pTimeoutMilliseconds,
        string pProxyName, int pProxyPort, bool pThrowOnError)
    {
      if (pTimeoutMilliseconds < 0)
      {
        return true;
      }
      try
      {
        HttpWebRequest request;
        request = (HttpWebRequest) WebRequest.Create(pUrl);

        if (pProxyName != null && pProxyName != String.Empty)
        {
          WebProxy proxy = new WebProxy(pProxyName, pProxyPort);
          request.Proxy = proxy;
        }
        if (pTimeoutMilliseconds > 0)
        {
          request.Timeout = pTimeoutMilliseconds;
        }

        using (request.GetResponse())
        {
          return true;
        }
      }
      catch (WebException ex)
      {
        // Closes any error response so its connection is released before returning or rethrowing.
        if (ex.Response != null) ex.Response.Close();
        if (ex.Status == WebExceptionStatus.NameResolutionFailure
            || ex.Status == WebExceptionStatus.Timeout
            || ex.Status == WebExceptionStatus.ConnectFailure)
        {
          if (pThrowOnError)
          {
            throw;
          }
          else
          {
            return false;
          }
        }
      }

      return true;
    }

    /// <summary>
    /// Pairs the display name, collection flag, last-modified and href lists by position. This
    /// relies on each list holding one entry per returned resource, in the same order. The
    /// collection flag is read as an integer, so "1" becomes true and "0" false.
    /// </summary>
    private static IList ParsePropFindResponse(string pResponseText, 
      string pUrl)
    {
      XmlDocument xmlFrag = new XmlDocument();
      // With no resolver set, the XML loader does not fetch any external resources referenced by
      // the response.
      xmlFrag.XmlResolver = null;
      xmlFrag.LoadXml(pResponseText);

      XmlNamespaceManager xnMgr = new XmlNamespaceManager(xmlFrag.NameTable);
      xnMgr.AddNamespace("a", "DAV:");

      XmlNodeList displayName = xmlFrag.SelectNodes(
          "//a:prop/a:displayname", xnMgr);
      XmlNodeList isCollection = xmlFrag.SelectNodes(
          "//a:prop/a:iscollection", xnMgr);
      XmlNodeList lastMod = xmlFrag.SelectNodes(
          "//a:prop/a:getlastmodified", xnMgr);
      XmlNodeList href = xmlFrag.SelectNodes("//a:href", xnMgr);

      IList ret = new ArrayList();

      for (int i = 0; i < displayName.Count; i++)
      {
        // make sure we don't accidentally follow href that refer to parent
        if (!EquivalentUrls(href[i].InnerText, pUrl))
        {
          HttpFileInfo hfi = new HttpFileInfo();
          hfi.Name = displayName[i].InnerText;
          hfi.IsFolder = Convert.ToBoolean(
              Convert.ToInt32(isCollection[i].InnerText));
          hfi.Url = href[i].InnerText;
          hfi.LastModifiedTime = DateTime.Parse(lastMod[i].InnerText);

          ret.Add(hfi);
        }
      }
      return ret;
    }

    /// <summary>
    /// Writes to "&lt;name&gt;_&lt;0-999&gt;.tmp" in the system temp folder, for example
    /// "report_417.tmp" for "C:\x\report.txt". It retries with new random names up to 10 times and
    /// then rethrows the last error. Only after the whole stream is written is the target deleted
    /// and replaced by a move. A failed download therefore leaves the old file in place.
    /// </summary>
    private static void WriteStreamToFile(Stream pStream, string pFilePath)
    {
      string tempPath = Path.GetTempPath();
      string fileName = Path.GetFileNameWithoutExtension(pFilePath);
      Random rand = new Random();
      byte[] readBuff = new byte[4096];
      int attempts = 0;
      string tempFilePath;
      FileStream destFile;

      while (true)
      {
        try
        {
          string tempExt = "_" + rand.Next(1000).ToString() + ".tmp";
          tempFilePath = Path.Combine(tempPath, fileName + tempExt);
          destFile = File.Open(tempFilePath, FileMode.Create,
              FileAccess.ReadWrite);
          break;
        }
        catch
        {
          if (++attempts >= 10) throw;
        }
      }

      using (destFile)
      {
        int read = 0;

        while (true)
        {
          read = pStream.Read(readBuff, 0, 4096);
          if (read <= 0) break;

          destFile.Write(readBuff, 0, read);
        }
      }

      if (File.Exists(pFilePath))
      {
        File.Delete(pFilePath);
      }
      File.Move(tempFilePath, pFilePath);
    }

    /// <summary>
    /// Appends a separator to the base path so that "C:\dl2\f" is not treated as inside "C:\dl".
    /// For example, "C:\dl" with "..\evil" resolves to "C:\evil" and returns false. The comparison
    /// ignores case.
    /// </summary>
    private static bool IsInsideFolder(string pFolderPath, string pSubPath)
    {
      string basePath = Path.GetFullPath(
          String.IsNullOrEmpty(pFolderPath) ? "." : pFolderPath);
      basePath = basePath.TrimEnd(Path.DirectorySeparatorChar,
          Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
      string fullPath = Path.GetFullPath(
          String.IsNullOrEmpty(pSubPath) ? "." : pSubPath);
      return fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns local time, the same kind as the parsed HTTP dates it is compared with in
    /// CopyFolder.
    /// </summary>
    private static DateTime LastWriteTime(string pFilePath)
    {
      FileInfo fileInfo = new FileInfo(pFilePath);
      return fileInfo.LastWriteTime;
    }
  }
}
