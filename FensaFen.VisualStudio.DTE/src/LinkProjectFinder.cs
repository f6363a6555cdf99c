using EnvDTE;
using System;
using System.Collections.Generic;
using System.Linq;

namespace FensaFen.VisualStudio.DTE {
  /// <summary>
  /// Provide helpful routines when locating a client-side project which contains a project file-link 
  /// that has been previously created by linking to a common server-side project file.
  /// </summary>
  public class LinkProjectFinder {
    private DTEHelper _dteHelper;

    public LinkProjectFinder(DTEHelper helper) {
      _dteHelper = helper;
    }

    /// <summary>
    /// This returns null when no candidate can be chosen, and a warning is written to the output
    /// window when several candidates exist but none fits.
    /// </summary>
    public Project FindLinkedSLProject(string linkedFileName, Project serverProject) {
      return FindLinkedProject(_dteHelper.SilverlightProjects, linkedFileName, serverProject);
    }

    public Project FindLinkedMetroProject(string linkedFileName, Project serverProject) {
      return FindLinkedProject(_dteHelper.WindowsStoreProjects, linkedFileName, serverProject);
    }

    public Project FindAnyLinkedProject(string linkedFileName, Project serverProject) {
      // Silverlight projects are tried first; Windows Store projects are tried only when no
      // Silverlight project is picked.
      return FindLinkedSLProject(linkedFileName, serverProject) ?? FindLinkedMetroProject(linkedFileName, serverProject);
    }

    private Project FindLinkedProject(IList<Project> candidateProjects, string linkedFileName, Project serverProject) {
      if (candidateProjects.Count == 0) {
        return null;
      }
      // A single candidate is used without checking its name or existing links.
      if (candidateProjects.Count == 1) {
        return candidateProjects.First();
      }

      // a project already has the desired link
      var project = candidateProjects.FirstOrDefault(p => IsFileLinked(p, linkedFileName));
      if (project != null) return project;

      var serverAssemblyNameRoot = GetServerAssemblyNameRoot(serverProject);

      // case where root matches the branch root exactly
      // First sort using the assembly name.
      var candidates = candidateProjects.Select(p => Tuple.Create(p, DTEHelper.GetAssemblySimpleName(p)))
                               .OrderBy(t => t.Item2);
      // Next search for the closest-match if possible, picking the shortest possible name that still contains all of the specified string.
      var candidate = candidates.FirstOrDefault(t => IsCompatibleAssemblyName(t.Item2, serverAssemblyNameRoot));
      // Return the match, if there was one.
      if (candidate != null) {
        return candidate.Item1;
      }

      // Unable to make a guess about where to add the links, so just give up.
      string warning = string.Format("*** Unable to locate a project in which to create a link file.\n*** Multiple candidate projects were found, and auto-linking did not find one with an assembly name starting with: '{0}.'.\n*** You should manually add the file link(s) to the desired client project.",
                               serverAssemblyNameRoot);
      _dteHelper.WriteToOutputWindow("DevForce", warning);
      return null;
    }

    private static string GetServerAssemblyNameRoot(Project serverProject) {
      var assemblyName = DTEHelper.GetAssemblySimpleName(serverProject);
      // ".Web" is checked before "Web" so that "Shop.Web" gives "Shop", not "Shop.".
      if (assemblyName.EndsWith(".Web", StringComparison.OrdinalIgnoreCase)) {
        return assemblyName.Substring(0, assemblyName.Length - 4);
      }
      if (assemblyName.EndsWith("Web", StringComparison.OrdinalIgnoreCase)) {
        return assemblyName.Substring(0, assemblyName.Length - 3);
      }
      return assemblyName;
    }

    private static bool IsFileLinked(Project project, string serverLinkedFileName) {
      return DTEHelper.GetProjectItemByFileName(project, serverLinkedFileName) != null;
    }

    private static bool IsCompatibleAssemblyName(string assemblyName, string serverAssemblyNameRoot) {
      // Replace removes every occurrence, not just a prefix. For example, root "Shop" accepts
      // "Shop" and "Shop.Client" but rejects "ShopClient". An empty root accepts no name.
      if (string.IsNullOrEmpty(serverAssemblyNameRoot)) return false;
      var remain = assemblyName.Replace(serverAssemblyNameRoot, "");
      return string.IsNullOrEmpty(remain) || remain.Substring(0, 1) == ".";
    }

  }
}
