// Stand-in for a Visual Studio project's automation objects (Project, Properties, Property), built from the
// project's output assembly: its name, its "AssemblyName" property, and a VSProject holding the references that
// assembly was compiled against. Members the callers never use throw NotImplementedException.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace VisualStudio.StandIn {
  public class Project : EnvDTE.Project {
    /// <summary>The project kind of a C# project.</summary>
    public const string CSharpProjectKind = "{FAE04EC0-301F-11D3-BF4B-00C04F79EFBC}";
    private readonly Ide mIde;
    private readonly Properties mProperties;
    private readonly VSProject mVSProject;
    private string mName;

    /// <summary>A project whose output is the given assembly, named after it and referencing what it references.</summary>
    public Project(Ide pIde, List<EnvDTE.Project> pCollection, Assembly pAssembly) {
      mIde = pIde;
      mName = pAssembly.GetName().Name;
      mProperties = new Properties(pIde, this);
      mProperties.Add("AssemblyName", mName);
      mProperties.Add("OutputFileName", System.IO.Path.GetFileName(pAssembly.Location));
      mProperties.Add("FullPath", System.IO.Path.GetDirectoryName(pAssembly.Location) + System.IO.Path.DirectorySeparatorChar);
      mVSProject = new VSProject(pIde, this, pAssembly);
    }

    public string Name { get { return mName; } set { mName = value; } }
    public string FileName { get { return ""; } }
    public bool IsDirty { get { throw new NotImplementedException(); } set { throw new NotImplementedException(); } }
    public EnvDTE.Projects Collection { get { return (EnvDTE.Projects)mIde.Solution.Projects; } }
    public EnvDTE.DTE DTE { get { return mIde; } }
    public string Kind { get { return CSharpProjectKind; } }
    public EnvDTE.ProjectItems ProjectItems { get { throw new NotImplementedException(); } }
    public EnvDTE.Properties Properties { get { return mProperties; } }
    public string UniqueName { get { return mName; } }
    public object Object { get { return mVSProject; } }
    object EnvDTE.Project.get_Extender(string ExtenderName) { throw new NotImplementedException(); }
    public object ExtenderNames { get { throw new NotImplementedException(); } }
    public string ExtenderCATID { get { throw new NotImplementedException(); } }
    public string FullName { get { return ""; } }
    public bool Saved { get { return true; } set { } }
    public EnvDTE.ConfigurationManager ConfigurationManager { get { throw new NotImplementedException(); } }
    public EnvDTE.Globals Globals { get { return mIde.Globals; } }
    public EnvDTE.ProjectItem ParentProjectItem { get { throw new NotImplementedException(); } }
    public EnvDTE.CodeModel CodeModel { get { throw new NotImplementedException(); } }
    public void SaveAs(string NewFileName) { throw new NotImplementedException(); }
    public void Save(string FileName) { throw new NotImplementedException(); }
    public void Delete() { throw new NotImplementedException(); }
  }

  public class Properties : EnvDTE.Properties {
    private readonly Ide mIde;
    private readonly object mParent;
    private readonly List<Property> mList = new List<Property>();

    public Properties(Ide pIde, object pParent) { mIde = pIde; mParent = pParent; }

    public void Add(string pName, object pValue) { mList.Add(new Property(mIde, this, pName, pValue)); }

    public object Application { get { return mIde; } }
    public object Parent { get { return mParent; } }
    public int Count { get { return mList.Count; } }
    public EnvDTE.DTE DTE { get { return mIde; } }
    public EnvDTE.Property Item(object index) {
      // As in the IDE: a name (an unknown one throws) or a 1-based position.
      if (index is string) {
        var property = mList.Find(p => p.Name == (string)index);
        if (property == null) throw new ArgumentException("No property " + index);
        return property;
      }
      return mList[Convert.ToInt32(index) - 1];
    }
    public IEnumerator GetEnumerator() { return mList.GetEnumerator(); }
  }

  public class Property : EnvDTE.Property {
    private readonly Ide mIde;
    private readonly Properties mParent;
    private readonly string mName;
    private object mValue;

    public Property(Ide pIde, Properties pParent, string pName, object pValue) { mIde = pIde; mParent = pParent; mName = pName; mValue = pValue; }

    public object Value { get { return mValue; } set { mValue = value; } }
    void EnvDTE.Property.let_Value(object lppvReturn) { mValue = lppvReturn; }
    void EnvDTE.Property.set_IndexedValue(object Index1, object Index2, object Index3, object Index4, object Val) { throw new NotImplementedException(); }
    object EnvDTE.Property.get_IndexedValue(object Index1, object Index2, object Index3, object Index4) { throw new NotImplementedException(); }
    public short NumIndices { get { return 0; } }
    public object Application { get { return mIde; } }
    public EnvDTE.Properties Parent { get { return mParent; } }
    public string Name { get { return mName; } }
    public EnvDTE.Properties Collection { get { return mParent; } }
    public object Object { get { throw new NotImplementedException(); } set { throw new NotImplementedException(); } }
    public EnvDTE.DTE DTE { get { return mIde; } }
  }
}
