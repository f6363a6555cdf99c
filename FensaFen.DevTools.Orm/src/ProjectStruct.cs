/*
 * Works out where generated source files go in a Visual Studio project. InitializeFileMap walks
 * every project item, nested ones included, and maps each item's name to its file's directory. The
 * lookup methods build a file name from a class name plus a suffix and place it in the mapped
 * directory, or in the default path when the name is not mapped. FileFixupList exposes a settable
 * list of stub file names.
 */
using System;
using System.Collections.Generic;
using System.IO;
using EnvDTE;
using FensaFen.DevTools.DTE;

namespace FensaFen.DevTools.Orm {
  public class ProjectStruct {

    public const string DataRowSuffix = "DataRow";
    public const string EntityRelationsFileBase = "EntityRelations";

    private string mDefaultPath;
    private DotNetLanguage mLanguage;
    private Dictionary<String, String> mFileMap;

    private IList<String> mStubFilesToFixup = new List<string>();

    public ProjectStruct(String pDefaultPath, DotNetLanguage pLanguage) {
      mDefaultPath = pDefaultPath;
      mLanguage = pLanguage;
      mFileMap = new Dictionary<string, string>();
    }

    public void InitializeFileMap(Project pProject) {
      if (pProject == null)
        return;

      if (pProject.ProjectItems.Count == 0)
        return;

      foreach (ProjectItem item in pProject.ProjectItems) {
        InitItem(item);
      }
    }

    /// <summary>
    /// Children are mapped before the item itself; a later item with the same name overwrites the
    /// earlier entry.
    /// </summary>
    private void InitItem(ProjectItem pProjectItem) {
      foreach (ProjectItem item in pProjectItem.ProjectItems) {
        InitItem(item);
      }
      UpdateFilePath(pProjectItem);
    }

    public static String GetFileName(String pPath, String pBaseName, DotNetLanguage pLanguage) {
      var filename = pBaseName + "." + DTEHelper.GetLanguageSuffix(pLanguage);
      return Path.Combine(pPath, filename);
    }

    public DotNetLanguage DotNetLanguage {
      get { return mLanguage; }
    }

    public String GetStubFileName(String pClassName) {
      return GetFileName(pClassName);
    }

    /// <summary>
    /// Maps the new name to the old file's directory so later lookups for the renamed class find
    /// that folder: Order renamed to Invoice, with Order's file in directory D, returns D joined
    /// with Invoice plus the language suffix.
    /// </summary>
    public String GetStubFileForRename(String pOldClassName, string pNewClassName) {
      String oldFileBase = GetFileBase(pOldClassName);
      String newFileBase = GetFileBase(pNewClassName);
      String path;
      if (mFileMap.TryGetValue(oldFileBase, out path)) {
        UpdateFilePath(newFileBase, path);
        return Path.Combine(path, newFileBase);
      } else {
        return Path.Combine(mDefaultPath, newFileBase);
      }
    }

    public String GetDataRowFileName(String pClassName) {
      return GetSuffixedFileName(pClassName, DataRowSuffix);
    }

    public String GetEntityRelationsFileName() {
      return GetFileName(EntityRelationsFileBase);
    }

    /// <summary>
    /// The caller's suffix replaces the language suffix, so the map key is the class name, a dot
    /// and pSuffix.
    /// </summary>
    public String GetWebServiceFileName(String pClassName, String pSuffix) {
      String fileName = pClassName + "." + pSuffix;
      String filePath;
      if (mFileMap.TryGetValue(fileName, out filePath)) {
        return Path.Combine(filePath, fileName);
      } else {
        return Path.Combine(mDefaultPath, fileName);
      }
    }

    public void UpdateFilePath(ProjectItem pProjectItem) {
      try {
        // If reading the file name or its directory throws, the exception text is stored under the
        // item name plus .Error instead of being thrown.
        String path = Path.GetDirectoryName(pProjectItem.get_FileNames(0));
        mFileMap[pProjectItem.Name] = path;
      } catch (Exception ex) {
        mFileMap[pProjectItem.Name + ".Error"] = ex.ToString();
      }
    }

    public void UpdateFilePath(string pName, string pPath) {
      try {
        mFileMap[pName] = pPath;
      } catch (Exception ex) {
        mFileMap[pName + ".Error"] = ex.ToString();
      }
    }

    public String GetDataRowAndLanguageSuffix() {
      
      return DataRowSuffix + "." + DTEHelper.GetLanguageSuffix(mLanguage);
    }

    private String GetFileName(String pBaseName) {

      String fileBaseName = GetFileBase(pBaseName);
      String filePath;
      if (mFileMap.TryGetValue(fileBaseName, out filePath)) {
        return Path.Combine(filePath, fileBaseName);
      } else {
        return Path.Combine(mDefaultPath, fileBaseName);
      }
    }

    /// <summary>
    /// The directory comes from the class's own stub file, so the DataRow file lands beside it: for
    /// Order, the key is Order plus the language suffix, and the returned name is OrderDataRow plus
    /// that suffix.
    /// </summary>
    private String GetSuffixedFileName(String pBaseName, String pSuffix) {
      String fileBaseName = GetFileBase(pBaseName);
      String fileBaseName2 = GetFileBase(pBaseName + pSuffix);
      String filePath;
      if (mFileMap.TryGetValue(fileBaseName, out filePath)) {
        return Path.Combine(filePath, fileBaseName2);
      } else {
        return Path.Combine(mDefaultPath, fileBaseName2);
      }
    }

    private String GetFileBase(String pBaseName) {

      return pBaseName + "." + DTEHelper.GetLanguageSuffix(mLanguage);
    }

    public IList<string> FileFixupList {
      get { return mStubFilesToFixup; }
      set { mStubFilesToFixup = value; }
    }

  }
}
