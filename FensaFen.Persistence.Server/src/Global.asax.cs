/*
 * Sets up the web application at start: log4net reads its settings from Web.Config in the
 * application root, then FensaFenConfig is pointed at one config source; Application_End does
 * nothing.
 */
using System;
using System.IO;
using System.Reflection;
using System.Web;
using System.Web.Security;
using System.Web.SessionState;
using System.Web.Configuration;
using log4net;
using log4net.Config;
using FensaFen.Util;

namespace FensaFen.Persistence.Server {
  public class Global : System.Web.HttpApplication {

    protected void Application_Start(object sender, EventArgs e) {
      var log4NetConfigFileInfo = new FileInfo(HttpRuntime.AppDomainAppPath + "Web.Config");
      XmlConfigurator.Configure(log4NetConfigFileInfo);
      var path = HttpRuntime.AppDomainAppPath + @"log\";
      var file = path + "FensaFen.ibconfig";
      // Without log\FensaFen.ibconfig, the config comes from the executing assembly; with it, the
      // config comes from that log folder.
      if (!File.Exists(file)) {
        FensaFenConfig.ConfigFileAssembly = Assembly.GetExecutingAssembly();
      }
      else {
        FensaFenConfig.ConfigFileLocation = path;
      }
    }

    protected void Application_End(object sender, EventArgs e) {
    }

  }
}
