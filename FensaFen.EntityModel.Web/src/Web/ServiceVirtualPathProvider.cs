using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Web;
using System.Web.Hosting;
using System.Web.Caching;
using FensaFen.Core;
using System.Collections;
using System.Diagnostics.CodeAnalysis;

namespace FensaFen.EntityModel.Web {

  /// <summary>
  /// Provides a virtual path provider that will return a <see cref="ServiceVirtualFile"/> answering the requirements
  /// for FensaFen services, regardless of what moniker is supplied in the call.
  /// </summary>
  public class ServiceVirtualPathProvider : VirtualPathProvider {

    /// <summary>
    /// A path is virtual only if it ends in .svc, has no physical file, and contains
    /// "EntityService" or "EntityServer", ignoring case.
    /// </summary>
    private bool IsPathVirtual(string virtualPath) {

      // All FensaFen remoting and service requests end in .svc
      if (!virtualPath.EndsWith(".svc", StringComparison.OrdinalIgnoreCase)) {
        return false;
      } 

      // Is file handler requesting file that actually exists (typically from default.aspx or index.aspx), 
      // in which case we will untangle and provide that alone
      if (HttpContext.Current != null) {
        // A physical .svc file always takes precedence over the generated one.
        if (File.Exists(HttpContext.Current.Server.MapPath(virtualPath))) {
          return false;
        }
      }
      else {
        // With no HttpContext, "~" is removed and the path is combined with the application root.
        var path = Path.Combine(HttpRuntime.AppDomainAppPath, virtualPath.Replace("~", string.Empty).TrimStart('/'));
        if (File.Exists(path)) {
          return false;
        }
      }

      // Is request for client calling EntityService
      if (virtualPath.IndexOf("EntityService", StringComparison.OrdinalIgnoreCase) >= 0) {
        return true;
      }
      // Is request for client calling EntityServer
      if (virtualPath.IndexOf("EntityServer", StringComparison.OrdinalIgnoreCase) >= 0) {
        return true;
      }
      return false;
    }

    /// <summary>
    /// Overrides default implementation to return true if we have handled the path
    /// </summary>
    /// <param name="virtualPath"></param>
    /// <returns></returns>
    public override bool FileExists(string virtualPath) {
      if (IsPathVirtual(virtualPath)) {
        return true;
      }
      // All other paths go to the next provider in the chain.
      return Previous.FileExists(virtualPath);
    }

    /// <summary>
    /// Overrides default implementation to return a <see cref="ServiceVirtualFile"/> if the request is for an FensaFen .svc file.
    /// </summary>
    /// <param name="virtualPath"></param>
    /// <returns></returns>
    public override VirtualFile GetFile(string virtualPath) {

      if (IsPathVirtual(virtualPath)) {
        return new ServiceVirtualFile(virtualPath);
      }
      return Previous.GetFile(virtualPath);
    }    

    /// <summary>
    /// Overrides default implementation by delegating to the previous virtual path provider.
    /// </summary>
    /// <param name="virtualPath"></param>
    /// <param name="virtualPathDependencies"></param>
    /// <param name="utcStart"></param>
    /// <returns></returns>
    public override CacheDependency GetCacheDependency(string virtualPath, IEnumerable virtualPathDependencies, DateTime utcStart) {
      // Cache dependencies are delegated for every path, including the generated .svc files.
      return Previous.GetCacheDependency(virtualPath, virtualPathDependencies, utcStart);
    }    
  }

  /// <summary>
  /// Represents a file request to a host name such as EntityServer_Moniker, EntityServer_Moniker_Variant or EntityService_Moniker_Variant
  /// </summary>
  public class ServiceVirtualFile : VirtualFile {

    /// <summary>
    /// Constructor.
    /// </summary>
    /// <param name="virtualPath">Virtual path for the requesting resource.</param>
    public ServiceVirtualFile(string virtualPath) : base(virtualPath) { }

    /// <summary>
    /// Overrides default implementation to build a custom response based on the service type (EntityServer or EntityService) and host variant.
    /// </summary>
    /// <returns></returns>
    public override Stream Open() {

      // The writer is never disposed, because disposing it would close memStream before the caller
      // reads it.
      var memStream = new MemoryStream();
      // UTF-16 with a byte-order mark, so the directive's encoding can be detected when the stream
      // is read.
      var response = new StreamWriter(memStream, Encoding.Unicode);

      var serviceName = RemoteServiceFns.GetServiceMoniker(VirtualPath);
      if (serviceName.IndexOf("EntityService", StringComparison.OrdinalIgnoreCase) >= 0) {
        // Any name containing "EntityService" maps to the single RemoteEntityService directive,
        // and the moniker is not used.
        response.WriteLine("<%@ServiceHost Service=\"{0}\" Factory=\"{1}\" %>", "FensaFen.EntityModel.Server.RemoteEntityService", "FensaFen.EntityModel.Server.EntityServiceHostFactory");
      }
      else {

        var moniker = string.Empty;
        var variant = string.Empty;

        // Names with characters invalid in file names are rejected before moniker parsing.
        char[] invalidChars = Path.GetInvalidFileNameChars();
        var pos = serviceName.IndexOfAny(invalidChars);
        string errorString;
        if (pos >= 0) {
          errorString = string.Format(
              "Virtual path provider error - The following character: '{0}' is invalid in this virtual path: '{1}'",
              invalidChars[pos],
              serviceName);
          throw new InvalidOperationException(errorString);
        }
        if (!serviceName.StartsWith("EntityServer", StringComparison.OrdinalIgnoreCase)) {
          throw new InvalidOperationException("Virtual path provider error - The virtual path name must begin with 'EntityServer'");
        }

        // Group 1 runs up to the first '-', and group 2 takes the rest. "EntityServer_Hire-Test"
        // gives moniker "Hire" and variant "Test". "EntityServer" gives both empty.
        // "EntityServer_Hire_Test" gives moniker "Hire_Test" and no variant.
        var configServicePattern = new System.Text.RegularExpressions.Regex(@"EntityServer(_[^-]+)?(-.+)?", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        var configServiceMatch = configServicePattern.Match(serviceName);
        if (configServiceMatch.Success) {
          moniker = configServiceMatch.Groups[1].Value.TrimStart('_');
          variant = configServiceMatch.Groups[2].Value.TrimStart('-');
        }
        else {
          throw new InvalidOperationException("Virtual path provider error - invalid virtual path " + serviceName);
        }

        // Expected format: "Assembly, Moniker, Variant"
        response.WriteLine("<%@ServiceHost Service=\"{0}{2}\" Factory=\"{1}\" %>", "FensaFen.EntityModel.Server.EntityServer", "FensaFen.EntityModel.Server.EntityServerHostFactory", ", " + moniker + ", " + variant);
      }

      // Flushing before rewinding puts the buffered text into memStream. Without it the reader
      // would see an empty or partial directive.
      response.Flush();
      memStream.Position = 0;

      return memStream;
    }
  }
}
