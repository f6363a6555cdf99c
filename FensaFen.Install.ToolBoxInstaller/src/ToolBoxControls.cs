using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.InteropServices;
using FensaFen.DevTools.DTE;
using FensaFen.UI.WinForms;
using FensaFen.Util;

namespace FensaFen.Install.ToolBoxInstaller
{
  public class ToolBoxControls
  {
    /// <summary>
    /// Hosts one IDE automation session per call and also acts as the COM message filter, so calls
    /// the busy IDE rejects are retried instead of failing at once.
    /// </summary>
    public class Program : IOleMessageFilter
    {
      [DllImport("ole32.dll", EntryPoint="CoRegisterMessageFilter")]
      static extern int CoRegisterMessageFilter(IOleMessageFilter newFilter, out IOleMessageFilter oldFilter);

      /// <summary>
      /// Deletes every "FensaFen DevForce" tab, then, only if pSuiteList is non-empty, recreates it
      /// with the binding manager, the data source and each usable suite. An empty list means
      /// removal only. Returns "" on success or when the ProgID is not registered, otherwise one
      /// error line ending in a newline.
      /// </summary>
      public static string UninstallAndInstallControl(IList<ControlSuite> pSuiteList, string pDteName)
      {
        Type IDEType = Type.GetTypeFromProgID(pDteName);
        if (IDEType == null)
        {
          return ""; // we are not bothered if dte is not found.
        }

        string errorMsg = string.Empty;
        EnvDTE.DTE obj = null;
        Program program = new Program();
        // The filter has to be in place before the first call into the IDE; Revoke in finally runs
        // whether the session succeeds or throws.
        program.Register();
        try
        {
          // Passing true allows a non-public constructor to be used.
          obj = (EnvDTE.DTE)Activator.CreateInstance(IDEType, true);
          // GetTempFileName creates an empty file; only its name is reused, so each run gets a
          // distinct project folder.
          string randomName = System.IO.Path.GetFileNameWithoutExtension(System.IO.Path.GetTempFileName());
          string tmpPath = System.IO.Path.GetTempPath(); //VS reports issue with addin's assembly path. So can't load controlsuite.
          // GetTempPath ends with a separator, so plain concatenation yields a valid path.
          string tmpProjectPath = string.Format("{0}{1}", tmpPath, randomName);

          EnvDTE80.Solution2 solution = obj.Solution as EnvDTE80.Solution2;
          string solutionTemplate = solution.GetProjectTemplate("WindowsApplication.zip", "CSharp");
          solution.AddFromTemplate(solutionTemplate, tmpProjectPath, "dummyproj", false);
          // add project to the existing solution, to force visibility of toolbox.

          EnvDTE.ToolBox toolbox = (EnvDTE.ToolBox)obj.Windows.Item(EnvDTE.Constants.vsWindowKindToolbox).Object;

          // The match is exact and case-sensitive; every matching tab is deleted, so repeated runs
          // do not stack duplicate tabs.
          foreach (EnvDTE.ToolBoxTab tab in toolbox.ToolBoxTabs)
          {
            if (tab.Name.Equals("FensaFen DevForce"))
            {
              tab.Activate();
              tab.Delete();
            }
          }

          if (pSuiteList.Count > 0)
          {
            EnvDTE.ToolBoxTab fensaFenTab = toolbox.ToolBoxTabs.Add("FensaFen DevForce");
            fensaFenTab.Activate();
            string executablesPath = InternalFns.GetFensaFenExecutablesPath();
            // v4 controlbindingmanager
            string bindersPath = System.IO.Path.Combine(executablesPath, "FensaFen.UI.WinForms.dll");
            fensaFenTab.ToolBoxItems.Add("ControlBindingManager", bindersPath, EnvDTE.vsToolBoxItemFormat.vsToolBoxItemFormatDotNETComponent);

            // v4 AspDataSource
            string aspDataSourcePath = System.IO.Path.Combine(executablesPath, "FensaFen.Asp.v4.dll");
            if (!System.IO.File.Exists(aspDataSourcePath))
            {
              aspDataSourcePath = System.IO.Path.Combine(executablesPath, "FensaFen.Asp.dll"); // use the old one.                  
            }
            fensaFenTab.ToolBoxItems.Add("AspDataSource", aspDataSourcePath, EnvDTE.vsToolBoxItemFormat.vsToolBoxItemFormatDotNETComponent);

            // install the selected suites
            foreach (ControlSuite suite in pSuiteList)
            {
              // Unusable suites are skipped without any message, so passing every suite adds only
              // those actually available.
              if (suite.IsUsable)
              {
                // Note: for the standard CS suite, the binding assembly is the same as the 
                // the control assembly - we are happy with that since we don't copy it just add 
                // it as an additional tab.
                string fileName = System.IO.Path.GetFileName(suite.BindersAssembly.Location);

                // instead we construct it from the executable path.
                fileName = System.IO.Path.Combine(executablesPath, fileName);

                // The display name becomes the item label; the file comes from the executables
                // folder, not from where the assembly was loaded.
                fensaFenTab.ToolBoxItems.Add(suite.DisplayName, fileName, EnvDTE.vsToolBoxItemFormat.vsToolBoxItemFormatDotNETComponent);
              }
            }
          }

          ((EnvDTE._Solution)((EnvDTE._DTE)obj).Solution).Close(false);
          ((EnvDTE._DTE)obj).Quit();
          System.Runtime.InteropServices.Marshal.ReleaseComObject(obj);
          obj = null;
        }
        catch (Exception e)
        {
          // Only the message text is kept, so the caller can go on to the next IDE version and
          // join the messages.
          errorMsg = string.Format("Error processing {0}: {1}\n", pDteName, e.Message);
          if (obj != null)
          {
            try
            {
              ((EnvDTE._DTE)obj).Quit();
            }
            catch (Exception)
            {
            }
            try
            {
              System.Runtime.InteropServices.Marshal.ReleaseComObject(obj);
            }
            catch (Exception)
            {
            }
            obj = null;
          }
        }
        finally
        {
          program.Revoke();
        }
        return errorMsg;
      }

      void Register()
      {
        IOleMessageFilter newFilter = this;
        IOleMessageFilter oldFilter = null;
        // The previous filter returned here is not kept.
        CoRegisterMessageFilter(newFilter, out oldFilter);
      }

      void Revoke()
      {
        IOleMessageFilter oldFilter = null;
        CoRegisterMessageFilter(null, out oldFilter);
      }

      /// <summary>
      /// Every incoming call is accepted.
      /// </summary>
      public int HandleInComingCall(int dwCallType, System.IntPtr hTaskCaller, int dwTickCount, System.IntPtr lpInterfaceInfo)
      {
        //Return the flag SERVERCALL_ISHANDLED.
        return 0;  
      }

      //Implement the IOleMessageFilter interface.
      public int RetryRejectedCall(System.IntPtr hTaskCallee, int dwTickCount, int dwRejectType)
      {
        // Any other reject type cancels immediately, which surfaces as an exception in the calling
        // code.
        if (dwRejectType == 2) // SERVERCALL_RETRYLATER
        {
          // Retry the thread call after 200ms (0.2s)
          return 200;
        }
        else
          return -1; //Cancel the call 
      }

      //Implement the IOleMessageFilter interface.
      public int MessagePending(System.IntPtr hTaskCallee, int dwTickCount, int dwPendingType)
      {
        // Continue with the pending call.
        return 2; //PENDINGMSG_WAITDEFPROCESS
      }
    }    

    //Implement IOleMessageFilter interface.
    [ComImport, Guid("00000016-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IOleMessageFilter
    {
      /// <summary>
      /// PreserveSig keeps the int as the raw result instead of turning failure codes into
      /// exceptions.
      /// </summary>
      [PreserveSig]
      int HandleInComingCall(int dwCallType, IntPtr hTaskCaller, int dwTickCount, IntPtr lpInterfaceInfo);

      [PreserveSig]
      int RetryRejectedCall(IntPtr hTaskCallee, int dwTickCount, int dwRejectType);

      [PreserveSig]
      int MessagePending(IntPtr hTaskCallee, int dwTickCount, int dwPendingType);
    }
  }
}
