using System;
using FensaFen.Core;

namespace FensaFen.Core {

  /// <summary>
  /// Holds information about a file or folder accessed via a URL.
  /// </summary>
  public class HttpFileInfo {
    /// <summary>
    /// Plain data holder filled from one WebDAV PROPFIND entry; the setters do no checks, so any
    /// value can be null or the default.
    /// </summary>
    private string _name;
    private string _url;
    private bool _isFolder;
    private DateTime _lastModifiedTime;
    /// <summary>
    /// Name of file or folder
    /// </summary>
    public string Name {
      get { return _name; }
      set { _name = value; }
    }

    /// <summary>
    /// URL of file or folder
    /// </summary>
    public string Url {
      get { return _url; }
      set { _url = value; }
    }

    /// <summary>
    /// Indicates whether the object represents a file or a folder
    /// </summary>
    public bool IsFolder {
      get { return _isFolder; }
      set { _isFolder = value; }
    }

    /// <summary>
    /// File or folder last modification date.
    /// </summary>
    public DateTime LastModifiedTime {
      // For listed entries this is the server's getlastmodified parsed with DateTime.Parse, so it
      // is converted to local time.
      get { return _lastModifiedTime; }
      set { _lastModifiedTime = value; }
    }

  }  // End HttpFileInfo


}  // End namespace FensaFen.Core
