/*
 * Keeps one process-wide helper bound to a Visual Studio automation object. Initialize creates it,
 * and Instance returns it or throws if Initialize was never called. The constructor wraps that
 * object in a DTEHelper and passes the DTEHelper to a Generator, so all three work on the same
 * environment. GetOrmFileName looks for the first item ending in ".orm", first in the selected
 * project and then in each solution project, descending into sub-projects. The schema-option
 * methods store and restore two boolean flags of an OrmRoot as global values under fixed keys.
 */
using System;
using System.Windows.Forms;

using EnvDTE;
using EnvDTE80;
using VSLangProj;
using FensaFen.Rdb;
using FensaFen.Persistence;
using FensaFen.Persistence.Design.Domain;
using FensaFen.Persistence.Design.Query;
using FensaFen.Persistence.Design.Server;
using FensaFen.Persistence.Design.PropertyGrid;
using FensaFen.Persistence.Ws.DesignHost;

using FensaFen.Util;
using FensaFen.Util.TemplateEngine;
using FensaFen.DevTools.Common;
using FensaFen.DevTools.DTE;
using FensaFen.Persistence.Ws;

namespace FensaFen.DevTools.Orm {
  public class OrmHelper {
    public const string OrmUpdateTableSchemasKey = "OrmUpdateTableSchemas";
    public const string OrmUpdateTableRelationsKey = "OrmUpdateTableRelations";
    /// <summary>
    /// Null until the first Initialize call; each later call replaces it with a new helper.
    /// </summary>
    private static OrmHelper msInstance;
    private DTE2 mDTE;
    private DTEHelper mDTEHelper;
    private Generator mGenerator;
    public static OrmHelper Instance {
      get {
        if (msInstance == null) throw new Exception("OrmHelper.Initialize must be called before any access to the Instance property");
        return msInstance;
      }
    }
    public static void Initialize(DTE2 pDTE) {
      msInstance = new OrmHelper(pDTE);
    }

    private OrmHelper(DTE2 pDTE) {
      mDTE = pDTE;
      mDTEHelper = new DTEHelper(mDTE);
      mGenerator = new Generator(mDTEHelper);
    }

    public DTE2 DTE {
      get {return mDTE;}
    }

    public DTEHelper DTEHelper {
      get {return mDTEHelper;}
    }

    public Generator Generator {
      get {return mGenerator;}
    }

    public string GetOrmFileName() {
      if (this.DTE == null) return string.Empty;

      string ormFileName = GetOrmFileName(mDTEHelper.SelectedProject);
      if (ormFileName.Length > 0) return ormFileName;
      // Runs only when the selected project holds no .orm item, and returns the first match in
      // solution order.
      foreach (Project currProject in mDTE.Solution.Projects) {
        ormFileName = GetOrmFileName(currProject);
        if (ormFileName.Length > 0) return ormFileName;
      }
      return string.Empty;
    }

    public string GetOrmFileName(Project pProject) {
      string res;
      if (pProject == null) return string.Empty;
      if (pProject.ProjectItems == null) return string.Empty;
      foreach (ProjectItem currItem in pProject.ProjectItems) {
        if (currItem.SubProject != null) {
          res = GetOrmFileName(currItem.SubProject);
          if (res != string.Empty) return res;
        }
        // This check runs after the sub-project search, so a match inside a sub-project wins over
        // the item's own name; only the item's first file name is returned.
        if (currItem.Name.EndsWith(".orm")) return currItem.FileNames[0];
      }
      return string.Empty;
    }

    public bool FetchUISchemaOptions(OrmRoot pRoot) {
      if (this.DTE == null) return false;
      object val = mDTEHelper.GetGlobal(OrmUpdateTableSchemasKey);
      if (val != null) {
        pRoot.ShouldUpdateTableSchemas = (bool)val;
        // Only the schemas key is tested for null, so the relations value must have been stored
        // with it, as SaveUISchemaOptions does.
        pRoot.ShouldUpdateRelationSchemas = (bool)mDTEHelper.GetGlobal(OrmUpdateTableRelationsKey);
        return true;
      } else return false;
    }

    public void SaveUISchemaOptions(OrmRoot pRoot) {
      if (this.DTE == null) return;
      mDTEHelper.SetGlobal(OrmUpdateTableSchemasKey, pRoot.ShouldUpdateTableSchemas);
      mDTEHelper.SetGlobal(OrmUpdateTableRelationsKey, pRoot.ShouldUpdateRelationSchemas);      
    }

  }
}
