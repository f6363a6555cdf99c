/*
 * Defines the supported .NET languages as a fixed set of shared instances, each with an id,
 * display name, code file extension and project file extension. Every constructor call registers
 * its instance in a static map keyed by id. GetById reads that map and returns Default (C#) for
 * unknown ids.
 */
using System.Collections.Generic;

namespace FensaFen.DevTools.DTE
{
  public class DotNetLanguage
  {
    public static DotNetLanguage None = new DotNetLanguage(0, "None", "", "");
    public static DotNetLanguage VB = new DotNetLanguage(1, "Visual Basic", "vb", "vbproj");
    public static DotNetLanguage CSharp = new DotNetLanguage(2, "C#", "cs", "csproj");

    public static DotNetLanguage Default = CSharp;

    private int mId;
    private string mName;
    private string mCodeFileExtension;
    private string mProjectFileExtension;
    private static Dictionary<int, DotNetLanguage> msMap;

    public int Id { get { return mId; } }
    public string Name { get { return mName; } }
    public string CodeFileExtension { get { return mCodeFileExtension; } }
    public string ProjectFileExtension { get { return mProjectFileExtension; } }

    public static DotNetLanguage GetById(int pId)
    {
      if (msMap.ContainsKey(pId))
        return msMap[pId];
      else
        return Default;
    }

    private DotNetLanguage(int pId, string pName, string pCodeFileExtension, string pProjectFileExtension)
    {
      mId = pId;
      mName = pName;
      mCodeFileExtension = pCodeFileExtension;
      mProjectFileExtension = pProjectFileExtension;

      // msMap has no initializer and is created here on first use. The None, VB and CSharp
      // initializers run earlier in declaration order, so an initializer on msMap would replace
      // the already filled map.
      if (msMap == null)
        msMap = new Dictionary<int, DotNetLanguage>();

      msMap[pId] = this;
    }
  }
}
