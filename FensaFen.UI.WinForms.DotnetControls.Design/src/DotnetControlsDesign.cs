/*
 * Provides design-time editing for binding managers over DataGridView and DataGrid controls. Each
 * designer creates a configuration form for its component and turns binding declarations into
 * binding descriptors. Each type converter reports a descriptor's constructor parameter types and
 * values. The DataGridView form first reads the grid's visible columns into the declaration order
 * and records unbound columns in a map. When it later rebuilds the grid from the declarations, it
 * reads that map to put those columns back, so the two steps share state.
 */
namespace FensaFen.UI.WinForms.DotnetControls.Design {


using System;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Windows.Forms;
using System.Collections;
using System.Collections.Generic;

using FensaFen.Util;
using FensaFen.UI;
using FensaFen.UI.WinForms;
using FensaFen.UI.WinForms.Design;


public class DataGridViewBindingManagerConfigurationForm : GridBindingManagerConfigurationForm, 
    FensaFen.UI.WinForms.Design.GridBindingControl.IController {
  private System.ComponentModel.IContainer components;
  // Why did I use DisplayIndex below? Columns loaded from collection are out of order ...
  private SortedDictionary<int, DataGridViewColumn> mUndeclaredColumnsMap =
      new SortedDictionary<int, DataGridViewColumn>();

  public DataGridViewBindingManagerConfigurationForm(DataGridViewBindingManager pBinder, DataGridViewBindingManagerDesigner pDesigner)
      : base(pBinder, pDesigner) {
    InitializeComponent();
  }
  protected override UIDataBinderMap DataBinderMap {
    get { return DataGridViewBinderMap.Instance; }
  }
  protected override System.Type GridControlType {
    get { return typeof(System.Windows.Forms.DataGridView); }
  }


  // loads list of column titles, overwriting any (manually entered) column titles
  public override void ConfigureDeclarationsFromGrid(System.Windows.Forms.Control pDataGridView) {
    base.ConfigureDeclarationsFromGrid(pDataGridView);
    // A null grid leaves the declarations as the base call left them.
    if (pDataGridView == null) return;
#pragma warning disable
    DataGridView gridView = (DataGridView)pDataGridView;
#pragma warning restore
    // Cleared so unbound columns from an earlier call are not put back again.
    mUndeclaredColumnsMap.Clear();
    List<BindingDeclaration> declList = new List<BindingDeclaration>();
    // add visible columns
    DataGridViewColumn column = gridView.Columns.GetFirstColumn(DataGridViewElementStates.Visible);
    while (column != null) {
      // A column matches a declaration by DataPropertyName. A second column with the same property
      // name finds no declaration, because the first match removed it, so it goes to the unbound
      // map.
      int index = BindingDeclaration.GetIndexOfBindingName(Declarations, column.DataPropertyName);
      if (index != -1) {
        BindingDeclaration decl = Declarations[index];
        decl.UIControlTitle = column.HeaderText;
        declList.Add(decl);
        // Removing the matched declaration means what remains afterwards are declarations with no
        // visible column.
        Declarations.RemoveAt(index);
      } else {
        // non-databound columns
        mUndeclaredColumnsMap.Add(column.DisplayIndex, column);
      }

      column = gridView.Columns.GetNextColumn(column, DataGridViewElementStates.Visible, DataGridViewElementStates.None);
    }
    // add any remaining declarations
    declList.AddRange(Declarations);
    // Example: declarations A, B, C and visible columns C, A, X (X unbound). The result is C, A,
    // B, and X is recorded at display index 2.
    Declarations.ReplaceRange(declList);
  }

  protected override void ConfigureGrid(System.Windows.Forms.Control pDataGridView, bool pJustCreated) {
    base.ConfigureGrid(pDataGridView, pJustCreated);
#pragma warning disable
    DataGridView dataGridView = (DataGridView)pDataGridView;
#pragma warning restore
    // Groups every column change into one designer transaction instead of one change per property.
    using (DesignerTransaction transaction = DesignerHost.CreateTransaction()) {      // without transaction - one property at a time ...
      // The change notifications name the Columns property, so the designer records the column
      // rebuild as a change of that member.
      MemberDescriptor member = TypeDescriptor.GetProperties(dataGridView)["Columns"];
      // Notify that a change is being made on the desired member for the desired component:
      ComponentChangeService.OnComponentChanging(dataGridView, member);
      // Only a newly created grid stops generating its own columns, so only the declared and kept
      // columns appear.
      if (pJustCreated) dataGridView.AutoGenerateColumns = false;
      // unfreeze frozen columns - new columns are unfrozen ... this was a simple way to not mess anything up  
      int frozenCount = UnfreezeColumns(dataGridView);

      UpdateGridFromDeclarations(dataGridView);
      // The frozen count is taken before the rebuild and reapplied after it. Example: last frozen
      // column at display index 1 gives 2, so the first two visible columns are frozen again.
      RefreezeColumns(dataGridView, frozenCount);

      // Notify that the change has been made
      ComponentChangeService.OnComponentChanged(dataGridView, member, null, null);
      transaction.Commit();
    }
  }

  protected override void AddGridReferences() {}

  protected override bool SupportsMasterDetail {
    get { return false; }
  }
  protected override void OnClosing(CancelEventArgs pArgs) {
    base.OnClosing(pArgs);
    // The binder gets the bound grid only when the dialog closes with OK and no handler cancelled
    // the close.
    if (DialogResult == DialogResult.OK && !pArgs.Cancel) {
      ((DataGridViewBindingManager)Binder).DataGridView = (DataGridView)BoundControl;
    }
  }

  protected override void Dispose(bool disposing) {
    if (disposing && (components != null)) {
      components.Dispose();
    }
    base.Dispose(disposing);
  }

#region Utility Functions

  /// <summary>
  /// Builds the new column list in declaration order, reusing existing columns by binding name and
  /// creating missing ones. It then inserts the recorded unbound columns and destroys every other
  /// column. Finally it renumbers display indexes and adds the list back.
  /// </summary>
  private void UpdateGridFromDeclarations(DataGridView pGridView) {
    DataGridViewColumnCollection columns = pGridView.Columns;
    List<DataGridViewColumn> colList = new List<DataGridViewColumn>();
    // insert columns in order of declarations
    foreach (BindingDeclaration decl in Declarations) {
      string bindingName = PropertyDescriptorFns.GetBindingName(decl.PropertyPath);
      DataGridViewColumn column = GetColumnByBindingName(columns, bindingName);
      // If not found, create column and add to editor grid
      if (column == null) {
        // Created through the designer host so the new column is a designer component.
        column = (DataGridViewColumn)DesignerHost.CreateComponent(decl.UIControlType);
        column.DataPropertyName = bindingName;
      } else {
        // Taken out of the collection so that, later, the collection holds only columns to
        // destroy.
        columns.Remove(column);
      }
      column.HeaderText = decl.UIControlTitle;
      colList.Add(column);
    }
    // insert non-databound columns in proper order
    foreach (KeyValuePair<int, DataGridViewColumn> pair in mUndeclaredColumnsMap) {
      // A position past the list end is appended. Example: list A, B with map {1: X, 5: Y} gives
      // A, X, B, Y.
      if (pair.Key >= colList.Count)
        colList.Add(pair.Value);
      else
        colList.Insert(pair.Key, pair.Value);
      columns.Remove(pair.Value);
    }
    // remove remaining columns
    foreach (DataGridViewColumn column in new IterIsolate(columns)) {
      columns.Remove(column);
      DesignerHost.DestroyComponent(column);
    } 
    // Display indexes follow list order, 0, 1, 2 and so on, before the columns are added back.
    int i = 0;
    foreach (DataGridViewColumn column in colList)
      column.DisplayIndex = i++;

    columns.AddRange(colList.ToArray());
  }

  private static DataGridViewColumn GetColumnByBindingName(IEnumerable pColumns, string pBindingName) {
    // The first column whose DataPropertyName equals the binding name (case-sensitive) wins; no
    // match returns null.
    foreach (DataGridViewColumn column in pColumns) {
      if (column.DataPropertyName.Equals(pBindingName))
        return column;
    }
    return null;
  }
  // if grid has a frozen column, you can't reorder it! Has to be unfrozen first.
  private static int UnfreezeColumns(DataGridView pGridView) {
    DataGridViewColumn column = pGridView.Columns.GetLastColumn(DataGridViewElementStates.Frozen, DataGridViewElementStates.None);
    if (column == null) return 0;
    // Frozen columns sit at the left of the display order, so the last frozen column's
    // DisplayIndex plus one counts them. Example: last frozen at index 2 gives 3.
    int count = column.DisplayIndex + 1;
    // Walks backward from the last frozen column, unfreezing each one so columns can be reordered.
    for (; column != null; column = pGridView.Columns.GetPreviousColumn(column, DataGridViewElementStates.Frozen, DataGridViewElementStates.None))
      column.Frozen = false;
    return count;
  }
  private static void RefreezeColumns(DataGridView pGridView, int pFrozenCount) {
    if (pFrozenCount == 0) return;
    // Freezes the first visible columns up to the count. It stops early if there are fewer visible
    // columns than the count.
    for (DataGridViewColumn column = pGridView.Columns.GetFirstColumn(DataGridViewElementStates.Visible);
        pFrozenCount > 0 && column != null;
        column = pGridView.Columns.GetNextColumn(column, DataGridViewElementStates.Visible, DataGridViewElementStates.None)) {
      --pFrozenCount;
      column.Frozen = true;
    }
  }
#endregion // utility functions

  private void InitializeComponent() {
  }
}


/// <summary>
/// Designer for DataGridViewBindingManager that opens the DataGridView configuration form for its
/// component.
/// </summary>
public class DataGridViewBindingManagerDesigner : BindingManagerDesigner {

#region Properties

  public DataGridViewBindingManager Component {
    get { return (DataGridViewBindingManager)base.Component; }
  }
#endregion // Properties

#region Methods
  protected override BindingManagerConfigurationForm GetConfigurationForm() {
    return new DataGridViewBindingManagerConfigurationForm(this.Component, this);
  }
#endregion // Methods
#region Overrides

  public override BindingDescriptor CreateBindingDescriptor(BindingDeclaration pDecl) {
    // Argument order is title, declaring type, property path, converter, control type. This
    // matches the five-entry order the converter below reports.
    return new DataGridViewBindingDescriptor(pDecl.UIControlTitle, 
      pDecl.DeclaringType, pDecl.PropertyPath, pDecl.Converter, pDecl.UIControlType);
  }
#endregion // Overrides
}
/// <summary>
/// Describes DataGridViewBindingDescriptor construction. The types and values methods must agree
/// entry by entry, with five entries when the converter is included and four when it is not.
/// </summary>
public class DataGridViewBindingDescriptorTypeConverter : BindingDescriptorTypeConverter {

  protected override Type BindingDescriptorType {
    get { return typeof(DataGridViewBindingDescriptor); }
  }

  protected override Type[] GetConstructorParameterTypes(bool pIncludeConverter) {
    // Order is column title, property root type, property path, optional converter, control type.
    if (pIncludeConverter)
      return new Type[] { typeof(String), typeof(Type), typeof(String), typeof(IDataConverter), typeof(Type) };
    else
      return new Type[] { typeof(String), typeof(Type), typeof(String), typeof(Type) };
  }

  protected override object[] GetConstructorParameterValues(
      BindingDescriptor pDescriptor, bool pIncludeConverter) {
    DataGridViewBindingDescriptor descriptor = (DataGridViewBindingDescriptor)pDescriptor;
    // Values follow the same order as the types above, so each value matches the type at the same
    // position.
    if (pIncludeConverter)
      return new object[] { descriptor.ColumnTitle,
        descriptor.ViewDescriptor.PropertyRoot,
        descriptor.ViewDescriptor.PropertyPath,
        descriptor.DataConverter,
        descriptor.ControlType 
    };
    else
      return new object[] { descriptor.ColumnTitle,
        descriptor.ViewDescriptor.PropertyRoot,
        descriptor.ViewDescriptor.PropertyPath,
        descriptor.ControlType
    };
  }

}

/// <summary>
/// Same constructor description as above, for DataGridBindingDescriptor.
/// </summary>
public class DataGridBindingDescriptorTypeConverter : BindingDescriptorTypeConverter {

  protected override Type BindingDescriptorType {
    get { return typeof(DataGridBindingDescriptor); }
  }

  protected override Type[] GetConstructorParameterTypes(bool pIncludeConverter) {
    if (pIncludeConverter)
      return new Type[] { typeof(String), typeof(Type), typeof(String), typeof(IDataConverter), typeof(Type) };
    else
      return new Type[] { typeof(String), typeof(Type), typeof(String), typeof(Type) };
  }

  protected override object[] GetConstructorParameterValues(
      BindingDescriptor pDescriptor, bool pIncludeConverter) {
    DataGridBindingDescriptor descriptor = (DataGridBindingDescriptor)pDescriptor;
    if (pIncludeConverter)
      return new object[] { descriptor.ColumnTitle,
        descriptor.ViewDescriptor.PropertyRoot,
        descriptor.ViewDescriptor.PropertyPath,
        descriptor.DataConverter,
        descriptor.ControlType 
    };
    else
      return new object[] { descriptor.ColumnTitle,
        descriptor.ViewDescriptor.PropertyRoot,
        descriptor.ViewDescriptor.PropertyPath,
        descriptor.ControlType
    };
  }

}


#region DataGridBindingManager Design
/// <summary>
/// Configuration form for a DataGrid binder. It uses DataGrid's binder map and grid type.
/// </summary>
public class DataGridBindingManagerConfigurationForm : GridBindingManagerConfigurationForm, 
    FensaFen.UI.WinForms.Design.GridBindingControl.IController {
  private System.ComponentModel.IContainer components;

  public DataGridBindingManagerConfigurationForm(DataGridBindingManager pBinder, DataGridBindingManagerDesigner pDesigner)
      : base(pBinder, pDesigner) {
    InitializeComponent();
  }
  protected override UIDataBinderMap DataBinderMap {
    get { return DataGridBinderMap.Instance; }
  }
  protected override System.Type GridControlType {
    get { return typeof(System.Windows.Forms.DataGrid); }
  }

  /// <summary>
  /// Empty, so the DataGrid is not changed from the declarations.
  /// </summary>
  protected override void ConfigureGrid(System.Windows.Forms.Control pGridControl, bool pJustCreated) {
  }

  protected override void AddGridReferences() {}

  protected override bool SupportsMasterDetail {
    get { return false; }
  }
  protected override void OnClosing(CancelEventArgs pArgs) {
    base.OnClosing(pArgs);
    // The "as" cast hands the binder null when the bound control is not a DataGrid.
    if (DialogResult == DialogResult.OK && !pArgs.Cancel) {
      ((DataGridBindingManager)Binder).DataGrid = BoundControl as DataGrid;
    }
  }

  protected override void Dispose(bool disposing) {
    if (disposing && (components != null)) {
      components.Dispose();
    }
    base.Dispose(disposing);
  }

  private void InitializeComponent() {
  }
}
#endregion


#region DataGridBindingManager Design
/// <summary>
/// Designer for DataGridBindingManager. It opens the DataGrid form and builds
/// DataGridBindingDescriptor values in the same argument order as the DataGridView designer.
/// </summary>
public class DataGridBindingManagerDesigner : BindingManagerDesigner {

#region Properties

  public DataGridBindingManager Component {
    get { return (DataGridBindingManager)base.Component; }
  }
#endregion // Properties

#region Methods
  protected override BindingManagerConfigurationForm GetConfigurationForm() {
    return new DataGridBindingManagerConfigurationForm(this.Component, this);
  }

#endregion // Methods
#region Overrides

  public override BindingDescriptor CreateBindingDescriptor(BindingDeclaration pDecl) {
    return new DataGridBindingDescriptor(pDecl.UIControlTitle, pDecl.DeclaringType, pDecl.PropertyPath,
        pDecl.Converter, pDecl.UIControlType);
  }
#endregion // Overrides
}
#endregion // DataGridBindingManager Design
}
