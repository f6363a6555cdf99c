using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using EnvDTE80;

namespace FensaFen.VisualStudio.DTE {
  public static class ServiceProviderHelper {
    private const UInt32 EPF_ALLINSOLUTION = 0x00000003;
    private const UInt32 EPF_LOADEDINSOLUTION = 0x00000001;

    /// <summary>
    /// The root item id is -2 reinterpreted as unsigned.
    /// </summary>
    private const UInt32 VSITEMID_ROOT = unchecked(((UInt32)(int)-2));

    private const int VSHPROPID_Caption = -2003; // string - Caption or root node of hierarchy
    private const int VSHPROPID_Name = -2012;    // string - unique name of item
    private const int VSHPROPID_ProjectDir = -2021; // string - project directory
    private const int VSHPROPID_ExtObject = -2027;  // EnvDTE.Project for a project node

    /// <summary>
    /// Get service provider.
    /// </summary>
    /// <returns>--The service provider--</returns>
    public static System.IServiceProvider GetServiceProvider(EnvDTE.DTE dte) {
      // Wraps the DTE's COM service provider so managed code can request shell services from it.
      System.IServiceProvider serviceProvider =
              new Microsoft.VisualStudio.Shell.ServiceProvider(dte as Microsoft.VisualStudio.OLE.Interop.IServiceProvider);      
      return serviceProvider;
    }

    public static System.IServiceProvider GetServiceProvider(EnvDTE80.DTE2 dte) {
      System.IServiceProvider serviceProvider = 
              new Microsoft.VisualStudio.Shell.ServiceProvider(dte as Microsoft.VisualStudio.OLE.Interop.IServiceProvider);
      return serviceProvider;
    }

    /// <summary> 
    /// Iterate projects in current solution
    /// </summary> 
    /// <param name="dte">The DTE object to use as the basis for the query.</param> 
    /// <returns>List of Projects</returns> 
    public static List<EnvDTE.Project> GetProjects(EnvDTE80.DTE2 dte) {
      // Returns an empty list when the solution has no loaded projects.
      List<EnvDTE.Project> projects = new List<EnvDTE.Project>();

      System.IServiceProvider serviceProvider = GetServiceProvider(dte);
      IVsSolution vsSolution = (IVsSolution)serviceProvider.GetService(typeof(Microsoft.VisualStudio.Shell.Interop.SVsSolution));

      // List the project hierarchies as required in the loop below. 
      IEnumHierarchies hierarchies = null;
      Guid g = Guid.Empty;
      // The empty guid means every project type; only loaded projects are enumerated.
      int hr = vsSolution.GetProjectEnum((uint)__VSENUMPROJFLAGS.EPF_LOADEDINSOLUTION, ref g, out hierarchies);

      // Any non-S_OK result, including S_FALSE, is treated as failure.
      if (hr != VSConstants.S_OK) {
        throw new System.ApplicationException("Error enumerating projects");
      }
      if (hierarchies != null) {
        IVsHierarchy[] hierarchy = new IVsHierarchy[1];
        uint hierarchyCount = 0;
        bool b = true;
        bool failed = false;
        // The loop ends when Next stops returning S_OK.
        do {
          try {
            // If Next throws, the loop asks again; a second failure in a row skips the failing
            // entry, and the loop goes on while Skip succeeds.
            b = (hierarchies.Next(1, hierarchy, out hierarchyCount) == VSConstants.S_OK);
            failed = false;
          } catch (Exception) {
            // swallow the exception due to the bug mentioned in http://support.microsoft.com/kb/923105 and continue
            if (failed) b = (hierarchies.Skip(1) == VSConstants.S_OK);
            failed = true;
            continue;
          }
          if (b && hierarchyCount == 1) {
            object o = null;
            // The automation object of the root node is the EnvDTE.Project; nodes without one are
            // skipped.
            hr = hierarchy[0].GetProperty(VSITEMID_ROOT, VSHPROPID_ExtObject, out o);
            if (o != null) {
              projects.Add((EnvDTE.Project)o);
            }
          }
        } while (b);
      }
      return projects;
    }

    /// <summary>
    /// Given a DTE2 instance, return a list of all Silverlight projects in the current solution.
    /// </summary>
    /// <param name="dte"></param>
    /// <returns></returns>
    public static List<EnvDTE.Project> GetSilverlightProjects(EnvDTE80.DTE2 dte) {
      // Same enumeration as GetProjects, narrowed by project type guid.
      List<EnvDTE.Project> projects = new List<EnvDTE.Project>();

      System.IServiceProvider serviceProvider = GetServiceProvider(dte);
      IVsSolution vsSolution = (IVsSolution)serviceProvider.GetService(typeof(Microsoft.VisualStudio.Shell.Interop.SVsSolution));

      // List the project hierarchies as required in the loop below. 
      IEnumHierarchies hierarchies = null;
      Guid g = Guid.Empty;
      int hr = vsSolution.GetProjectEnum((UInt32)__VSENUMPROJFLAGS.EPF_LOADEDINSOLUTION, ref g, out hierarchies);

      if (hr != VSConstants.S_OK) {
        throw new System.ApplicationException("Error enumerating projects");
      }
      if (hierarchies != null) {
        IVsHierarchy[] hierarchy = new IVsHierarchy[1];
        uint hierarchyCount = 0;
        // Stops at the first non-S_OK result or when a call returns no hierarchy.
        while (hierarchies.Next(1, hierarchy, out hierarchyCount) == VSConstants.S_OK && hierarchyCount == 1) {
          // Hierarchies that do not report aggregate type guids are skipped.
          var avsp = hierarchy[0] as IVsAggregatableProject;
          if (avsp != null) {
            string guids;
            avsp.GetAggregateProjectTypeGuids(out guids);
            // Plain substring match on the semicolon-separated guid list returned by the project.
            if (guids.Contains("{A1591282-1198-4647-A2B1-27E5FF5F6F3B}")) {
              Object o = null;
              hr = hierarchy[0].GetProperty(VSITEMID_ROOT, VSHPROPID_ExtObject, out o);
              if (o != null) {
                projects.Add((EnvDTE.Project)o);
              }
            }
          }
        }
      }
      return projects;
    }

    /// <summary>
    /// Given an EnvDTE.Project and the current solution instance, return
    /// a corresponding IVsHierarachy
    /// </summary>
    /// <param name="project"></param>
    /// <param name="dte"></param>
    /// <returns></returns>
    public static IVsHierarchy GetVsHierarchy(EnvDTE.Project project, EnvDTE80.DTE2 dte) {
      // This list is never read.
      List<EnvDTE.Project> projects = new List<EnvDTE.Project>();
      System.IServiceProvider serviceProvider = GetServiceProvider(dte);
      IVsSolution vsSolution = (IVsSolution)serviceProvider.GetService(typeof(Microsoft.VisualStudio.Shell.Interop.SVsSolution));
      IEnumHierarchies hierarchies = null;
      Guid g = Guid.Empty;
      int hr = vsSolution.GetProjectEnum((UInt32)__VSENUMPROJFLAGS.EPF_LOADEDINSOLUTION, ref g, out hierarchies);
      if (hr != VSConstants.S_OK) {
        throw new System.ApplicationException("Error enumerating projects");
      }
      if (hierarchies != null) {
        IVsHierarchy[] hierarchy = new IVsHierarchy[1];
        uint hierarchyCount = 0;
        while (hierarchies.Next(1, hierarchy, out hierarchyCount) == VSConstants.S_OK && hierarchyCount == 1) {
          object o = null;
          // Projects are matched on name alone, so the first one with the same name wins.
          hr = hierarchy[0].GetProperty(VSITEMID_ROOT, VSHPROPID_Name, out o);
          if (String.Compare((string)o, project.Name) == 0) {
            return hierarchy[0];
          }
        }
      }
      // Null when no loaded project has this name.
      return null;
    }

  } 
}
