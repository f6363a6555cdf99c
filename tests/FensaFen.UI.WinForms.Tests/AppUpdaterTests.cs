using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using FensaFen.UI.WinForms.Deployment;
using Xunit;

namespace FensaFen.UI.WinForms.Tests {
  public class AppUpdaterTests {

    // A web folder on 127.0.0.1 that answers like a WebDAV server: the version file, a PROPFIND
    // listing of the folder and the files themselves.
    class WebFolder : IDisposable {
      public WebFolder(string pVersion, string pFileName, string pContent) {
        // Port 0 makes the system pick a free port. The probe is stopped so that HttpListener can
        // bind that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Url = "http://127.0.0.1:" + Port + "/app";
        // HttpListener prefixes must end with "/".
        mListener.Prefixes.Add(Url + "/");
        mListener.Start();
        // The thread is a background thread so that a GetContext still waiting does not keep the
        // test process alive.
        mThread = new Thread(() => Serve(pVersion, pFileName, pContent)) { IsBackground = true };
        mThread.Start();
      }
      public int Port;
      public string Url;

      void Serve(string pVersion, string pFileName, string pContent) {
        // A single RFC 1123 ("R") timestamp is used in the listing and in every Last-Modified
        // header, so all files report the same time.
        var modified = new DateTime(2030, 1, 2, 3, 4, 5, DateTimeKind.Utc).ToString("R");
        while (mListener.IsListening) {
          HttpListenerContext context;
          // GetContext throws once Dispose stops the listener, and that is what ends the loop.
          try { context = mListener.GetContext(); } catch { return; }
          string path = context.Request.Url.AbsolutePath, body;
          if (context.Request.HttpMethod == "PROPFIND") {
            // Any PROPFIND, whatever its path, gets the folder itself (iscollection 1) and the one
            // file (0).
            body = "<?xml version=\"1.0\"?><a:multistatus xmlns:a=\"DAV:\">"
              + Entry(Url + "/", "app", 1, modified) + Entry(Url + "/" + pFileName, pFileName, 0, modified) + "</a:multistatus>";
            // 207 Multi-Status is the WebDAV reply to PROPFIND.
            context.Response.StatusCode = 207;
          } else if (path.EndsWith("/version.xml")) {
            body = "<version value=\"" + pVersion + "\" />";
          } else if (path.EndsWith("/" + pFileName)) {
            body = pContent;
          } else {
            body = "";
            context.Response.StatusCode = 404;
          }
          context.Response.AddHeader("Last-Modified", modified);
          // The content length is the UTF-8 byte count, which can differ from the string length.
          var bytes = Encoding.UTF8.GetBytes(body);
          context.Response.ContentLength64 = bytes.Length;
          context.Response.OutputStream.Write(bytes, 0, bytes.Length);
          context.Response.Close();
        }
      }

      static string Entry(string pHref, string pName, int pIsFolder, string pModified) {
        return "<a:response><a:href>" + pHref + "</a:href><a:propstat><a:prop><a:displayname>" + pName
          + "</a:displayname><a:iscollection>" + pIsFolder + "</a:iscollection><a:getlastmodified>" + pModified
          + "</a:getlastmodified></a:prop></a:propstat></a:response>";
      }

      public void Dispose() { mListener.Stop(); mListener.Close(); }
      readonly HttpListener mListener = new HttpListener();
      readonly Thread mThread;
    }

    [Fact]
    public void AppUpdaterDownloadsANewerVersionFromALocalWebFolder() {
      string localFolder = Path.Combine(Path.GetTempPath(), "appupdater-test-" + Guid.NewGuid().ToString("N"));
      string downloadFolder = localFolder + "-download";
      Directory.CreateDirectory(localFolder);
      File.WriteAllText(Path.Combine(localFolder, "version.xml"), "<version value=\"1.0.0.0\" />");
      File.WriteAllText(Path.Combine(localFolder, "Sample.dll"), "old build");
      try {
        using (var web = new WebFolder("1.1.0.0", "Sample.dll", "new build")) {
          // the check AppUpdater.Update and NewVersionAvailable() make against the configured folders
          var check = typeof(AppUpdater).GetMethod("NewVersionAvailable", BindingFlags.NonPublic | BindingFlags.Static);
          Assert.True((bool)check.Invoke(null, new object[] { web.Url + "/version.xml", Path.Combine(localFolder, "version.xml") }));
          using (var dialog = new DownloadingDialog(new Downloader(web.Url, localFolder, downloadFolder, false, null, 0))) {
            // Xvfb has no window manager to activate the dialog (which starts the download), so
            // the test activates it once it is shown.
            dialog.Shown += (s, e) => typeof(Form).GetMethod("OnActivated", BindingFlags.NonPublic | BindingFlags.Instance)
              .Invoke(dialog, new object[] { EventArgs.Empty });
            Assert.Equal(DialogResult.OK, dialog.ShowDialog());
          }
          // The downloaded file lands in downloadFolder under its own name.
          Assert.Equal("new build", File.ReadAllText(Path.Combine(downloadFolder, "Sample.dll")));
        }
      } finally {
        // This cleanup runs even when an assertion fails. downloadFolder exists only if the
        // download got as far as creating it.
        Directory.Delete(localFolder, true);
        if (Directory.Exists(downloadFolder)) Directory.Delete(downloadFolder, true);
      }
    }
  }
}
