// Stand-in for the Visual Studio language-project automation objects (VSProject, References, Reference3):
// the references of a stand-in project. They start as the assemblies its output assembly references; Add takes
// a file path or an assembly name and, as in the IDE, throws when it cannot be resolved. Members the callers never
// use throw NotImplementedException.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace VisualStudio.StandIn {
  public class VSProject : VSLangProj.VSProject {
    private readonly Ide mIde;
    private readonly Project mProject;
    private readonly References mReferences;

    public VSProject(Ide pIde, Project pProject, Assembly pAssembly) {
      mIde = pIde;
      mProject = pProject;
      mReferences = new References(pIde, this);
      foreach (var name in pAssembly.GetReferencedAssemblies()) {
        // A reference whose assembly cannot be found is left out, as the IDE shows it unresolved.
        try { mReferences.Add(name.FullName); }
        catch (Exception) { }
      }
    }

    public VSLangProj.References References { get { return mReferences; } }
    public VSLangProj.BuildManager BuildManager { get { throw new NotImplementedException(); } }
    public EnvDTE.DTE DTE { get { return mIde; } }
    public EnvDTE.Project Project { get { return mProject; } }
    public EnvDTE.ProjectItem WebReferencesFolder { get { return null; } }
    public string TemplatePath { get { throw new NotImplementedException(); } }
    public bool WorkOffline { get { throw new NotImplementedException(); } set { throw new NotImplementedException(); } }
    public VSLangProj.Imports Imports { get { throw new NotImplementedException(); } }
    public VSLangProj.VSProjectEvents Events { get { throw new NotImplementedException(); } }
    public EnvDTE.ProjectItem CreateWebReferencesFolder() { throw new NotImplementedException(); }
    public EnvDTE.ProjectItem AddWebReference(string bstrUrl) { throw new NotImplementedException(); }
    public void Refresh() { throw new NotImplementedException(); }
    public void CopyProject(string bstrDestFolder, string bstrDestUNCPath, VSLangProj.prjCopyProjectOption copyProjectOption, string bstrUsername, string bstrPassword) { throw new NotImplementedException(); }
    public void Exec(VSLangProj.prjExecCommand command, int bSuppressUI, object varIn, out object pVarOut) { throw new NotImplementedException(); }
    public void GenerateKeyPairFiles(string strPublicPrivateFile, string strPublicOnlyFile) { throw new NotImplementedException(); }
    public string GetUniqueFilename(object pDispatch, string bstrRoot, string bstrDesiredExt) { throw new NotImplementedException(); }
  }

  public class References : VSLangProj.References {
    private readonly Ide mIde;
    private readonly VSProject mVSProject;
    internal readonly List<Reference> List = new List<Reference>();

    public References(Ide pIde, VSProject pVSProject) { mIde = pIde; mVSProject = pVSProject; }

    public EnvDTE.DTE DTE { get { return mIde; } }
    public object Parent { get { return mVSProject; } }
    public EnvDTE.Project ContainingProject { get { return mVSProject.Project; } }
    public int Count { get { return List.Count; } }
    public VSLangProj.Reference Item(object index) { return index is string ? Find((string)index) : List[Convert.ToInt32(index) - 1]; }
    public IEnumerator GetEnumerator() { return List.GetEnumerator(); }
    public VSLangProj.Reference Find(string bstrIdentity) { return List.Find(r => r.Identity == bstrIdentity); }
    public VSLangProj.Reference Add(string bstrPath) {
      // A path names the file; otherwise the name is resolved as the runtime would load it.
      Assembly assembly = File.Exists(bstrPath) ? Assembly.LoadFrom(bstrPath) : Assembly.Load(bstrPath);
      var reference = (Reference)Find(assembly.GetName().Name);
      if (reference == null) {
        reference = new Reference(mIde, this, assembly.GetName(), assembly.Location);
        List.Add(reference);
      }
      return reference;
    }
    public VSLangProj.Reference AddActiveX(string bstrTypeLibGuid, int lMajorVer, int lMinorVer, int lLocaleId, string bstrWrapperTool) { throw new NotImplementedException(); }
    public VSLangProj.Reference AddProject(EnvDTE.Project pProject) { throw new NotImplementedException(); }
  }

  public class Reference : VSLangProj80.Reference3 {
    private readonly Ide mIde;
    private readonly References mCollection;
    private readonly AssemblyName mName;
    private readonly string mPath;

    public Reference(Ide pIde, References pCollection, AssemblyName pName, string pPath) {
      mIde = pIde; mCollection = pCollection; mName = pName; mPath = pPath;
      SpecificVersion = true;
      CopyLocal = true;
    }

    public EnvDTE.DTE DTE { get { return mIde; } }
    public VSLangProj.References Collection { get { return mCollection; } }
    public EnvDTE.Project ContainingProject { get { return mCollection.ContainingProject; } }
    public string Name { get { return mName.Name; } }
    public VSLangProj.prjReferenceType Type { get { return VSLangProj.prjReferenceType.prjReferenceTypeAssembly; } }
    public string Identity { get { return mName.Name; } }
    public string Path { get { return mPath; } }
    public string Description { get { return mName.Name; } }
    public string Culture { get { return mName.CultureName ?? ""; } }
    public int MajorVersion { get { return mName.Version.Major; } }
    public int MinorVersion { get { return mName.Version.Minor; } }
    public int RevisionNumber { get { return mName.Version.Revision; } }
    public int BuildNumber { get { return mName.Version.Build; } }
    public bool StrongName { get { return PublicKeyToken.Length > 0; } }
    public EnvDTE.Project SourceProject { get { return null; } }
    public bool CopyLocal { get; set; }
    public object ExtenderNames { get { throw new NotImplementedException(); } }
    public string ExtenderCATID { get { throw new NotImplementedException(); } }
    public string PublicKeyToken {
      // Hex digits, empty for an assembly without a strong name, as the IDE shows it.
      get { return BitConverter.ToString(mName.GetPublicKeyToken() ?? new byte[0]).Replace("-", "").ToLowerInvariant(); }
    }
    public string Version { get { return mName.Version.ToString(); } }
    public string RuntimeVersion { get { return "v4.0.30319"; } }
    public bool SpecificVersion { get; set; }
    public string SubType { get { throw new NotImplementedException(); } set { throw new NotImplementedException(); } }
    public bool Isolated { get { throw new NotImplementedException(); } set { throw new NotImplementedException(); } }
    public string Aliases { get { throw new NotImplementedException(); } set { throw new NotImplementedException(); } }
    public uint RefType { get { throw new NotImplementedException(); } }
    public bool AutoReferenced { get { throw new NotImplementedException(); } }
    public bool Resolved { get { return true; } }
    public void Remove() { mCollection.List.Remove(this); }
    public object get_Extender(string extenderName) { throw new NotImplementedException(); }
    object VSLangProj.Reference.get_Extender(string ExtenderName) { throw new NotImplementedException(); }
  }
}
