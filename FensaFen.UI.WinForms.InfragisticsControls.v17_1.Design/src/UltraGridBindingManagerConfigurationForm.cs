using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using FensaFen.UI.WinForms.Design;
using FensaFen.UI.WinForms;
using FensaFen.Util;
using Infragistics.Win.UltraWinGrid;
namespace FensaFen.UI.WinForms.InfragisticsControls.Design {
  public class UltraGridBindingManagerConfigurationForm : GridBindingManagerConfigurationForm {
    private System.ComponentModel.IContainer components;
    /// <summary>
    /// Grid columns with no matching declaration, and the VisiblePosition each had when read, so
    /// ConfigureGrid keeps them and restores their places.
    /// </summary>
    private Dictionary<UltraGridColumn, int> mUndeclaredColumnsMap = new Dictionary<UltraGridColumn, int>();
    public UltraGridBindingManagerConfigurationForm(UltraGridBindingManager pBinder, UltraGridBindingManagerDesigner pDesigner)
      : base(pBinder, pDesigner) {
      InitializeComponent();
    }

    protected override Type GridControlType {
      get { return typeof(UltraGrid); }
    }
    protected override UIDataBinderMap DataBinderMap {
      get { return UltraGridBinderMap.Instance; }
    }

    public override void ConfigureDeclarationsFromGrid(Control pUltaGrid) {
      base.ConfigureDeclarationsFromGrid(pUltaGrid);

      //adds any existing grid columns to the declaration list - in preparation for populating with runtime values
      if (pUltaGrid == null) return;
      UltraGrid grid = (UltraGrid)pUltaGrid;
      BandsCollection bands = grid.DisplayLayout.Bands;
      if (bands.Count == 0) return;

      // we're only concerned with the first band (for now anyhow)
      mUndeclaredColumnsMap.Clear();

      ColumnsCollection cols = bands[0].Columns;
      // Slots are indexed by VisiblePosition. Columns at -1 are left out, and unfilled slots stay
      // null and are skipped below.
      UltraGridColumn[] orderedCols = new UltraGridColumn[cols.Count];
      foreach (UltraGridColumn col in cols) {
        //ensure that the columns are placed in the array in the proper order - building the declarations in this order preserves the 
        // visual ordering of the columns.  But we need to set the visual position - see ConfigureGrid
        int pos = col.Header.VisiblePosition;
        if (pos != -1) {
          orderedCols[pos] = col;
        }
      }
      List<BindingDeclaration> orderedDecls = new List<BindingDeclaration>();
      foreach (UltraGridColumn col in orderedCols) {
        if (col == null) continue;
        //Retrieve the existing declaration for a column, if none, add one.
        int idx = BindingDeclaration.GetIndexOfBindingName(Declarations, col.Key);

        // A matched declaration takes the header caption and moves to orderedDecls. Removing it
        // here leaves only declarations without a column for the AddRange below.
        if (idx != -1) {
          BindingDeclaration decl = Declarations[idx];
          decl.UIControlTitle = col.Header.Caption;
          orderedDecls.Add(decl);
          Declarations.RemoveAt(idx);
        } else {
          // The position is stored now because ConfigureGrid renumbers declared columns from 0.
          mUndeclaredColumnsMap.Add(col, col.Header.VisiblePosition);
        }
      }

      //resulting decl order will have those which match the order of the columns (if the itot was used previously, then they will
      //have been already ordered appropriately) and then those without corresponding columns - detached declarations.
      orderedDecls.AddRange(Declarations);
      // Example: columns A at 0 and B at 1, declarations X and B, give B then X, and A goes to the
      // undeclared map.
      Declarations.ReplaceRange(orderedDecls);
    }


    protected override void ConfigureGrid(Control pUltraGrid, bool pJustCreated) {

      // The changing and changed calls wrap every DisplayLayout edit below so the designer sees
      // the layout as modified.
      IComponentChangeService changeService = ComponentChangeService;
      MemberDescriptor property = TypeDescriptor.GetProperties(pUltraGrid)["DisplayLayout"];
      changeService.OnComponentChanging(pUltraGrid, property);
      UltraGrid grid = (UltraGrid)pUltraGrid;
      if (pJustCreated) {
        grid.DisplayLayout.GroupByBox.Hidden = true;
      }

      BandsCollection bands = grid.DisplayLayout.Bands;
      UltraGridBand band = bands[0];

      List<String> colBindingNames = new List<string>();
      int i = 0;
      // Each declaration gets the column keyed by its binding name, created if absent, with
      // VisiblePosition equal to its index, so grid order follows declaration order.
      foreach (BindingDeclaration decl in Declarations) {
        String colBindingName = PropertyDescriptorFns.GetBindingName(decl.PropertyPath);
        colBindingNames.Add(colBindingName);
        UltraGridColumn col;
        if (band.Columns.IndexOf(colBindingName) >= 0) {
          col = band.Columns[colBindingName];
        } else {
          col = band.Columns.Add(colBindingName);
        }
        col.Header.Caption = decl.UIControlTitle;
        col.Header.VisiblePosition = i++;
      }

      // Columns are removed inside this loop, so it walks iiCol rather than band.Columns.
      IterIsolate iiCol = new IterIsolate(band.Columns);
      foreach (UltraGridColumn col in iiCol) {
        // A column is kept if it is declared, was recorded as undeclared, or is bound.
        if (!(colBindingNames.Contains(col.Key) || mUndeclaredColumnsMap.ContainsKey(col) || col.IsBound)) {
          // remove columns that that neither have a declaration nor an undeclared column
          // note: this is really only here because the columns are created above and we can't detect when the user removes columns at design time
          band.Columns.Remove(col.Key);
        }
      }
      // Runs after the renumbering above, so undeclared columns end up at the positions they had
      // when read.
      foreach (KeyValuePair<UltraGridColumn, int> pair in mUndeclaredColumnsMap) {
        pair.Key.Header.VisiblePosition = pair.Value;
      }
      changeService.OnComponentChanged(pUltraGrid, property, null, null);
    }

    /// <summary>
    /// The first failing reference ends the sequence; later assemblies are not added and only the
    /// message is shown.
    /// </summary>
    protected override void AddGridReferences() {
      try {
        BindingDesignFns.AddReferenceToCurrentProject("Infragistics.Shared", false);
        BindingDesignFns.AddReferenceToCurrentProject("Infragistics.Win.Misc", false);
        BindingDesignFns.AddReferenceToCurrentProject("Infragistics.Win.UltraWinEditors", false);
        BindingDesignFns.AddReferenceToCurrentProject("Infragistics.Win.UltraWinGrid", false);
        BindingDesignFns.AddReferenceToCurrentProject("Infragistics.Win.UltraWinMaskedEdit", false);
        BindingDesignFns.AddReferenceToCurrentProject("Infragistics.Win.UltraWinSchedule", false);
        BindingDesignFns.AddReferenceToCurrentProject("Infragistics.Win", false);
      } catch {
        MessageBox.Show("Infragistics version-free assemblies must be in the GAC to use at design-time.");
      }
    }
    protected override bool SupportsMasterDetail {
      get { return false; }
    }
    protected override void OnClosing(CancelEventArgs pArgs) {
      base.OnClosing(pArgs);
      // The grid is handed to the binder only on an OK close that nothing cancelled; a
      // BoundControl that is not an UltraGrid gives null.
      if (DialogResult != System.Windows.Forms.DialogResult.OK || pArgs.Cancel) return;
      UltraGrid ultraGrid = BoundControl as UltraGrid;
      ((UltraGridBindingManager)Binder).UltraGrid = ultraGrid;
    }
    #region Windows Form Designer generated code

    /// <summary> 
    /// Clean up any resources being used.
    /// </summary>
    /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
    protected override void Dispose(bool disposing) {
      if (disposing && (components != null)) {
        components.Dispose();
      }
      base.Dispose(disposing);
    }

    /// <summary> 
    /// Required method for Designer support - do not modify 
    /// the contents of this method with the code editor.
    /// </summary>
    private void InitializeComponent() {
      this.components = new System.ComponentModel.Container();
      this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
      this.Text = "UltraGridBindingManagerConfigurationForm";
    }

    #endregion
  }
}
