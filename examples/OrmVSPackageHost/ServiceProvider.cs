// Stand-in for Visual Studio's service provider, the site a package is given: it answers the DTE service
// (SDTE/DTE) with the stand-in's automation root. Other services are not offered.
using System;
using System.Runtime.InteropServices;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell.Interop;
using IOleServiceProvider = Microsoft.VisualStudio.OLE.Interop.IServiceProvider;

namespace VisualStudio.StandIn {
  public class ServiceProvider : IOleServiceProvider, IServiceProvider {
    private readonly Dte mDte;
    private readonly ActivityLog mActivityLog = new ActivityLog();

    public ServiceProvider(Dte pDte) { mDte = pDte; }

    public object GetService(Type serviceType) {
      if (serviceType == typeof(SDTE) || serviceType == typeof(EnvDTE.DTE) || serviceType == typeof(EnvDTE80.DTE2)) return mDte;
      if (serviceType == typeof(SVsActivityLog)) return mActivityLog;
      return null;
    }

    public int QueryService(ref Guid guidService, ref Guid riid, out IntPtr ppvObject) {
      ppvObject = IntPtr.Zero;
      object service = guidService == typeof(SDTE).GUID || guidService == typeof(EnvDTE.DTE).GUID ? (object)mDte
        : guidService == typeof(SVsActivityLog).GUID ? mActivityLog : null;
      if (service == null) return VSConstants.E_NOINTERFACE;
      IntPtr unknown = Marshal.GetIUnknownForObject(service);
      try {
        return Marshal.QueryInterface(unknown, ref riid, out ppvObject);
      } finally {
        Marshal.Release(unknown);
      }
    }
  }
}
