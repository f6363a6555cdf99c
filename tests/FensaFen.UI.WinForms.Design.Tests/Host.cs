using System;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Reflection;
using System.Windows.Forms;
using FensaFen.UI.WinForms.Design;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FensaFen.UI.WinForms.Design.Tests {
  public class Employee {
    public string FirstName { get; set; }
    public string LastName { get; set; }
    public DateTime HireDate { get; set; }
    public bool Active { get; set; }
  }

  /// <summary>
  /// The designer host's part, as a WinForms designer does it: a form on a DesignSurface, components
  /// created through IDesignerHost, verbs invoked; the open project is this test assembly.
  /// </summary>
  public sealed class Host : IDisposable {
    private readonly DesignSurface mSurface = new DesignSurface(typeof(Form));

    /// <summary>
    /// Controls take their site's name, as Control.Name does under the .NET Framework's designer
    /// (Mono's Control.Name does not fall back to the site).
    /// </summary>
    public Host() {
      var changes = (IComponentChangeService)mSurface.GetService(typeof(IComponentChangeService));
      changes.ComponentAdded += (s, e) => { if (e.Component is Control) ((Control)e.Component).Name = e.Component.Site.Name; };
      changes.ComponentRename += (s, e) => { if (e.Component is Control) ((Control)e.Component).Name = e.NewName; };
    }

    static Host() {
      VisualStudio.StandIn.Dte.Current = new VisualStudio.StandIn.Ide(typeof(Host).Assembly);
    }

    public IDesignerHost DesignerHost { get { return (IDesignerHost)mSurface.GetService(typeof(IDesignerHost)); } }
    public Form Form { get { return (Form)DesignerHost.RootComponent; } }

    public T Add<T>(string pName) where T : Control {
      var control = (T)DesignerHost.CreateComponent(typeof(T), pName);
      Form.Controls.Add(control);
      return control;
    }

    /// <summary>Invokes the designer verb and drives the dialog it opens.</summary>
    public void InvokeVerb(IComponent pComponent, string pVerb, Action<Form> pDrive) {
      Drive(() => {
        foreach (DesignerVerb verb in DesignerHost.GetDesigner(pComponent).Verbs)
          if (verb.Text == pVerb) verb.Invoke();
      }, pDrive);
    }

    /// <summary>
    /// Runs pOpen, which opens a modal dialog; the dialog is handed to pDrive once shown.
    /// </summary>
    public static void Drive(Action pOpen, Action<Form> pDrive) {
      Form dialog = null;
      string failure = null;
      // A message box the drive did not expect cannot be closed from here: the run is ended with
      // what is open and what failed.
      var watchdog = new Timer { Interval = 10000 };
      watchdog.Tick += (s, e) => {
        string open = "";
        foreach (Form form in Application.OpenForms) {
          open += "\n" + form.Text + ": " + Texts(form);
          // a message box keeps its message in a field
          foreach (var field in form.GetType().GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
            if (field.FieldType == typeof(string)) open += " " + field.GetValue(form);
        }
        Console.Error.WriteLine("The designer dialog did not close." + open + "\n" + failure);
        Environment.Exit(1);
      };
      var timer = new Timer { Interval = 200 };
      timer.Tick += (s, e) => {
        foreach (Form open in Application.OpenForms)
          if (open.Modal && open.Visible) dialog = open;
        if (dialog == null) return;
        timer.Stop();
        watchdog.Start();
        try { pDrive(dialog); }
        catch (Exception ex) { failure = ex.ToString(); dialog.DialogResult = DialogResult.Cancel; }
      };
      timer.Start();
      pOpen();
      timer.Dispose();
      watchdog.Dispose();
      Assert.NotNull(dialog);
      Assert.True(failure == null, failure);
    }

    private static string Texts(Control pControl) {
      string texts = "";
      foreach (Control child in pControl.Controls) texts += child.Text + "|" + Texts(child);
      return texts;
    }

    public void Dispose() { mSurface.Dispose(); }

    // --- what the user does in the configuration forms ---

    public static T Find<T>(Control pParent) where T : Control {
      var all = FindAll<T>(pParent);
      return all.Count == 0 ? null : all[0];
    }

    public static System.Collections.Generic.List<T> FindAll<T>(Control pParent) where T : Control {
      var found = new System.Collections.Generic.List<T>();
      foreach (Control child in pParent.Controls) {
        if (child is T) found.Add((T)child);
        found.AddRange(FindAll<T>(child));
      }
      return found;
    }

    /// <summary>Drags a property from the form's tree over the grid of a binding control and drops it below the rows.</summary>
    public static BindingDeclaration DragProperty(Form pDialog, BindingControl pTarget, string pPropertyPath) {
      var decl = ((TreeViewPropertyManager.IOwner)pDialog).ConvertForDragDrop(pPropertyPath);
      var args = new DragEventArgs(new DataObject(decl), 0, -1000, -1000, DragDropEffects.Move, DragDropEffects.Move);
      Raise(pTarget.Grid, "OnDragOver", args);
      Raise(pTarget.Grid, "OnDragDrop", args);
      return (BindingDeclaration)decl;
    }

    private static void Raise(Control pControl, string pMethod, EventArgs pArgs) {
      typeof(Control).GetMethod(pMethod, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(pControl, new object[] { pArgs });
    }

    /// <summary>Picks an item in a drop-down cell of the grid and leaves the cell.</summary>
    public static void PickInCell(DataGridView pGrid, string pColumnHeader, int pRow, string pItem) {
      DataGridViewColumn column = null;
      foreach (DataGridViewColumn c in pGrid.Columns) if (c.HeaderText == pColumnHeader) column = c;
      pGrid.CurrentCell = pGrid[column.Index, pRow];
      pGrid.BeginEdit(true);
      var combo = (ComboBox)pGrid.EditingControl;
      int index = -1;
      for (int i = 0; i < combo.Items.Count; i++) if (Convert.ToString(combo.Items[i]) == pItem) index = i;
      Assert.True(index >= 0, pItem + " is not offered");
      combo.SelectedIndex = index;
      Assert.True(pGrid.EndEdit());
      // Mono's grid raises CellValidated before it pushes the value; the .NET Framework's grid
      // raises it after, which is what the designer's handlers expect.
      typeof(DataGridView).GetMethod("OnCellValidated", BindingFlags.Instance | BindingFlags.NonPublic)
        .Invoke(pGrid, new object[] { new DataGridViewCellEventArgs(column.Index, pRow) });
      pGrid.CurrentCell = pGrid[1, pRow];
    }

    public static void Ok(Form pDialog) {
      foreach (Control c in pDialog.Controls)
        if (c is Button && ((Button)c).DialogResult == DialogResult.OK) ((Button)c).PerformClick();
    }
  }
}
