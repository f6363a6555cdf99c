using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Forms;

using FensaFen.UI.WinForms.Design;
using FensaFen.Util;
using System.Linq;

using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Views.Base;
using DevExpress.XtraGrid.Columns;
using FensaFen.UI.WinForms;
using System.ComponentModel.Design;

namespace FensaFen.UI.WinForms.DevExpressControls.Design
{
  /// <summary>
  /// An implementation of BindingManagerConfigurationForm for a XtraGridBindingManager.
  /// </summary>
  public class XtraGridBindingManagerConfigurationForm : GridBindingManagerConfigurationForm
  {
    /// <summary>
    /// Keyed by VisibleIndex of visible columns that have no declaration. Sorted order lets
    /// UpdateGridFromDeclarations put them back in ascending position. A repeated index would make
    /// Add throw.
    /// </summary>
    SortedDictionary<int, GridColumn> mUndeclaredColumnsMap = new SortedDictionary<int, GridColumn>();
    private System.ComponentModel.IContainer components;

    /// <summary>
    /// Ctor
    /// </summary>
    public XtraGridBindingManagerConfigurationForm(XtraGridBindingManager pBinder, XtraGridBindingManagerDesigner pDesigner)
      : base(pBinder, pDesigner)
    {
      InitializeComponent();
    }

    protected override Type GridControlType
    {
      get { return typeof(GridControl); }
    }

    protected override UIDataBinderMap DataBinderMap
    {
      get
      {
        return XtraGridBinderMap.Instance;
      }
    }

    public override void ConfigureDeclarationsFromGrid(Control pGridControl)
    {
      // The base runs before the null check, so it also sees a null grid.
      base.ConfigureDeclarationsFromGrid(pGridControl);
      if (pGridControl == null) return;

      var columnView = ((GridControl)pGridControl).MainView as ColumnView;
      if(columnView == null) return;

      // Cleared on each call, so columns remembered from an earlier pass are not put back a second
      // time.
      mUndeclaredColumnsMap.Clear();

      // new ordered list of declarations
      var declList = new List<BindingDeclaration>();
      foreach (GridColumn column in columnView.VisibleColumns)
      {
        // look for decl corresponding to the visible column
        int declIndex = BindingDeclaration.GetIndexOfBindingName(Declarations, column.FieldName);
        // if we have one, move it to the new list and
        // update its control title in case it was modified in the designer
        if (declIndex != -1)
        {
          var decl = Declarations[declIndex];
          decl.UIControlTitle = column.Caption;
          declList.Add(decl);
          // Removing the match means only declarations without a visible column are left to
          // append. It also stops a second column with the same FieldName from claiming the same
          // declaration.
          Declarations.RemoveAt(declIndex);
        }
        // if we don't have one, this is a new column added
        // so we need to remember this and deal with it when we're saving
        else
        {
          mUndeclaredColumnsMap.Add(column.VisibleIndex, column);
        }
      }

      // if some columns are unspecified then we just stick 'em at the end of the new list
      declList.AddRange(Declarations);

      // set the declarations to the new list,
      // which is ordered appropriately
      Declarations.ReplaceRange(declList);
    }

    protected override void ConfigureGrid(Control pGridControl, bool pJustCreated)
    {
      var columnView = ((GridControl)pGridControl).MainView as ColumnView;
      if (columnView == null) return;

      // The change goes through a designer transaction, bracketed by Changing/Changed on Columns,
      // so the designer can undo it as one step and reserializes the view.
      using (var txn = DesignerHost.CreateTransaction())
      {
        var property = TypeDescriptor.GetProperties(columnView)["Columns"];
        ComponentChangeService.OnComponentChanging(columnView, property);
        if (pJustCreated && columnView is DevExpress.XtraGrid.Views.Grid.GridView) {
          ((DevExpress.XtraGrid.Views.Grid.GridView)columnView).OptionsView.ShowGroupPanel = false;
        }
        UpdateGridFromDeclarations(columnView);
        ComponentChangeService.OnComponentChanged(columnView, property, null, null);
        txn.Commit();
      }
    }

    private void UpdateGridFromDeclarations(ColumnView pColumnView)
    {
      var columnCollection = pColumnView.Columns;
      var columnList = new List<GridColumn>();

      foreach (var decl in Declarations)
      {
        var propPath = PropertyDescriptorFns.GetBindingName(decl.PropertyPath);
        GridColumn column = FensaFen.UI.WinForms.DevExpressControls.XtraGridFns.GetColumnByBindingName(columnCollection, propPath);
        if (column == null)
        {
          column = (GridColumn)DesignerHost.CreateComponent(typeof(GridColumn));
          column.FieldName = propPath;
        }
        else
        {
          // Taken out of the collection so that whatever is left at the end is only the columns to
          // destroy.
          columnCollection.Remove(column);
        }

        column.Caption = decl.UIControlTitle;
        columnList.Add(column);
      }

      // Add back any columns we removed earlier that were
      // not part of the Declarations
      foreach (var kvp in mUndeclaredColumnsMap)
      {
        // Inserting in ascending index order puts each column back where it was. Example: with 2
        // declared columns and undeclared ones at 1 and 5, the first is inserted at 1 (count
        // becomes 3). Then 5 >= 3, so the second is appended.
        if (kvp.Key >= columnList.Count)
        {
          columnList.Add(kvp.Value);
        }
        else
        {
          columnList.Insert(kvp.Key, kvp.Value);
        }
        // Removed so the destroy loop below does not dispose a column that is being kept.
        columnCollection.Remove(kvp.Value);
      }

      // the only thing left are those undeclared bindings.
      // So any columns that remain in the columnCollection but 
      // were not in the Declarations need to go
      // we do this on an isolated enumeration, so
      // we can manipulate the actual enumeration.
      foreach (GridColumn column in new IterIsolate(columnCollection))
      {
        columnCollection.Remove(column);
        // Destroying through the host also removes the column component from the designer
        // container.
        DesignerHost.DestroyComponent(column);
      }

      // Indexes are assigned in list order before AddRange, so the grid shows columns in
      // declaration order.
      var i = 0;
      foreach (var gridColumn in columnList)
      {
          gridColumn.VisibleIndex = i++;
      }

      // now add all back in.
      columnCollection.AddRange(columnList.ToArray());
    }

    protected override void AddGridReferences()
    {
      // The assembly names carry the library version and must match the XtraGrid assemblies this
      // project builds against.
      BindingDesignFns.AddReferenceToCurrentProject("DevExpress.Data.v17.2", true);
      BindingDesignFns.AddReferenceToCurrentProject("DevExpress.Utils.v17.2", true);
      BindingDesignFns.AddReferenceToCurrentProject("DevExpress.XtraEditors.v17.2", true);
      BindingDesignFns.AddReferenceToCurrentProject("DevExpress.XtraGrid.v17.2", true);
        BindingDesignFns.AddReferenceToCurrentProject("DevExpress.Printing.v17.2.Core", true);
    }

    protected override bool SupportsMasterDetail
    {
      get
      {
        return true;
      }
    }

    protected override void OnClosing(CancelEventArgs pArgs)
    {
      base.OnClosing(pArgs);

      // configure the binder itself if the form is being accepted
      if (DialogResult == DialogResult.OK && !pArgs.Cancel)
      {
        // If the bound control is not a GridControl, the binder's ColumnView is set to null.
        var grid = BoundControl as GridControl;

        ((XtraGridBindingManager)Binder).ColumnView = grid != null ? (ColumnView)grid.MainView : null;
      }

    }

    /// <summary>
    /// Clean up any resources being used.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
      if (disposing && (components != null))
      {
        components.Dispose();
      }
      base.Dispose(disposing);
    }

    #region Windows Form Designer generated code

    private void InitializeComponent()
    {
      // 
      // XtraGridBindingManagerConfigurationForm
      // 

    }
    #endregion
  }
}
