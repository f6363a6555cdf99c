/*
 * Lists every control suite in a checked list and lets the user add or remove the "FensaFen
 * DevForce" toolbox tab in each Visual Studio ProgID from DTEHelper.VsSearchList. Check changes
 * are vetted by a handler: unusable suites cannot be checked, and ControlSuite.Dotnet cannot be
 * unchecked. Add passes the checked suites to UninstallAndInstallControl, which deletes and then
 * rebuilds the tab. Remove passes an empty list, so the tab is only deleted.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Forms;
using System.IO;
using FensaFen.UI.WinForms;
using FensaFen.Util;
using FensaFen.DevTools.DTE;


namespace FensaFen.Install.ToolBoxInstaller
{
  public partial class ToolBoxInstallerForm : Form
  {
    public ToolBoxInstallerForm()
    {
      InitializeComponent();
      // Must follow InitializeComponent, because it fills mCheckedListBox, which only exists after
      // that call.
      Initialize();
    }

    private void Initialize()
    {
      CheckedListBox.ObjectCollection items = mCheckedListBox.Items;
      items.AddRange(ControlSuite.AllSuites);
      // Item 0 is checked whatever its IsUsable value. An empty AllSuites makes this index throw
      // ArgumentOutOfRangeException.
      mCheckedListBox.SetItemCheckState(0, CheckState.Checked);

      for (int i = 1; i < items.Count; i++) // i = 1 - instead of Dotnet where i = 0.
      {
        CheckState checkstate = ((ControlSuite)items[i]).IsUsable ? CheckState.Checked : CheckState.Unchecked;
        mCheckedListBox.SetItemCheckState(i, checkstate);
      }
      // Attached only after the initial states are set, so setting them up raises no warnings or
      // vetoes.
      mCheckedListBox.ItemCheck += CheckedListBoxItemCheckHandler;

    }

    private void CheckedListBoxItemCheckHandler(object pSender, ItemCheckEventArgs pArgs)
    {
      ControlSuite suite = (ControlSuite)mCheckedListBox.Items[pArgs.Index];
      // NewValue is the state about to be applied. Assigning it below replaces the user's click.
      if (pArgs.NewValue == CheckState.Checked)
      {
        if (!suite.IsUsable)
        {
          pArgs.NewValue = CheckState.Unchecked;
          string message;
          if (suite.IsAuthorized)
          {
            message = "The '{0}' suite cannot be loaded.\n";
            message += "Please check that this control suite has actually been installed on this machine.";
          }
          else
          {
            message = "You are not authorized to use the {0} suite with this version of DevForce.";
          }
          message = String.Format(message, suite.DisplayName);
          MessageBox.Show(this, message, "Unable to load suite", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
      }
      else
      {
        // Forcing NewValue back to Checked keeps this suite selected whatever the user clicks.
        if (suite == ControlSuite.Dotnet)
        {
          pArgs.NewValue = CheckState.Checked;
          string message = "The '{0}' suite is required by DevForce and may not be unchecked.";
          message = String.Format(message, suite.DisplayName);
          MessageBox.Show(this, message, "Warning", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
      }
    }

    private IList<ControlSuite> GetCheckedSuites()
    {
      List<ControlSuite> list = new List<ControlSuite>();
      foreach (object o in mCheckedListBox.CheckedItems)
      {
        list.Add((ControlSuite)o);
      }
      return list;
    }

    private IList<string> GetCheckedFileNames()
    {
      List<string> result = new List<string>();
      foreach (object o in mCheckedListBox.CheckedItems)
      {
        // Only the file name of the binders assembly is kept. It is then re-rooted in the
        // executables folder, so "X\Foo.dll" becomes executablesPath\Foo.dll.
        string fileName = Path.GetFileName(((ControlSuite)o).BindersAssembly.Location);
        fileName = Path.Combine(InternalFns.GetFensaFenExecutablesPath(), fileName);
        result.Add(fileName);
      }
      return result;
    }

    private void AddButtonClickHandler(object sender, EventArgs e)
    {
      using (new WaitCursor(this))
      {
        mStatusLabel.Text = "Adding...";
        // Lets the status label repaint before the blocking loop ties up the UI thread.
        Application.DoEvents();
        try
        {
          IList<ControlSuite> userSuites = GetCheckedSuites();
          // remove old ones first.
          List<string> errorMessges = new List<string>();
          foreach (string DTEName in DTEHelper.VsSearchList)
          {
            // Returns "" on success or when the ProgID is not registered, so only real failures
            // are collected.
            string errorMessage = FensaFen.Install.ToolBoxInstaller.ToolBoxControls.Program.UninstallAndInstallControl(userSuites, DTEName);
            if (!string.IsNullOrEmpty(errorMessage))
            {
              errorMessges.Add(errorMessage);
            }
          }
          if (errorMessges.Count == 0)
          {
            mStatusLabel.Text = "Added";
          }
          else
          {
            mStatusLabel.Text = "Add completed with errors";
            // Each message already ends in a newline, so joining with "" gives one line per failed
            // instance.
            MessageBox.Show(String.Join("", errorMessges.ToArray()), "ToolBox Installer Error");
          }
        }
        catch (Exception ex)
        {
          mStatusLabel.Text = "Add Failed";
          System.Windows.Forms.MessageBox.Show(ex.Message);
        }
      }
    }

    private void RemoveButtonClickHandler(object sender, EventArgs e)
    {
      using (new WaitCursor(this))
      {
        mStatusLabel.Text = "Removing...";
        Application.DoEvents();
        try
        {
          // if you pass an empty list, it just removes
          IList<ControlSuite> emptyList = new List<ControlSuite>();
          foreach (string DTEName in DTEHelper.VsSearchList)
          {
            // The returned error text is discarded here. "Removal Failed" appears only if an
            // exception escapes the loop.
            ToolBoxControls.Program.UninstallAndInstallControl(emptyList, DTEName);
          }
          mStatusLabel.Text = "Removed";
        }
        catch
        {
          mStatusLabel.Text = "Removal Failed";
        }
      }
    }

    private void mCloseButton_Click(object sender, EventArgs e)
    {
      Close();
    }
  }
}
