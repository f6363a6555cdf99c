// Stand-in for the Visual Studio automation objects of the open solution (Solution2, Projects): an unsaved
// solution whose projects are the stand-in IDE's. Members the callers never use throw NotImplementedException.
using System;
using System.Collections;
using System.Collections.Generic;

namespace VisualStudio.StandIn {
  public class Solution : EnvDTE80.Solution2, EnvDTE.Solution {
    private readonly Ide mIde;
    private readonly Projects mProjects;
    internal readonly List<EnvDTE.Project> ProjectList = new List<EnvDTE.Project>();

    public Solution(Ide pIde) { mIde = pIde; mProjects = new Projects(pIde, ProjectList); }

    public EnvDTE.DTE DTE { get { return mIde; } }
    public EnvDTE.DTE Parent { get { return mIde; } }
    public int Count { get { return ProjectList.Count; } }
    public string FileName { get { return ""; } }
    public EnvDTE.Properties Properties { get { throw new NotImplementedException(); } }
    public bool IsDirty { get { throw new NotImplementedException(); } set { throw new NotImplementedException(); } }
    public string FullName { get { return ""; } }
    public bool Saved { get { throw new NotImplementedException(); } set { throw new NotImplementedException(); } }
    public EnvDTE.Globals Globals { get { return mIde.Globals; } }
    public EnvDTE.AddIns AddIns { get { throw new NotImplementedException(); } }
    public object ExtenderNames { get { throw new NotImplementedException(); } }
    public string ExtenderCATID { get { throw new NotImplementedException(); } }
    public bool IsOpen { get { return true; } }
    public EnvDTE.SolutionBuild SolutionBuild { get { throw new NotImplementedException(); } }
    public EnvDTE.Projects Projects { get { return mProjects; } }
    public EnvDTE.Project Item(object index) { return mProjects.Item(index); }
    public IEnumerator GetEnumerator() { return ProjectList.GetEnumerator(); }
    public void SaveAs(string FileName) { throw new NotImplementedException(); }
    public EnvDTE.Project AddFromTemplate(string FileName, string Destination, string ProjectName, bool Exclusive) { throw new NotImplementedException(); }
    public EnvDTE.Project AddFromFile(string FileName, bool Exclusive) { throw new NotImplementedException(); }
    public void Open(string FileName) { throw new NotImplementedException(); }
    public void Close(bool SaveFirst) { throw new NotImplementedException(); }
    public void Remove(EnvDTE.Project proj) { ProjectList.Remove(proj); }
    public string get_TemplatePath(string projectType) { throw new NotImplementedException(); }
    public object get_Extender(string extenderName) { throw new NotImplementedException(); }
    public void Create(string Destination, string Name) { throw new NotImplementedException(); }
    public EnvDTE.ProjectItem FindProjectItem(string FileName) { throw new NotImplementedException(); }
    public string ProjectItemsTemplatePath(string ProjectKind) { throw new NotImplementedException(); }
    public EnvDTE.Project AddSolutionFolder(string Name) { throw new NotImplementedException(); }
    public string GetProjectTemplate(string TemplateName, string Language) { throw new NotImplementedException(); }
    public string GetProjectItemTemplate(string TemplateName, string Language) { throw new NotImplementedException(); }
    string EnvDTE._Solution.get_TemplatePath(string ProjectType) { throw new NotImplementedException(); }
    object EnvDTE._Solution.get_Extender(string ExtenderName) { throw new NotImplementedException(); }
  }

  public class Projects : EnvDTE.Projects {
    private readonly Ide mIde;
    private readonly List<EnvDTE.Project> mList;

    public Projects(Ide pIde, List<EnvDTE.Project> pList) { mIde = pIde; mList = pList; }

    public EnvDTE.DTE Parent { get { return mIde; } }
    public int Count { get { return mList.Count; } }
    public EnvDTE.DTE DTE { get { return mIde; } }
    public EnvDTE.Properties Properties { get { throw new NotImplementedException(); } }
    public string Kind { get { throw new NotImplementedException(); } }
    public EnvDTE.Project Item(object index) {
      // As in the IDE: a 1-based position or a project name.
      if (index is string) return mList.Find(p => p.Name == (string)index || p.UniqueName == (string)index);
      return mList[Convert.ToInt32(index) - 1];
    }
    public IEnumerator GetEnumerator() { return mList.GetEnumerator(); }
  }
}
