/*
 * Static helpers that probe the Windows registry for Silverlight and its SDK, and map project file
 * names to language names. SDK lookups read HKEY_LOCAL_MACHINE under the Silverlight SDKs key.
 * GetTargetFrameworkVersion builds on GetSilverlightSDKVersions, and GetSilverlightVersion falls
 * back to the requested major version when the registry gives no answer.
 */
namespace FensaFen.VisualStudio.TemplateWizards {
  using System;
  using System.Collections.Generic;
  using System.IO;
  using FensaFen.VisualStudio.TemplateWizards;
  using FensaFen.VisualStudio.TemplateWizards.Properties;
  using Microsoft.Win32;

  public static class TemplateFns {
    public const String TemplateFolder = "DevForce 2012";

    public static Boolean IsSilverlightInstalled() {
      var regpath = @"AgControl.AgControl\CurVer";
      using (var root = Registry.ClassesRoot.OpenSubKey(regpath)) {
        if (root == null) {
          return false;
        }
        // The key's default (unnamed) value must be a non-empty string; an absent or empty value
        // counts as not installed.
        var nv = (String) root.GetValue(null);
        if (String.IsNullOrEmpty(nv)) {
          return false;
        }
        return true;
      }
    }

    public static Boolean IsSilverlightSDKInstalled() {
      var regpath = @"SOFTWARE\Microsoft\Microsoft SDKs\Silverlight";
      using (var root = Registry.LocalMachine.OpenSubKey(regpath)) {
        if (root == null) {
          return false;
        }
        return true;
      }
    }

    public static IList<FrameworkInfo> GetSilverlightSDKVersions() {
      var regpath = @"SOFTWARE\Microsoft\Microsoft SDKs\Silverlight\{0}\Install Path";
      var list = new List<FrameworkInfo>();
      // Only v5.0 is probed. A version is listed when its Install Path subkey exists, and the
      // display name uses the single character after v, so v5.0 gives Silverlight 5.
      var vs = new[] {"v5.0"};
      foreach (var sl in vs) {
        using (var root = Registry.LocalMachine.OpenSubKey(String.Format(regpath, sl))) {
          if (root != null) {
            list.Add(new FrameworkInfo {
              Key = sl,
              DisplayName = "Silverlight " + sl.Substring(1, 1),
            });
          }
        }
      }
      return list;
    }

    public static string GetSilverlightVersion(String major) {
      // this is in the form v8.0
      var regpath = @"SOFTWARE\Microsoft\Microsoft SDKs\Silverlight\{0}";
      try {
        // For example, 5.0 becomes v5.0. If that key or its Version value is missing, v5.0 itself
        // is returned, because a null key makes GetValue throw into the catch.
        if (!major.StartsWith("v")) {
          major = "v" + major;
        }
        using (var root = Registry.LocalMachine.OpenSubKey(String.Format(regpath, major))) {
          var ver = root.GetValue("Version");
          if (ver==null) {
            return major;
          }
          return ver.ToString();
        }
      }catch {
        return major;
      }
    }

    public static String GetLanguageFromProjectFileName(String fileName) {
      var ext = Path.GetExtension(fileName);
      // The comparison ignores case, so App.CSPROJ gives CSharp. Every other extension, including
      // none, gives VisualBasic.
      if (String.Compare(ext, ".csproj", true) != 0) {
        return "VisualBasic";
      }
      return "CSharp";
    }

    public static String GetCodeFileExtension(String prjKind) {
      if (prjKind == "CSharp") {
        return "CS";
      } else {
        return "VB";
      }
    }

    public static String GetTargetFrameworkVersion() {
      var vs = GetSilverlightSDKVersions();
      if (vs.Count==0) {
        return null;
      }
      // Drops the leading v of the first key found, so v5.0 gives 5.0. Null means no SDK version
      // was found.
      return vs[0].Key.Substring(1);
    }

  }
  // can't store KVP
  public struct FrameworkInfo {
    public String Key { get; set; }
    public String DisplayName { get; set; }
  }

}
