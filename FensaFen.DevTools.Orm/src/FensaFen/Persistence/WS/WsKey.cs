using System;
using System.Net;
using FensaFen.Util;

namespace FensaFen.Persistence.WS {
  /// <summary>
  /// The key of a web-service data source: its name and the WSDL location it is described by.
  /// (The classic web-service persistence assembly is not in the repository; the mapper's data
  /// sources use only this key.)
  /// </summary>
  public class WsKey : IDataSourceKey {
    private readonly string mName;
    private readonly string mWsdl;

    public WsKey(string pName, string pWsdl) {
      mName = pName;
      mWsdl = pWsdl;
    }

    public string Name { get { return mName; } }

    public string Tag { get { return string.Empty; } }

    public string[] ProbeAssemblyNames { get { return new string[0]; } }

    /// <summary>The location of the service's WSDL.</summary>
    public string Wsdl { get { return mWsdl; } }

    /// <summary>True when the WSDL can be read.</summary>
    public bool CheckConnection() {
      try {
        using (WebClient lClient = new WebClient()) {
          lClient.UseDefaultCredentials = true;
          lClient.DownloadString(mWsdl);
        }
        return true;
      } catch (Exception) {
        return false;
      }
    }
  }
}
