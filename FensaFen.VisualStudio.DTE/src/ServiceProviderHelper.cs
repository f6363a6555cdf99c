using System;
using System.Collections.Generic;
using System.Linq;

using System.Runtime.InteropServices;

using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;

using EnvDTE;
using EnvDTE80;

namespace FensaFen.VisualStudio.DTE {
  public static class ServiceProviderHelper {

    public static IServiceProvider GetServiceProvider(EnvDTE.DTE dte) {
      IServiceProvider sp = new ServiceProvider(dte as Microsoft.VisualStudio.OLE.Interop.IServiceProvider);
      return sp;
    }

    public static IServiceProvider GetServiceProvider(DTE2 dte) {
      IServiceProvider sp = new ServiceProvider(dte as Microsoft.VisualStudio.OLE.Interop.IServiceProvider);
      return sp;
    }

    /// <summary>
    /// Only EPF_LOADEDINSOLUTION is used, so unloaded projects are never returned.
    /// </summary>
    const uint EPF_ALLINSOLUTION = 3;   // all projects are in solution
    const uint EPF_LOADEDINSOLUTION = 1;   // all loadded projects are in solution

    /// <summary>
    /// VSITEMID_ROOT selects the hierarchy's root node, meaning the project itself.
    /// </summary>
    const uint VSITEMID_ROOT = 0xfffffffe; // 4294967294;

    const Int32 VSHPROPID_Caption = -2003;
    const Int32 VSHPROPID_Name = -2012; // Returns the name of the project, solution or the project item.
    const Int32 VSHPROPID_ProjectDir = -2021; // project directory
    /// <summary>
    /// For a project's root item, ExtObject yields the EnvDTE Project used by the rest of this
    /// library.
    /// </summary>
    const Int32 VSHPROPID_ExtObject = -2027; //	The extensibility object corresponding to the hierarchy or hierarchy item. For a solution, this is the Solution object. For a project, this is the Project object.

    public static List<Project> GetProjects(DTE2 dte) {
      IServiceProvider sp = GetServiceProvider(dte);
      IVsSolution sln = (IVsSolution)sp.GetService(typeof(SVsSolution));
      List<Project> projects = new List<Project>();

      IEnumHierarchies enumH = null;
      Guid guid = Guid.Empty;

      // The empty GUID means no project-type filter is applied.
      int iResult = sln.GetProjectEnum(EPF_LOADEDINSOLUTION, ref guid, out enumH);
      if (iResult != Microsoft.VisualStudio.VSConstants.S_OK) {
        throw new ApplicationException("Error enumerating projects");
      }


      if (enumH != null) {
        IVsHierarchy[] hierarchy = new IVsHierarchy[1];
        uint nFetched = 0;
        bool done = false;
        bool failed = false;

        do {
          try {
            // If Next throws, done stays false and the loop asks for the next item; a second failure
            // in a row skips the failing entry, and the loop ends when Skip reaches the end.
            done = enumH.Next(1, hierarchy, out nFetched) != Microsoft.VisualStudio.VSConstants.S_OK;
            failed = false;
          } catch (Exception) {
            // a known issue specific to Silverlight
            if (failed) done = enumH.Skip(1) != Microsoft.VisualStudio.VSConstants.S_OK;
            failed = true;
            continue;
          }

          if (!done && nFetched == 1) {
            object projObject = null;
            // Hierarchies without an extensibility object, such as some unloaded or special nodes,
            // give null and are skipped.
            iResult = hierarchy[0].GetProperty(VSITEMID_ROOT, VSHPROPID_ExtObject, out projObject);
            if (projObject != null) {
              projects.Add((Project)projObject);
            }
          };

        } while (!done);
      }
      return projects;
    }

    /// <summary>
    /// Unlike GetProjects, a throwing Next ends this method with the exception, and enumeration
    /// stops at the first non-S_OK.
    /// </summary>
    public static List<Project> GetSilverlightProjects(DTE2 dte) {
      List<Project> projects = new List<Project>();
      IServiceProvider sp = GetServiceProvider(dte);
      IVsSolution sln = (IVsSolution)sp.GetService(typeof(SVsSolution));

      IEnumHierarchies enumH = null;
      Guid guid = Guid.Empty;

      int iResult = sln.GetProjectEnum(EPF_LOADEDINSOLUTION, ref guid, out enumH);
      if (iResult != Microsoft.VisualStudio.VSConstants.S_OK) {
        throw new ApplicationException("Error enumerating projects");
      }


      if (enumH != null) {
        IVsHierarchy[] hierarchy = new IVsHierarchy[1];
        uint nFetched = 0;

        while (enumH.Next(1, hierarchy, out nFetched) == Microsoft.VisualStudio.VSConstants.S_OK && nFetched == 1) {
          IVsAggregatableProject aggregatableProject = hierarchy[0] as IVsAggregatableProject;
          if (aggregatableProject != null) {
            string projectTypeGuids;
            object projObject = null;
            aggregatableProject.GetAggregateProjectTypeGuids(out projectTypeGuids);
            // The project is kept when its aggregate project-type GUID list contains this flavor
            // GUID. The comparison is case-sensitive.
            if (projectTypeGuids.Contains("{A1591282-1198-4647-A2B1-27E5FF5F6F3B}")) {
              iResult = hierarchy[0].GetProperty(VSITEMID_ROOT, VSHPROPID_ExtObject, out projObject);
              if (projObject != null) {
                projects.Add((Project)projObject);
              }
            }
          }
        }
      }
      return projects;
    }

    /// <summary>
    /// Most all of these routines use a 'Project' from the 'DTE' package
    /// But setting which project to output onto require a IVsHierarchy instance instead.
    /// </summary>
    public static IVsHierarchy GetVsHierarchy(EnvDTE.Project project, EnvDTE80.DTE2 dte) {
      List<Project> projects = new List<Project>();
      IServiceProvider sp = GetServiceProvider(dte);
      IVsSolution sln = (IVsSolution)sp.GetService(typeof(SVsSolution));

      IEnumHierarchies enumH = null;
      Guid guid = Guid.Empty;

      int iResult = sln.GetProjectEnum(EPF_LOADEDINSOLUTION, ref guid, out enumH);
      if (iResult != Microsoft.VisualStudio.VSConstants.S_OK) {
        throw new ApplicationException("Error enumerating projects");
      }

      if (enumH != null) {
        IVsHierarchy[] hierarchy = new IVsHierarchy[1];
        uint nFetched = 0;

        // The match is by project name only, so the first loaded hierarchy with the same name is
        // returned.
        while (enumH.Next(1, hierarchy, out nFetched) == Microsoft.VisualStudio.VSConstants.S_OK && nFetched == 1) {
          object projObject = null;
          iResult = hierarchy[0].GetProperty(VSITEMID_ROOT, VSHPROPID_Name, out projObject);
          string name = (string)projObject;
          if (String.Compare(name, project.Name) == 0) {
            return hierarchy[0];
          }
        }
      }
      return null;
    }

  }
}
