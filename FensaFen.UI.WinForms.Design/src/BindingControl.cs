/*
 * Hosts a DataGridView that shows a list of BindingDeclaration rows through a
 * DataGridViewBindingManager. Users can reorder rows by dragging, drop declarations in from other
 * grids, and remove rows with the Delete key or by dragging them out. Declarations and Designee
 * must both be set before ResetGrid builds anything; it then clears the columns, creates a new
 * grid binder, lets a subclass add columns through InitializeGridBindings and the GridAdd helpers,
 * and autosizes. The mouse and drag handlers share drag state in mGridHitInfo, mGridHitRectangle
 * and mDragSource, and adding or removing a child of the designee rebuilds the grid while it is
 * visible.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using FensaFen.UI.WinForms.DotnetControls;
using FensaFen.Util;
using FensaFen.UI;
using ReflectionFns = FensaFen.Util.ReflectionFns;

namespace FensaFen.UI.WinForms.Design
{
  /// <summary>
  /// ToolboxItem(false) keeps this control out of the designer toolbox.
  /// </summary>
  [ToolboxItem(false)]
  public class BindingControl : UserControl
  {
    private BindingManagerDesigner    mDesigner;
    private Control                   mDesignee;
    private UIDataBinderMap           mDataBinderMap;
    private BindableList<BindingDeclaration> mDeclarations;
    protected DataGridViewBindingManager  mGridBinder;
    protected DataGridViewBindingDescriptor mConverterTypeDescriptor;
    protected DataGridViewBindingDescriptor mControlTypeDescriptor;
    private DataGridViewButtonColumn    mConverterButtonColumn;
    private List<Type>                  mBindableControlTypes;
    /// <summary>
    /// Hit test of the last left-button press on a valid row, or Nowhere; the drag-over and drop
    /// handlers use its RowIndex to tell the dragged row from the target row.
    /// </summary>
    private DataGridView.HitTestInfo    mGridHitInfo;
    /// <summary>
    /// Drag-size box around the press point; a drag starts only once the pointer leaves it.
    /// </summary>
    private Rectangle                   mGridHitRectangle;
    /// <summary>
    /// Grid the current drag started from, or null; comparing it with the grid under a drop tells a
    /// reorder from a drop from elsewhere, and it is cleared on mouse up, on drop and in
    /// RemoveDragDroppedItem.
    /// </summary>
    private DataGridView                mDragSource;
    private IContainer                  components;
    protected DataGridView              mGrid;

    /// <summary>
    /// The grid's own row adding and deleting are turned off, so rows change only through the
    /// drag-drop and Delete key handlers below; EditOnEnter opens combo cells as soon as they get
    /// focus.
    /// </summary>
    public BindingControl()
    {
      InitializeComponent();

      mGrid.AllowDrop                   = true;
      mGrid.AllowUserToAddRows          = false;
      mGrid.AllowUserToDeleteRows       = false;
      mGrid.AllowUserToResizeRows       = false;
      mGrid.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
      mGrid.RowHeadersVisible           = false;
      mGrid.EditMode                    = DataGridViewEditMode.EditOnEnter;

      mGrid.MouseDown                   += GridMouseDownHandler;
      mGrid.MouseMove                   += GridMouseMoveHandler;
      mGrid.MouseUp                     += GridMouseUpHandler;
      mGrid.DragEnter                   += GridDragEnterHandler;
      mGrid.DragOver                    += GridDragOverHandler;
      mGrid.DragDrop                    += GridDragDropHandler;
      mGrid.KeyDown                     += GridKeyDownHandler;
      mGrid.CellContentClick            += GridCellContentClickHandler;
    }

    [Browsable(false)]
    public DataGridView Grid
    {
      get { return mGrid; }
    }

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public Control Designee
    {
      // The old designee's events are detached first so a replaced control no longer triggers
      // rebuilds; setting this alone does not rebuild the grid.
      set
      {
        if (mDesignee != null) 
        {
          mDesignee.ControlAdded   -= DesigneeControlsChangedHandler;
          mDesignee.ControlRemoved -= DesigneeControlsChangedHandler;
        }
        mDesignee = value;
        if (mDesignee != null) 
        {
          mDesignee.ControlAdded   += DesigneeControlsChangedHandler;
          mDesignee.ControlRemoved += DesigneeControlsChangedHandler;
        }
      }

      get { return mDesignee; }
    }

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public BindingManagerDesigner Designer
    {
      set { mDesigner = value; }
        
      get { return mDesigner; }
    }

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public UIDataBinderMap DataBinderMap
    {
      get { return mDataBinderMap; }
      set { mDataBinderMap = value; }
    }

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public BindableList<BindingDeclaration> Declarations
    {
      set 
      {
        // Reassigning the same list does nothing; any other value runs ResetGrid, which does
        // nothing while Designee is still null.
        if (mDeclarations == value) return;
        mDeclarations = value;
        ResetGrid();
      }
        
      get { return mDeclarations; }
    }

    // This should be called immediately after a new grid manager is initialized.
    // Resizes the columns to their initial ideal widths.
    public void GridAutoResize()
    {
      // After fitting every column to all its cells, the column named BindingCode is set back to
      // 20, the minimum given it in GridAddBindingCodeColumn.
      mGrid.AutoResizeColumns(DataGridViewAutoSizeColumnsMode.AllCells);
      if (mGrid.Columns.Contains("BindingCode")) 
        mGrid.Columns["BindingCode"].Width = 20;
    }

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public virtual List<Type> BindableControlTypes
    {
      // The assigned value is ignored; any assignment only drops the cached list, so the next read
      // rebuilds it from the current DataBinderMap.
      set { mBindableControlTypes = null; }

      get
      {
        if (mBindableControlTypes == null)
          mBindableControlTypes = BindingDesignFns.GetControlTypes(DataBinderMap);
        return mBindableControlTypes;
      }
    }

    /// <summary>
    /// Keeps those BindableControlTypes whose binder from DataBinderMap passes IsSuitableBinder for
    /// pDecl; types with no binder are skipped, and the list is empty when none match.
    /// </summary>
    public BindableList<Type> GetCompatibleControlTypes(BindingDeclaration pDecl)
    {
      var lList = new BindableList<Type>();
      foreach (Type lType in BindableControlTypes)
      {
        var lBinder = (DataBinder) DataBinderMap.GetBinder(lType);
        if (lBinder == null) continue;
        if (BindingDesignFns.IsSuitableBinder(lBinder, pDecl))
          lList.Add(lType);
      }
      return lList;
    }

    /// <summary>
    /// Reads the dragged declaration using the element type of this grid's list; if the list does
    /// not hold it, only the drag source is cleared.
    /// </summary>
    public void RemoveDragDroppedItem(DragEventArgs pArgs)
    {
      var lList = (System.Collections.IList) Grid.DataSource;
      Type lListItemType = ReflectionFns.GetListItemType(lList);
      var lDecl = pArgs.Data.GetData(lListItemType) as BindingDeclaration;
      if (lList.Contains(lDecl))
      {
        lList.Remove(lDecl);
        // The removed declaration loses its control, name, converter type and autopop setting.
        ConfigureRemovedDeclaration(lDecl);
      }
      mDragSource = null;
    }

    public void SuspendBinding(Boolean pSuspend)
    {
      // Calls must come in pairs, suspending then resuming, and both use the binder created by
      // ResetGrid, so neither may run before the grid has been initialized.
      if (pSuspend)
      {
        mGrid.SuspendLayout();
        mGridBinder.CurrencyManager.SuspendBinding();
      }
      else
      {
        mGridBinder.CurrencyManager.ResumeBinding();
        mGrid.ResumeLayout();
      }
    }

    public void ResetGrid()
    {
      // The column helpers that InitializeGridBindings calls need the fresh binder created by
      // GridInitialize.
      if (!GridInitialize()) return;
      InitializeGridBindings();
      GridAutoResize();
    }

    public virtual void Close()
    {
      // Uses the binder, so this is only valid after a successful ResetGrid.
      mGridBinder.Dispose();
      mGrid.Columns.Clear();
    }

    // Create and initialize any grid columns based on a binding.
    protected virtual void InitializeGridBindings()
    {
    }

    // Initialize any properties of a declaration that can be predetermined for certain grids.
    protected virtual void ConfigureDeclaration(BindingDeclaration pDecl)
    {
    }

    // Convert a row index to a declaration
    protected BindingDeclaration GetDecl(int pRowIndex)
    {
      return (BindingDeclaration) mGrid.Rows[pRowIndex].DataBoundItem;
    }

    // Returns true if pCell contains a non-default combobox data source.
    protected Boolean HasCustomDataSource(DataGridViewComboBoxCell pCell)
    {
      // True once the cell has been given its own list, as PopulateUIConverterList and
      // PopulateControlTypeList do, instead of sharing its column's list.
      return (pCell.DataSource != ((DataGridViewComboBoxColumn) pCell.OwningColumn).DataSource);
    }

    // Enables or disables the given data grid cell
    protected void EnableCell(DataGridViewCell pCell, Boolean pEnable)
    {
      // Each branch returns early if the cell is already in the requested state, so repeated calls
      // keep its style. Enabling restores a copy of the column template style and shows the combo
      // button; disabling copies the back color of cell [0,0], which must therefore exist, and
      // hides the combo button.
      var lCombo = pCell as DataGridViewComboBoxCell;
      if (pEnable)
      {
        if (!pCell.ReadOnly) return;
        pCell.ReadOnly = false;
        pCell.Style = mGrid.Columns[pCell.ColumnIndex].CellTemplate.Style.Clone();
        if (lCombo != null)
          lCombo.DisplayStyle = DataGridViewComboBoxDisplayStyle.DropDownButton;
      }
      else
      {
        if (pCell.ReadOnly) return;
        pCell.ReadOnly = true;
        pCell.Style.BackColor = mGrid[0, 0].InheritedStyle.BackColor;
        if (lCombo != null)
          lCombo.DisplayStyle = DataGridViewComboBoxDisplayStyle.Nothing;
      }
    }

    // Sets the converter list dependent on the declaration at pRowIndex.
    // This method is invoked on a "mouse on" event of the ConverterType combo column, but only if the 
    // target cell does not already have a custom data source.
    protected void PopulateUIConverterList(int pRowIndex, Boolean pForceReset)
    {
      // Needs the column made by GridAddConverterColumns. With pForceReset false a cell that
      // already has its own list keeps it; true rebuilds the list from the row's current
      // PropertyType and UIControlType.
      var lCell = (DataGridViewComboBoxCell) mGrid[mConverterTypeDescriptor.Column.Index, pRowIndex];
      if (!pForceReset && HasCustomDataSource(lCell)) return;

      var lDecl = GetDecl(pRowIndex);
      var lList = new BindableList<Type>(BindingDesignFns.GetConverterTypes(DataBinderMap, lDecl.PropertyType, lDecl.UIControlType));
      lCell.DataSource = lList;
    }

    // Sets the control type list dependent on the declaration at pRowIndex.
    // This method is invoked on a "mouse on" event of the ControlType combo column, but only if the 
    // target cell does not already have a custom data source.
    protected void PopulateControlTypeList(int pRowIndex)
    {
      // Needs the column made by GridAddControlTypeColumn; the cell's list holds only the control
      // types compatible with that row's declaration.
      var lCell = (DataGridViewComboBoxCell) mGrid[mControlTypeDescriptor.Column.Index, pRowIndex];
      if (HasCustomDataSource(lCell)) return;

      var lDecl = GetDecl(pRowIndex);
      var lList = GetCompatibleControlTypes(lDecl);
      lCell.DataSource = lList;
    }

    protected void GridAddBindingCodeColumn()
    {
      // Header "*" shows each declaration's BindingCode read-only; the column stays at least 20
      // wide and the user cannot resize it.
      DataGridViewBindingDescriptor lColumn = mGridBinder.Descriptors.Add("*", "BindingCode", DataConverter.DisabledField);
      lColumn.Column.MinimumWidth = 20;
      lColumn.Column.Resizable    = DataGridViewTriState.False;
    }

    protected void GridAddPropertyPathColumns()
    {
      mGridBinder.Descriptors.Add("Property Name",  "PropertyPath",     DataConverter.DisabledField);
      mGridBinder.Descriptors.Add("Data Type",      "PropertyTypeName");
    }

    protected void GridAddControlTypeColumn()
    {
      // The column's shared list is every bindable control type; PopulateControlTypeList later
      // narrows single cells.
      var lConverter = new ListConverter(BindableControlTypes, default(Editability), false, @"Name");      
      mControlTypeDescriptor = mGridBinder.Descriptors.Add("Control Type", "UIControlType", lConverter);
    }

    protected void GridAddConverterColumns()
    {
      // The shared list holds every converter type; PopulateUIConverterList narrows it per cell.
      var lConverter = new ListConverter(BindingDesignFns.GetAllConverterTypes(), default(Editability), true, @"Name");
      mConverterTypeDescriptor = mGridBinder.Descriptors.Add("Data Converter", "ConverterType", lConverter);

      // The button column is added to the grid directly, not through the binder, and
      // GridCellContentClickHandler recognizes it by index to open the converter editor.
      mConverterButtonColumn = new DataGridViewButtonColumn();
      mGrid.Columns.Add(mConverterButtonColumn);
      mConverterButtonColumn.ToolTipText          = "Configure Converter";
      mConverterButtonColumn.Text                 = "...";
      mConverterButtonColumn.AutoSizeMode         = DataGridViewAutoSizeColumnMode.Fill;
      mConverterButtonColumn.Resizable            = DataGridViewTriState.False;

      // Width starts at the header's preferred width, but never below 20.
      int pref = mConverterButtonColumn.GetPreferredWidth(DataGridViewAutoSizeColumnMode.ColumnHeader, true);
      mConverterButtonColumn.MinimumWidth = Math.Max(20, pref);
      mConverterButtonColumn.Width        = mConverterButtonColumn.MinimumWidth;
    }

    private bool GridInitialize()
    {
      // Returns false, leaving the old columns and binder in place, when Declarations or Designee
      // is missing.
      if (Declarations == null) return false;
      if (Designee == null) return false;
      mGrid.Columns.Clear();
      mGridBinder = new DataGridViewBindingManager(mGrid, Declarations);
      return true;
    }

    private static int GetRowFromPoint(DataGridView pGrid, int pX, int pY)
    {
      // pX and pY are screen coordinates, as DragEventArgs supplies them, so they are converted to
      // client coordinates first. The result is -1 outside any cell and also -1 on the header row.
      Point lPoint = pGrid.PointToClient(new Point(pX, pY));
      DataGridView.HitTestInfo lHit = pGrid.HitTest(lPoint.X, lPoint.Y);
      if (lHit == DataGridView.HitTestInfo.Nowhere) return -1;
      return lHit.RowIndex;
    }

    private Rectangle GetHitRectangle(MouseEventArgs pArgs)
    {
      Size lDragSize = SystemInformation.DragSize;
      // Example: with a 4 by 4 drag size and a press at (100, 50), the box spans (98, 48) to (102,
      // 52).
      return new Rectangle(new Point(pArgs.X - lDragSize.Width / 2, pArgs.Y - lDragSize.Height / 2), lDragSize);
    }

    private void ConfigureRemovedDeclaration(BindingDeclaration pDecl)
    {
      // Every control-related setting is cleared so the declaration refers to no control;
      // ResetItem then reports the item as changed to the bound list.
      pDecl.UIControl       = null;
      pDecl.UIControlType   = null;
      pDecl.UIControlName   = null;
      pDecl.ConverterType   = null;
      pDecl.IsAutopop       = false;
      Declarations.ResetItem(pDecl);
    }

    private void DesigneeControlsChangedHandler(Object pSender, ControlEventArgs pArgs)
    {
      // Rebuilding happens only while the grid is visible.
      if (mGrid.Visible) 
        ResetGrid();
    }

    private void GridDragOverHandler(Object pSender, DragEventArgs pArgs)
    {
      var lGrid = pSender as DataGridView;
      if (lGrid == null) return;

      // Rows act as a drop preview: the row under the pointer is selected, and during a reorder in
      // this grid the pressed row stays selected too, giving the two selected rows that
      // GridDragDropHandler expects.
      int lRowIndex = GetRowFromPoint(lGrid, pArgs.X, pArgs.Y);
      if (lRowIndex == -1)
      {
        // Off any row, a drag from another grid clears the preview, while a reorder keeps its last
        // selection.
        if (mDragSource != lGrid)
          lGrid.ClearSelection();
      }
      else
      {
        lGrid.ClearSelection();
        if (mDragSource == lGrid)
        {
          if (mGridHitInfo == null || mGridHitInfo.Equals(DataGridView.HitTestInfo.Nowhere)) return;
          lGrid.Rows[mGridHitInfo.RowIndex].Selected = true;
        }

        lGrid.Rows[lRowIndex].Selected = true;
      }
    }

    // Must be able to drop anything
    private void GridDragEnterHandler(Object pSender, DragEventArgs pArgs)
    {
      // Every drag entering the grid is offered as a move, whatever its data; the drop handler
      // decides what is inserted.
      pArgs.Effect = DragDropEffects.Move;
    }

    // Track down info about the item being dragged.
    private void GridMouseDownHandler(Object pSender, MouseEventArgs pArgs)
    {
      var lGrid = pSender as DataGridView;
      if (lGrid == null) return;

      // Only interested in the left mouse button
      if (pArgs.Button != MouseButtons.Left) return;

      // Presses on the header (row -1) or past the last row reset the hit to Nowhere, so no drag
      // can start there.
      mGridHitInfo = lGrid.HitTest(pArgs.X, pArgs.Y);
      if (mGridHitInfo == DataGridView.HitTestInfo.Nowhere) return;

      if (mGridHitInfo.RowIndex == -1 || mGridHitInfo.RowIndex >= lGrid.Rows.Count)
      {
        mGridHitInfo = DataGridView.HitTestInfo.Nowhere;
        return;
      }
      mGridHitRectangle = GetHitRectangle(pArgs);
      mDragSource       = lGrid;
      // The pressed row becomes the only selection, one of the two rows a later reorder drop
      // expects.
      mGrid.ClearSelection();
      lGrid.Rows[mGridHitInfo.RowIndex].Selected = true;
    }

    // Watch for beginning of dragging event
    private void GridMouseMoveHandler(Object pSender, MouseEventArgs pArgs)
    {
      var lGrid = pSender as DataGridView;
      if (lGrid == null) return;

      // Only interested in the left mouse button
      if (pArgs.Button != MouseButtons.Left) return;

      // Only interested if we started the drag (not another grid)
      if (mDragSource == null) return;
      if (mDragSource != lGrid) return;

      if (mGridHitInfo == null || mGridHitInfo.Equals(DataGridView.HitTestInfo.Nowhere)) return;

      var lPoint = new Point(pArgs.X, pArgs.Y);
      // Moves inside the drag-size box are ignored, so a plain click starts no drag.
      if (mGridHitRectangle.Contains(lPoint)) return;

      // The dragged data is the row's bound declaration, and DoDragDrop returns only when the drag
      // ends.
      mGrid.DoDragDrop(lGrid.Rows[mGridHitInfo.RowIndex].DataBoundItem, DragDropEffects.Move);
    }

    private void GridKeyDownHandler(Object pSender, KeyEventArgs pArgs)
    {
      if (pArgs.KeyCode != Keys.Delete) return;
      var lGrid = pSender as DataGridView;
      if (lGrid == null) return;
      if (lGrid.CurrentRow == null) return;

      // Removes the current row's item from the grid's list and clears its control settings;
      // nothing happens without a current row or bound item.
      var lList = (System.Collections.IList) lGrid.DataSource;
      var lDecl = lGrid.CurrentRow.DataBoundItem;

      if (lDecl == null) return;
      lList.Remove(lDecl);
      ConfigureRemovedDeclaration(lDecl as BindingDeclaration);
    }

    private void GridDragDropHandler(Object pSender, DragEventArgs pArgs)
    {
      int lRowIndex;

      var lGrid = pSender as DataGridView;
      if (lGrid == null) return;

      DataGridViewSelectedRowCollection lSelected = lGrid.SelectedRows;
      object lNormDragged;
      var lList = (System.Collections.IList) lGrid.DataSource;
      Type lItemType;
      // When the grid is bound through a BindingSource, the element type comes from the list
      // behind it, and the drag data is read as that type.
      var lBindingSource = lList as BindingSource;
      if (lBindingSource != null)
      {
        lItemType = ReflectionFns.GetListItemType(lBindingSource.DataSource);
      }
      else
      {
        lItemType = ReflectionFns.GetListItemType(lList);
      }
      lNormDragged =  pArgs.Data.GetData(lItemType);
      Boolean lIsReOrdering = (mDragSource == lGrid);
      // A declaration from another grid is first passed to ConfigureDeclaration; if that throws,
      // the message is shown and the drop is abandoned without inserting anything.
      if (!lIsReOrdering)
      {
        try
        {
          var lDecl = (BindingDeclaration) lNormDragged;
          ConfigureDeclaration(lDecl);
          Declarations.ResetItem(lDecl);
        }
        catch (Exception ex)
        {
          MessageBox.Show(ex.Message, @"", MessageBoxButtons.OK, MessageBoxIcon.Information);
          return;
        }
      }
      mDragSource = null;
      if (lNormDragged == null) return;
      if (lList == null) return;
      int lRows = lSelected.Count;
      // A reorder needs both the pressed row and the target row selected by the drag-over handler;
      // fewer means the drop landed off a row.
      if (lIsReOrdering && lRows < 2) return;

      // With 0 selected rows the item is appended; with 1 it goes before the selected row unless
      // that row already holds it. With 2 the target is the selected row other than the pressed
      // one: in A,B,C,D dragging A onto C removes A (B,C,D) and inserts at 2 (B,C,A,D), while
      // dragging D onto B gives A,D,B,C. More than 2 aborts.
      switch (lRows)
      {
        case 0: 
          lRowIndex = lList.Count;
          break;
        case 1:
          lRowIndex = lSelected[0].Index;
          if (lList[lRowIndex] == lNormDragged) return;
          break;
        case 2:
          if (mGridHitInfo == null || mGridHitInfo.Equals(DataGridView.HitTestInfo.Nowhere)) return;
          lRowIndex = (lSelected[0].Index == mGridHitInfo.RowIndex) ? lSelected[1].Index : lSelected[0].Index;
          lList.Remove(lNormDragged);
          break;
        default:
          return;
      }
      // An insert into an empty list is followed by autosizing, since the columns were last sized
      // with no rows.
      if (lList.Count == 0)
      {
        lList.Insert(lRowIndex, lNormDragged);
        GridAutoResize();
      }
      else 
      {
        lList.Insert(lRowIndex, lNormDragged);
      }
      // The inserted row becomes the only selection.
      lGrid.ClearSelection();
      lGrid.Rows[lRowIndex].Selected = true;
    }

    private void GridCellContentClickHandler(object sender, DataGridViewCellEventArgs pArgs)
    {
      // Acts only on clicks in the converter button column and only for rows whose declaration has
      // a converter; reading Converter can create one from ConverterType.
      if (mConverterButtonColumn == null) return;
      if (pArgs.ColumnIndex != mConverterButtonColumn.Index) return;

      BindingDeclaration lDecl = GetDecl(pArgs.RowIndex);
      if (lDecl.Converter == null) return;

      var lEditor = new ConverterEditorForm(lDecl.Converter);
      lEditor.Text                = lDecl.Converter.GetType().Name + @" Properties";
      // The modal editor gets the designer as its service provider and a title built from the
      // converter's type name, e.g. "ListConverter Properties".
      lEditor.ServiceProvider     = Designer;
      lEditor.ShowDialog();
    }

    private void GridMouseUpHandler(object sender, MouseEventArgs e)
    {
      // Releasing the button clears the drag source, so later moves without a new press start no
      // drag.
      mDragSource = null;
    }

    protected override void Dispose(bool disposing)
    {
      if (disposing && components != null)
        components.Dispose();
      base.Dispose(disposing);
    }

    /// <summary>
    /// Creates the grid docked to fill the control; the constructor applies the remaining grid
    /// settings afterwards.
    /// </summary>
    private void InitializeComponent()
    {
      mGrid = new DataGridView();
      ((ISupportInitialize) mGrid).BeginInit();
      SuspendLayout();

      mGrid.Dock      = DockStyle.Fill;
      mGrid.Location  = new Point(0, 0);
      mGrid.Name      = "mGrid";
      mGrid.Size      = new Size(150, 150);
      mGrid.TabIndex  = 0;
      mGrid.Text      = "dataGridView1";

      AutoScaleDimensions = new SizeF(6F, 13F);
      AutoScaleMode       = AutoScaleMode.Font;
      Controls.Add(mGrid);
      Name                = "BindingControl";
      ((ISupportInitialize) mGrid).EndInit();
      ResumeLayout(false);
    }
  }
}
